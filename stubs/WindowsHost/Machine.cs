// Stand-in for the Windows host (see README): the machine description every Windows API of this
// library answers from. Its path is in WINDOWS_HOST_MACHINE; what a job changes is written back.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace WindowsHost
{
    public static class Machine
    {
        static readonly object sync = new object();
        static JObject root;
        static string loadedPath;
        static DateTime loadedTime;

        public static string FilePath => Environment.GetEnvironmentVariable("WINDOWS_HOST_MACHINE");

        /// <summary>The whole description, read again when the file changed since the last read.</summary>
        public static JObject Root
        {
            get
            {
                lock (sync)
                {
                    string path = FilePath;
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        if (root == null || loadedPath != path) { root = new JObject(); loadedPath = path; loadedTime = DateTime.MinValue; }
                        return root;
                    }
                    DateTime time = File.GetLastWriteTimeUtc(path);
                    if (root == null || loadedPath != path || time != loadedTime)
                    {
                        root = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                        loadedPath = path;
                        loadedTime = time;
                    }
                    return root;
                }
            }
        }

        /// <summary>A top-level section, created empty when the description has none.</summary>
        public static T Section<T>(string name) where T : JToken, new()
        {
            lock (sync)
            {
                JObject r = Root;
                if (!(r[name] is T section))
                {
                    section = new T();
                    r[name] = section;
                }
                return section;
            }
        }

        public static string ComputerName => (string)Root["computer_name"] ?? Environment.MachineName;

        /// <summary>Writes the description back, so what a job changed can be read after the run.</summary>
        public static void Save()
        {
            lock (sync)
            {
                string path = FilePath;
                if (string.IsNullOrEmpty(path) || root == null) return;
                File.WriteAllText(path, root.ToString(Formatting.Indented));
                loadedTime = File.GetLastWriteTimeUtc(path);
            }
        }

        /// <summary>A JSON value as the Windows API hands it on: strings, numbers, booleans, arrays.</summary>
        public static object ToValue(JToken token)
        {
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined: return null;
                case JTokenType.Integer:
                    long l = (long)token;
                    if (l >= int.MinValue && l <= int.MaxValue) return (int)l;
                    if (l >= 0 && l <= uint.MaxValue) return (uint)l;
                    return l;
                case JTokenType.Float: return (double)token;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.Date: return ((DateTime)token).ToString("o");
                case JTokenType.Array:
                    JArray a = (JArray)token;
                    bool allStrings = true;
                    foreach (var t in a) if (t.Type != JTokenType.String) allStrings = false;
                    if (allStrings) return a.Select(t => (string)t).ToArray();
                    return a.Select(ToValue).ToArray();
                case JTokenType.Object: return token.ToString(Formatting.None);
                default: return (string)token;
            }
        }
    }
}
