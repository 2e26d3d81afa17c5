/*
 * Looks up threat-intelligence results for executable hashes and network domains. Each kind is
 * kept in a static in-memory dictionary that is mirrored to a JSON file under %programdata%. A
 * lookup loads the file-backed cache once and answers from memory when it can. Otherwise it posts
 * a command object to the configured API, stores the answer and rewrites the whole cache file.
 * Hash entries carry a queryTime stamp and may be refreshed after CacheMaxAgeMinutes, while domain
 * entries are not re-queried once cached. No query is sent while ApiUrl is null or empty, so it
 * must be set before uncached items can reach the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Security.Principal;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ForensicsCollector;

namespace ProcessIntel
{
	internal static class ProcessIntelCache
    {
        /// <summary>
        /// Null until the first hash lookup, and that null state is what triggers the one-time file
        /// load; keys are upper-case hashes.
        /// </summary>
        public static Dictionary<string, JObject> HashIntelCache = null;
        /// <summary>
        /// Starts empty and is replaced by the loaded dictionary on the first domain lookup; keys
        /// are used exactly as passed, so domain lookups are case-sensitive.
        /// </summary>
        public static Dictionary<string, JObject> DomainIntelCache = new Dictionary<string, JObject>();
        public static string ApiUrl = null;
        /// <summary>
        /// Age limit, in minutes, for refreshing hash entries marked unknown; the default of 240 is
        /// four hours.
        /// </summary>
        public static int CacheMaxAgeMinutes = 240;
        private static string HashCacheFilePath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\process_hash_intel_cache.json");
        /// <summary>
        /// Set after the first load attempt whether or not it succeeded, so a missing or unreadable
        /// file is not retried.
        /// </summary>
        private static bool domainCacheLoaded = false;
        /// <summary>
        /// Returns the cached or freshly fetched intel object for a hash. Without a cache hit or a
        /// usable reply it returns the empty object created below, and it returns null when the
        /// service reply has no entry for the hash; exceptions are logged, not thrown.
        /// </summary>
        public static JObject GetHashIntelData(string fileHash, string processName, string fullPath)
        {
            JObject retVal = new JObject();
            try
            {
                if (HashIntelCache == null)
                {
                    ReadLocalHashIntelDataCacheFromFile();
                }
                // Hashes are upper-cased so lookups match the keys written by the loader and the
                // update method whatever the input casing.
                var hash = fileHash.ToUpper();
                bool queryRequired = false;
                if (HashIntelCache.ContainsKey(hash))
                {
                    retVal = HashIntelCache[hash];
                    try
                    {
                        // A missing or unparsable queryTime or isUnknown field throws here, and
                        // the catch below then treats the entry as stale; the stamp is written and
                        // parsed in the current culture's date format.
                        var dtms = DateTime.Now - DateTime.Parse(retVal["queryTime"].ToString());
                        // Only entries flagged unknown are refreshed: one stamped 10:00 and read
                        // at 14:30 is 270 minutes old, over the 240 default, so it is queried
                        // again, while an entry not flagged unknown is served from the cache.
                        if ((bool)retVal["isUnknown"] && dtms.TotalMinutes > CacheMaxAgeMinutes)
                        {
                            queryRequired = true;
                        }
                    }
                    catch (System.Exception ex3)
                    {
                        LogUtils.Logger.Log("GetHashIntelData: error occured while computing query time: " + ex3.Message + (ex3.InnerException != null ? "\n\tinner message: " + ex3.InnerException.Message : "") + "\n\tstack trace: " + ex3.StackTrace);
                        queryRequired = true;
                    }
                }
                else
                {
                    queryRequired = true;
                }

                if (queryRequired && !StringUtils.StringChecks.IsNullOrEmpty(ApiUrl))
                {
                    JObject jObject = new JObject();
                    // The request names the command and carries the upper-case hash as q, plus the
                    // process name and path as context.
                    jObject.Add("cmd", "get_process_hash_check_result");
                    jObject.Add("q", hash);
                    jObject.Add("processName", processName);
                    jObject.Add("fullPath", fullPath);

                    var apiResult = new APIClient(ApiUrl).Call(jObject);

                    if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                    {
                        try
                        {
                            // The reply is read as an object keyed by the hash. If that key is
                            // absent, the cast yields null and the Add below throws, leaving
                            // retVal null; other parse or cast failures leave retVal as it was.
                            retVal = (JObject)JObject.Parse(apiResult.Result)[hash];
                            // The local fetch time is stamped in so the staleness check above can
                            // age this entry on later lookups.
                            retVal.Add("queryTime", DateTime.Now.ToString());
                        }
                        catch
                        {

                        }
                    }

                    if (retVal != null)
                    {

                        UpdateLocalHashIntelDataCache(hash, retVal);
                        // The whole dictionary is written out after every stored result, so the
                        // file follows the cache after each query.
                        SaveLocalHashIntelDataCacheToFile();
                    }
                    else
                    {
                        LogUtils.Logger.Log("GetHashIntelData: Intel data could not be taken for hash: \"" + hash + "\"");
                    }
                }
            }
            catch (System.Exception ex4)
            {
                LogUtils.Logger.Log("GetHashIntelData: error: " + ex4.Message + (ex4.InnerException != null ? "\n\tinner message: " + ex4.InnerException.Message : "") + "\n\tstack trace: " + ex4.StackTrace);
            }

            return retVal;
        }

        /// <summary>
        /// Replaces the hash dictionary with a fresh one before reading, so even when the file is
        /// missing, unreadable or malformed the caller finds a non-null, possibly partial, cache.
        /// </summary>
        private static void ReadLocalHashIntelDataCacheFromFile()
        {
            HashIntelCache = new Dictionary<string, JObject>();
            try
            {

                string jsonCache = null;
                if (File.Exists(HashCacheFilePath))
                {
                    try
                    {
                        jsonCache = File.ReadAllText(HashCacheFilePath);
                    }
                    catch (System.Exception ex2)
                    {
                        LogUtils.Logger.Log("ReadLocalHashIntelDataCacheFromFile: error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
                    }

                    // The expected layout is an array of objects with hash and intel_data fields,
                    // as written by SaveLocalHashIntelDataCacheToFile.
                    if (!StringUtils.StringChecks.IsNullOrEmpty(jsonCache))
                    {
                        JArray intelDataList = JArray.Parse(jsonCache);
                        foreach (var item in intelDataList)
                        {
                            var hash = item["hash"]?.ToString()?.ToUpper();
                            // Entries lacking either field are skipped, and for duplicate hashes
                            // the first one in the file wins.
                            if (!StringUtils.StringChecks.IsNullOrEmpty(hash) && item["intel_data"] != null)
                            {
                                if (!HashIntelCache.ContainsKey(hash.ToUpper()))
                                {
                                    HashIntelCache.Add(hash.ToUpper(), (JObject)item["intel_data"]);
                                }
                            }
                        }
                    }

                    LogUtils.Logger.Log("ReadLocalHashIntelDataCacheFromFile -> Hash local cache has taken.");
                }
                else
                {
                    LogUtils.Logger.Log("ReadLocalHashIntelDataCacheFromFile -> Hash local cache file could not be found.");
                }
            }
            catch (System.Exception ex3)
            {
                LogUtils.Logger.Log("ReadLocalHashIntelDataCacheFromFile: error: " + ex3.Message + (ex3.InnerException != null ? "\n\tinner message: " + ex3.InnerException.Message : "") + "\n\tstack trace: " + ex3.StackTrace);
            }
        }

        /// <summary>
        /// Inserts or overwrites a hash entry; callers pass the already upper-cased hash, so the
        /// key check and the stored key agree.
        /// </summary>
        private static void UpdateLocalHashIntelDataCache(string hash, JObject intelData)
        {
            try
            {
                if (!StringUtils.StringChecks.IsNullOrEmpty(hash) && (object)intelData != null)
                {
                    if (!HashIntelCache.ContainsKey(hash)) {
                        HashIntelCache.Add(hash.ToUpper(), intelData);
                    }
                    else
                    {
                        HashIntelCache[hash.ToUpper()] = intelData;
                    }
                }
            }
            catch (System.Exception ex2)
            {
                LogUtils.Logger.Log("UpdateLocalHashIntelDataCache: error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Serializes every cache entry as an indented hash and intel_data pair, overwriting the
        /// previous file; write failures such as a missing settings folder are only logged.
        /// </summary>
        private static void SaveLocalHashIntelDataCacheToFile()
        {
            try
            {
                var jArtjArrray = new JArray();
                foreach (var key in HashIntelCache.Keys)
                {
                    var jao = new JObject();
                    jao.Add("hash", key);
                    jao.Add("intel_data", HashIntelCache[key]);
                    jArtjArrray.Add(jao);
                }
                
                File.WriteAllText(HashCacheFilePath, jArtjArrray.ToString(Formatting.Indented));
            }
            catch (System.Exception ex2)
            {
                LogUtils.Logger.Log("SaveLocalHashIntelDataCacheToFile: error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Returns the intel object for a domain, or null when it is not cached and no query yields
        /// an entry. Unlike hash entries, cached domains carry no age check, and the process
        /// SHA-256 is sent along with its name and path.
        /// </summary>
        public static JObject GetDomainIntelData(string queryDomain, string hashSha256, string processName, string fullPath)
        {
            JObject retVal = null;
            try
            {
                // The flag, rather than a null dictionary, guards the one-time load because
                // DomainIntelCache starts out non-null.
                if (!domainCacheLoaded)
                {
                    ReadLocalDomainIntelDataCacheFromFile();
                    domainCacheLoaded = true;
                }
                var domain = queryDomain;
                if (DomainIntelCache.ContainsKey(domain))
                {
                    retVal = DomainIntelCache[domain];
                }
                else if (!StringUtils.StringChecks.IsNullOrEmpty(ApiUrl)) {
                    JObject json = new JObject();
                    json.Add("cmd", "get_process_domain_check_result");
                    json.Add("q", domain);
                    json.Add("processName", processName);
                    json.Add("fullPath", fullPath);
                    json.Add("hashSHA256", hashSha256);

                    var apiResult = new APIClient(ApiUrl).Call(json);
                    JObject res = null;
                    if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result)) {
                        try
                        {
                            res = JObject.Parse(apiResult.Result);
                            // The domain's entry is taken from the reply, and the reply's
                            // top-level isWhitelisted value is copied into it; a missing domain
                            // key makes that Add throw, leaving retVal null.
                            retVal = (JObject)res[domain];

                            retVal.Add("isWhitelisted", res["isWhitelisted"]);
                        }
                        catch
                        {

                        }
                    }

                    if (retVal != null)
                    {
                        UpdateLocalDomainIntelDataCache(domain, retVal);
                        SaveLocalDomainIntelDataCacheToFile();
                    }
                    else
                    {
                        LogUtils.Logger.Log("GetDomainIntelData: Intel data could not be taken for domain: \"" + queryDomain + "\"");
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogUtils.Logger.Log("GetDomainIntelData: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return retVal;
        }

        /// <summary>
        /// Unlike the hash loader, this makes no existence check: a missing file surfaces as a
        /// logged read error and the cache stays empty.
        /// </summary>
        private static void ReadLocalDomainIntelDataCacheFromFile()
        {
            DomainIntelCache = new Dictionary<string, JObject>();
            try
            {
                string jsonCache = null;
                try
                {
                    jsonCache = File.ReadAllText(Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\process_domain_intel_cache.json"));
                }
                catch (System.Exception ex2)
                {
                    LogUtils.Logger.Log("ReadLocaDomainIntelDataCacheFromFile: Reading local cache file error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
                }

                if (!StringUtils.StringChecks.IsNullOrEmpty(jsonCache))
                {
                    JArray intelDataList = JArray.Parse(jsonCache);
                    foreach (var item in intelDataList)
                    {
                        // Domain keys are stored without case normalization; entries without
                        // domain or intel_data are skipped, and for duplicates the first one in
                        // the file wins.
                        var domain = item["domain"]?.ToString();
                        if (!StringUtils.StringChecks.IsNullOrEmpty(domain) && item["intel_data"] != null)
                        {
                            if (!DomainIntelCache.ContainsKey(domain))
                            {
                                DomainIntelCache.Add(domain, (JObject)item["intel_data"]);
                            }
                        }
                    }
                }

                LogUtils.Logger.Log("domain local cache has taken.");
            }
            catch (System.Exception ex2)
            {
                LogUtils.Logger.Log("ReadLocaDomainIntelDataCacheFromFile: Reading local cache for domain check error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Inserts or overwrites the entry under the exact domain string that was used for the
        /// lookup.
        /// </summary>
        private static void UpdateLocalDomainIntelDataCache(string domain, JObject intelData)
        {
            try
            {
                if (!StringUtils.StringChecks.IsNullOrEmpty(domain) && (object)intelData != null)
                {
                    if (!DomainIntelCache.ContainsKey(domain))
                    {
                        DomainIntelCache.Add(domain, intelData);
                    }
                    else
                    {
                        DomainIntelCache[domain] = intelData;
                    }
                }
            }
            catch (System.Exception ex2)
            {
                LogUtils.Logger.Log("UpdateLocalDomainIntelDataCache: error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Writes the domain cache in the same array layout the domain loader reads, replacing the
        /// file on each call.
        /// </summary>
        private static void SaveLocalDomainIntelDataCacheToFile()
        {
            LogUtils.Logger.Log("saving domain intel cache:");
            try
            {
                var jArtjArrray = new JArray();
                foreach (var key in DomainIntelCache.Keys)
                {
                    var jao = new JObject();
                    jao.Add("domain", key);
                    jao.Add("intel_data", DomainIntelCache[key]);
                    jArtjArrray.Add(jao);
                }

                File.WriteAllText(Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\process_domain_intel_cache.json"), jArtjArrray.ToString(Formatting.Indented));
            }
            catch (System.Exception ex2)
            {
                LogUtils.Logger.Log("SaveLocalDomainIntelDataCacheToFile: error: " + ex2.Message + (ex2.InnerException != null ? "\n\tinner message: " + ex2.InnerException.Message : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }
    }
}
