// Stand-in for the Windows registry (Microsoft.Win32): keys come from the machine description's
// "registry" section, { "HKEY_LOCAL_MACHINE\\SOFTWARE\\...": { "<value name>": value } }; a key's
// subkeys are the longer paths under it. What a job sets or deletes is written back.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace Microsoft.Win32
{
    public enum RegistryHive { ClassesRoot = int.MinValue, CurrentUser, LocalMachine, Users, PerformanceData, CurrentConfig }
    public enum RegistryView { Default = 0, Registry64 = 256, Registry32 = 512 }
    public enum RegistryValueKind { None = -1, Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11 }
    [Flags] public enum RegistryValueOptions { None = 0, DoNotExpandEnvironmentNames = 1 }

    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", true);
        public static readonly RegistryKey Users = new RegistryKey("HKEY_USERS", true);
        public static readonly RegistryKey ClassesRoot = new RegistryKey("HKEY_CLASSES_ROOT", true);
        public static readonly RegistryKey CurrentConfig = new RegistryKey("HKEY_CURRENT_CONFIG", true);

        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            var key = RegistryKey.Find(keyName);
            return key == null ? null : RegistryKey.Read(key, valueName, defaultValue);
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            new RegistryKey(keyName, true).SetValue(valueName, value);
        }
    }

    public partial class RegistryKey : IDisposable
    {
        readonly bool writable;

        internal RegistryKey(string name, bool writable) { Name = name; this.writable = writable; }

        public string Name { get; }
        public int SubKeyCount => GetSubKeyNames().Length;
        public int ValueCount => GetValueNames().Length;

        /// <summary>
        /// The view is ignored, and PerformanceData opens CurrentConfig here; Windows opens the 32-
        /// or 64-bit view asked for, and HKEY_PERFORMANCE_DATA.
        /// </summary>
        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            switch (hKey)
            {
                case RegistryHive.LocalMachine: return Registry.LocalMachine;
                case RegistryHive.CurrentUser: return Registry.CurrentUser;
                case RegistryHive.Users: return Registry.Users;
                case RegistryHive.ClassesRoot: return Registry.ClassesRoot;
                default: return Registry.CurrentConfig;
            }
        }

        static JObject Keys => Machine.Section<JObject>("registry");

        static string Normalize(string path)
        {
            path = (path ?? "").Trim('\\');
            foreach (var (shortName, longName) in new[] { ("HKLM", "HKEY_LOCAL_MACHINE"), ("HKCU", "HKEY_CURRENT_USER"), ("HKU", "HKEY_USERS"), ("HKCR", "HKEY_CLASSES_ROOT") })
                if (path.StartsWith(shortName + "\\", StringComparison.OrdinalIgnoreCase) || path.Equals(shortName, StringComparison.OrdinalIgnoreCase))
                    path = longName + path.Substring(shortName.Length);
            return path;
        }

        static bool Exists(string path)
        {
            path = Normalize(path);
            if (!path.Contains('\\')) return true;
            return Keys.Properties().Any(p => string.Equals(Normalize(p.Name), path, StringComparison.OrdinalIgnoreCase)
                || Normalize(p.Name).StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase));
        }

        internal static JObject Find(string path)
        {
            path = Normalize(path);
            return Keys.Properties().FirstOrDefault(p => string.Equals(Normalize(p.Name), path, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
        }

        internal static object Read(JObject values, string name, object defaultValue)
        {
            var prop = values.Properties().FirstOrDefault(p => string.Equals(p.Name, name ?? "", StringComparison.OrdinalIgnoreCase));
            if (prop == null) return defaultValue;
            // Binary values are kept as {"binary": "<base64>"}.
            if (prop.Value is JObject o && o["binary"] != null) return Convert.FromBase64String((string)o["binary"]);
            return Machine.ToValue(prop.Value);
        }

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string path = Name + "\\" + (name ?? "").Trim('\\');
            return Exists(path) ? new RegistryKey(Normalize(path), writable) : null;
        }

        public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

        /// <summary>
        /// A read-only parent still creates here; Windows throws UnauthorizedAccessException.
        /// </summary>
        public RegistryKey CreateSubKey(string subkey, bool writable)
        {
            string path = Normalize(Name + "\\" + subkey.Trim('\\'));
            if (Find(path) == null && !Exists(path)) { Keys[path] = new JObject(); Machine.Save(); }
            return new RegistryKey(path, writable);
        }

        public string[] GetSubKeyNames()
        {
            string prefix = Normalize(Name) + "\\";
            return Keys.Properties().Select(p => Normalize(p.Name))
                .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Substring(prefix.Length).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public string[] GetValueNames() => Find(Name)?.Properties().Select(p => p.Name).ToArray() ?? new string[0];

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue)
        {
            var values = Find(Name);
            return values == null ? defaultValue : Read(values, name, defaultValue);
        }

        /// <summary>
        /// The options are ignored and no value is ever expanded; Windows expands ExpandString
        /// values unless DoNotExpandEnvironmentNames is given.
        /// </summary>
        public object GetValue(string name, object defaultValue, RegistryValueOptions options) => GetValue(name, defaultValue);

        public RegistryValueKind GetValueKind(string name)
        {
            object v = GetValue(name);
            if (v == null) throw new System.IO.IOException("The specified registry key does not exist.");
            if (v is byte[]) return RegistryValueKind.Binary;
            if (v is string[]) return RegistryValueKind.MultiString;
            if (v is int || v is uint) return RegistryValueKind.DWord;
            if (v is long) return RegistryValueKind.QWord;
            return RegistryValueKind.String;
        }

        public void SetValue(string name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

        /// <summary>
        /// The kind is ignored and the value is stored as JSON; Windows stores and converts it as
        /// that kind.
        /// </summary>
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (!writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
            var values = Find(Name);
            if (values == null) { values = new JObject(); Keys[Normalize(Name)] = values; }
            var prop = values.Properties().FirstOrDefault(p => string.Equals(p.Name, name ?? "", StringComparison.OrdinalIgnoreCase));
            JToken token = value is byte[] b ? new JObject { { "binary", Convert.ToBase64String(b) } } : JToken.FromObject(value);
            if (prop != null) prop.Value = token; else values[name ?? ""] = token;
            Machine.Save();
        }

        public void DeleteValue(string name) => DeleteValue(name, true);

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            if (!writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
            var prop = Find(Name)?.Properties().FirstOrDefault(p => string.Equals(p.Name, name ?? "", StringComparison.OrdinalIgnoreCase));
            if (prop == null) { if (throwOnMissingValue) throw new ArgumentException("No value exists with that name."); return; }
            prop.Remove();
            Machine.Save();
        }

        public void DeleteSubKeyTree(string subkey) => DeleteSubKeyTree(subkey, true);

        /// <summary>
        /// Writability is not checked here, unlike Windows.
        /// </summary>
        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            string path = Normalize(Name + "\\" + subkey.Trim('\\'));
            var doomed = Keys.Properties().Where(p => string.Equals(Normalize(p.Name), path, StringComparison.OrdinalIgnoreCase)
                || Normalize(p.Name).StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
            if (doomed.Count == 0 && throwOnMissingSubKey) throw new ArgumentException("The specified subkey does not exist.");
            foreach (var p in doomed) p.Remove();
            Machine.Save();
        }

        /// <summary>
        /// Subkeys are deleted too; Windows throws InvalidOperationException when the key has
        /// subkeys.
        /// </summary>
        public void DeleteSubKey(string subkey) => DeleteSubKeyTree(subkey, true);
        public void DeleteSubKey(string subkey, bool throwOnMissingSubKey) => DeleteSubKeyTree(subkey, throwOnMissingSubKey);

        public void Close() { }
        public void Flush() { }
        public void Dispose() { }
        public override string ToString() => Name;
    }
}
