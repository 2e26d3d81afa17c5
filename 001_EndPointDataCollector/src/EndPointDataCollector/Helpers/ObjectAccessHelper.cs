using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace EndPointDataCollector.Helpers
{
    /// <summary>
    /// When the audit settings of the object access jobs were last applied, by key (a policy name
    /// or an object path), kept between runs in %programdata%\forensics\tools\settings.
    /// </summary>
    public static class ObjectAccessHelper
    {
        public static Log log;

        static string CachePath => Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", "object_access_audit_cache.json");

        static JObject ReadCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    return JObject.Parse(File.ReadAllText(CachePath));
                }
            }
            catch (Exception e)
            {
                log?.AddException(e);
            }
            return new JObject();
        }

        /// <summary>The last time the key was stamped, or DateTime.MinValue when never.</summary>
        public static DateTime GetObjectAccessLastUpdateDate(string key)
        {
            JToken time = ReadCache()[key];
            return time != null ? time.ToObject<DateTime>() : DateTime.MinValue;
        }

        public static void UpdateLocalObjectAccessAuditCache(string key)
        {
            try
            {
                JObject cache = ReadCache();
                cache[key] = DateTime.Now;
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, cache.ToString());
            }
            catch (Exception e)
            {
                log?.AddException(e);
            }
        }
    }
}
