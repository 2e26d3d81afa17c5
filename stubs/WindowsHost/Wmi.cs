// Stand-in for WMI (System.Management) on the Windows host: classes and instances come from the
// machine description's "wmi" section, { "<namespace>": { "<class>": [ { property: value } ] } }.
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public partial class ManagementScope
    {
        public ManagementScope() : this(@"root\CIMV2") { }
        public ManagementScope(string path) { Path = new ManagementPath(path); }
        public ManagementPath Path { get; set; }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Only sets the flag; System.Management connects here and throws ManagementException for
        /// an unknown namespace.
        /// </summary>
        public void Connect() { IsConnected = true; }
    }

    public partial class ManagementPath
    {
        public ManagementPath() { }
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
        public string NamespacePath
        {
            get { var p = Path ?? ""; int i = p.IndexOf(':'); return i >= 0 ? p.Substring(0, i) : p; }
        }
        public string ClassName { get; set; }
        public string RelativePath { get; set; }
        public override string ToString() => Path;
    }

    public partial class ObjectQuery
    {
        public ObjectQuery() { }
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public partial class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query) { }
    }

    public class PropertyData
    {
        readonly ManagementBaseObject owner;
        internal PropertyData(ManagementBaseObject owner, string name) { this.owner = owner; Name = name; }
        public string Name { get; }
        public object Value { get => owner[Name]; set => owner[Name] = value; }
        public bool IsArray => Value is Array;
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        readonly ManagementBaseObject owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }
        public int Count => owner.Names().Count();
        public PropertyData this[string name] => owner.Names().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ? new PropertyData(owner, owner.Names().First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) : throw new ManagementException("Not found");
        public IEnumerator<PropertyData> GetEnumerator() => owner.Names().Select(n => new PropertyData(owner, n)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ManagementBaseObject : IDisposable
    {
        /// <summary>The instance in the machine description; changes to it are written back by Put.</summary>
        internal JObject Data;
        internal string Namespace;
        internal string ClassName;

        internal ManagementBaseObject(string ns, string className, JObject data)
        {
            Namespace = ns; ClassName = className; Data = data ?? new JObject();
        }

        internal IEnumerable<string> Names() => Data.Properties().Select(p => p.Name);

        /// <summary>A property of an instance, by name in any case; a Win32_Process's Handle is its ProcessId as text, as on Windows.</summary>
        internal static JToken Find(JObject data, string className, string name)
        {
            var prop = data.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (prop == null && string.Equals(className, "Win32_Process", StringComparison.OrdinalIgnoreCase) && string.Equals(name, "Handle", StringComparison.OrdinalIgnoreCase) && data["ProcessId"] != null) return data["ProcessId"].ToString();
            return prop?.Value;
        }

        public object this[string propertyName]
        {
            get
            {
                var value = Find(Data, ClassName, propertyName);
                if (value == null)
                {
                    if (propertyName == "__CLASS") return ClassName;
                    throw new ManagementException("Not found");
                }
                if (value is JObject embedded && embedded["__CLASS"] != null) return new ManagementBaseObject(Namespace, (string)embedded["__CLASS"], embedded); // an embedded object (an event's TargetInstance)
                return Machine.ToValue(value);
            }
            set
            {
                var prop = Data.Properties().FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                JToken token = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                if (prop != null) prop.Value = token; else Data[propertyName] = token;
            }
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);
        public object GetPropertyValue(string propertyName) => this[propertyName];
        public ManagementPath ClassPath => new ManagementPath(Namespace + ":" + ClassName) { ClassName = ClassName };
        public void Dispose() { }
    }

    public partial class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string ns, string className, JObject data) : base(ns, className, data) { }

        /// <summary>"Class=@" (the singleton) or "Class.Key='value'".</summary>
        public ManagementObject(string path) : base(@"root\CIMV2", null, null)
        {
            var m = Regex.Match(path ?? "", @"^(?:(?<ns>[^:]+):)?(?<cls>[A-Za-z0-9_]+)(?:=@|\.(?<key>[A-Za-z0-9_]+)\s*=\s*['""]?(?<val>[^'""]*)['""]?)?$");
            if (!m.Success) throw new ManagementException("Invalid object path");
            if (m.Groups["ns"].Success) Namespace = m.Groups["ns"].Value;
            ClassName = m.Groups["cls"].Value;
            lookupKey = m.Groups["key"].Success ? m.Groups["key"].Value : null;
            lookupValue = m.Groups["val"].Value;
            if (path.EndsWith("=@")) Data = Wmi.Instances(Namespace, ClassName).FirstOrDefault() ?? Data;
        }

        readonly string lookupKey, lookupValue;

        public ManagementPath Path => new ManagementPath(Namespace + ":" + ClassName) { ClassName = ClassName };

        /// <summary>Binds an object made from a path to its instance in the description.</summary>
        public void Get()
        {
            var all = Wmi.Instances(Namespace, ClassName);
            JObject found = lookupKey == null ? all.FirstOrDefault()
                : all.FirstOrDefault(o => string.Equals(Find(o, ClassName, lookupKey)?.ToString(), lookupValue, StringComparison.OrdinalIgnoreCase));
            if (found == null) throw new ManagementException("Not found");
            Data = found;
        }

        public void Put() { Machine.Save(); }

        public void Delete()
        {
            lock (Machine.Root) { Data.Remove(); }
            Machine.Save();
        }

        /// <summary>
        /// The object has no properties, so reading a parameter before setting it throws "Not
        /// found"; Windows gives the method's declared parameters, unset ones reading as null.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
            => new ManagementBaseObject(Namespace, "__PARAMETERS", new JObject());

        public object InvokeMethod(string methodName, object[] args)
        {
            EnsureBound();
            return Wmi.Invoke(this, methodName, args ?? new object[0], null);
        }

        /// <summary>
        /// The result holds only ReturnValue; Windows also fills the method's out parameters.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            EnsureBound();
            var result = Wmi.Invoke(this, methodName, null, inParameters);
            var outParams = new ManagementBaseObject(Namespace, "__PARAMETERS", new JObject());
            outParams["ReturnValue"] = result;
            return outParams;
        }

        void EnsureBound() { if (ClassName != null && Data.Count == 0 && lookupKey != null) Get(); }
    }

    public class InvokeMethodOptions { }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public partial class ManagementObjectSearcher : IDisposable
    {
        readonly string ns;
        readonly string query;

        public ManagementObjectSearcher(string queryString) : this(@"root\CIMV2", queryString) { }
        public ManagementObjectSearcher(string scope, string queryString) { ns = scope; query = queryString; }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope?.Path?.NamespacePath ?? @"root\CIMV2", query.QueryString) { }
        public ManagementObjectSearcher(ObjectQuery query) : this(@"root\CIMV2", query.QueryString) { }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Wmi.Query(ns, query));
        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// The whole path becomes the class name, namespace included; System.Management splits a
        /// namespace path off.
        /// </summary>
        public ManagementClass(string path) : base(@"root\CIMV2", path, new JObject()) { }
        /// <summary>
        /// The options are ignored here.
        /// </summary>
        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(scope, path, new JObject()) { }
        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(Wmi.Query(Namespace, "SELECT * FROM " + ClassName));
    }

    public class ObjectGetOptions { }
}

namespace WindowsHost
{
    using System.Management;

    [AttributeUsage(AttributeTargets.Method)]
    public class WmiMethodAttribute : Attribute
    {
        public WmiMethodAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>WQL over the "wmi" section: SELECT props FROM Class [WHERE a = 'x' AND b LIKE '%y%' ...].</summary>
    public static partial class Wmi
    {
        static string NormalizeNamespace(string ns)
        {
            ns = (ns ?? @"root\CIMV2").Replace('/', '\\').TrimStart('\\');
            var m = Regex.Match(ns, @"^[^\\]+\\(root\\.*)$", RegexOptions.IgnoreCase);
            if (m.Success && !ns.StartsWith("root", StringComparison.OrdinalIgnoreCase)) ns = m.Groups[1].Value;
            return ns;
        }

        public static List<JObject> Instances(string ns, string className)
        {
            var wmi = Machine.Section<JObject>("wmi");
            ns = NormalizeNamespace(ns);
            var nsObj = wmi.Properties().FirstOrDefault(p => string.Equals(p.Name, ns, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            var cls = nsObj?.Properties().FirstOrDefault(p => string.Equals(p.Name, className, StringComparison.OrdinalIgnoreCase))?.Value as JArray;
            if (nsObj == null) throw new ManagementException("Invalid namespace");
            if (cls == null) return new List<JObject>();
            return cls.OfType<JObject>().ToList();
        }

        public static List<ManagementObject> Query(string ns, string wql)
        {
            // The property list is ignored, so every property is returned; WMI returns only those
            // selected.
            var m = Regex.Match(wql ?? "", @"^\s*select\s+(?<props>.+?)\s+from\s+(?<cls>[A-Za-z0-9_]+)(?:\s+where\s+(?<where>.+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            string className = m.Groups["cls"].Value;
            var result = new List<ManagementObject>();
            foreach (var inst in Instances(ns, className))
            {
                if (m.Groups["where"].Success && !Matches(inst, m.Groups["where"].Value)) continue;
                result.Add(new ManagementObject(NormalizeNamespace(ns), className, inst));
            }
            return result;
        }

        static bool Matches(JObject inst, string where)
        {
            foreach (var orPart in Regex.Split(where, @"\s+or\s+", RegexOptions.IgnoreCase))
            {
                bool all = true;
                foreach (var cond in Regex.Split(orPart, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    // Only =, <>, != and LIKE are understood, and parentheses are stripped rather
                    // than grouped; WQL also has <, >, <=, >= and IS NULL, which throw "Invalid
                    // query" here.
                    var c = Regex.Match(cond.Trim().Trim('(', ')'), @"^(?<p>[A-Za-z0-9_]+)\s*(?<op>=|<>|!=|like)\s*(?<v>'[^']*'|""[^""]*""|\S+)$", RegexOptions.IgnoreCase);
                    if (!c.Success) throw new ManagementException("Invalid query");
                    var prop = inst.Properties().FirstOrDefault(p => string.Equals(p.Name, c.Groups["p"].Value, StringComparison.OrdinalIgnoreCase));
                    string actual = prop == null || prop.Value.Type == JTokenType.Null ? null : prop.Value.ToString();
                    string expected = c.Groups["v"].Value.Trim('\'', '"');
                    string op = c.Groups["op"].Value.ToLowerInvariant();
                    bool ok;
                    // Bracket ranges match literally here; WQL LIKE treats [abc] as a set of
                    // characters.
                    if (op == "like")
                        ok = actual != null && Regex.IsMatch(actual, "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
                    else
                    {
                        ok = actual != null && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                        if (op != "=") ok = !ok;
                    }
                    if (!ok) { all = false; break; }
                }
                if (all) return true;
            }
            return false;
        }

        /// <summary>
        /// Methods the jobs invoke on WMI objects: static methods of this library marked
        /// [WmiMethod("Class.Method")], taking (ManagementObject target, object[] args,
        /// ManagementBaseObject inParams) and returning the method's return value.
        /// </summary>
        static readonly Lazy<Dictionary<string, System.Reflection.MethodInfo>> methods = new Lazy<Dictionary<string, System.Reflection.MethodInfo>>(() =>
            typeof(Wmi).Assembly.GetTypes().SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttributes(typeof(WmiMethodAttribute), false).Length > 0)
                .ToDictionary(m => ((WmiMethodAttribute)m.GetCustomAttributes(typeof(WmiMethodAttribute), false)[0]).Name, StringComparer.OrdinalIgnoreCase));

        internal static object Invoke(ManagementObject target, string method, object[] args, ManagementBaseObject inParams)
        {
            if (!methods.Value.TryGetValue(target.ClassName + "." + method, out var handler))
                throw new ManagementException("Method not found: " + target.ClassName + "." + method);
            object result = handler.Invoke(null, new object[] { target, args, inParams });
            Machine.Save();
            return result;
        }
    }
}
