// Stand-in for directory search (System.DirectoryServices) on the Windows host: the domain is the
// machine description's "active_directory" section, { "domain": "DC=...", "objects": [ { attribute:
// value or [values] } ] }; a search selects the objects under its base with an LDAP filter.
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.DirectoryServices
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public partial class DirectoryEntry : IDisposable
    {
        /// <summary>The domain the host is joined to; it throws, as Windows does, when there is none.</summary>
        public DirectoryEntry() : this((string)null) { }

        public DirectoryEntry(string path)
        {
            string domain = (string)Machine.Root["active_directory"]?["domain"];
            // Throws with no domain even when a path is given, whereas .NET binds only on first
            // use, so its constructor doesn't throw.
            if (domain == null) throw new COMException("The specified domain either does not exist or could not be contacted.");
            Path = string.IsNullOrEmpty(path) ? "LDAP://" + domain : path;
        }

        public string Path { get; set; }
        internal string DistinguishedName => Regex.Replace(Path, @"^LDAP://([^/]+/)?", "", RegexOptions.IgnoreCase);
        public void Dispose() { }
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher() : this(new DirectoryEntry()) { }
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, "(objectClass=*)") { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter) { SearchRoot = searchRoot; Filter = filter; }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        public SearchResultCollection FindAll()
        {
            // Scope and PageSize are ignored, and any object whose DN ends with the base's
            // matches.
            string root = SearchRoot.DistinguishedName;
            var found = new List<SearchResult>();
            foreach (var o in (Machine.Root["active_directory"]?["objects"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string dn = (string)o.Properties().FirstOrDefault(p => p.Name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
                if (!dn.EndsWith(root, StringComparison.OrdinalIgnoreCase) || !LdapFilter.Matches(o, Filter ?? "(objectClass=*)")) continue;
                found.Add(new SearchResult(o, PropertiesToLoad.Cast<string>().ToList()));
                if (SizeLimit > 0 && found.Count == SizeLimit) break;
            }
            return new SearchResultCollection(found);
        }

        public SearchResult FindOne() => FindAll().Cast<SearchResult>().FirstOrDefault();
        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> items;
        internal SearchResultCollection(List<SearchResult> items) { this.items = items; }
        public int Count => items.Count;
        public SearchResult this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(JObject o, List<string> load)
        {
            Properties = new ResultPropertyCollection();
            // adspath is returned only if the object stores one, where .NET always returns it.
            foreach (var p in o.Properties().Where(p => load.Count == 0 || load.Contains(p.Name, StringComparer.OrdinalIgnoreCase) || p.Name.Equals("adspath", StringComparison.OrdinalIgnoreCase)))
                Properties.Add(p.Name.ToLowerInvariant(), new ResultPropertyValueCollection(LdapFilter.Values(p.Value).Select(v => Machine.ToValue(v)).ToList()));
            Path = "LDAP://" + (string)o["distinguishedName"];
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }
    }

    public class ResultPropertyCollection : Dictionary<string, ResultPropertyValueCollection>
    {
        public ResultPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        public new ResultPropertyValueCollection this[string name] => TryGetValue(name, out var v) ? v : new ResultPropertyValueCollection(new List<object>());
        public ICollection PropertyNames => Keys;
        public bool Contains(string name) => ContainsKey(name);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values) { InnerList.AddRange(values); }
        public object this[int index] => InnerList[index];
    }

    /// <summary>LDAP filters: (&amp;...), (|...), (!...), (attr=value) with * wildcards, (attr=*).</summary>
    static class LdapFilter
    {
        internal static IEnumerable<JToken> Values(JToken t) => t is JArray a ? a : new[] { t };

        internal static bool Matches(JObject o, string filter)
        {
            int pos = 0;
            return Parse(o, filter.Trim(), ref pos);
        }

        static bool Parse(JObject o, string f, ref int pos)
        {
            if (f[pos] != '(') throw new ArgumentException("Invalid filter: " + f);
            pos++;
            char op = f[pos];
            if (op == '&' || op == '|' || op == '!')
            {
                pos++;
                var results = new List<bool>();
                while (f[pos] == '(') results.Add(Parse(o, f, ref pos));
                pos++;
                return op == '&' ? results.All(r => r) : op == '|' ? results.Any(r => r) : !results[0];
            }
            int end = f.IndexOf(')', pos);
            // With >=, <=, ~= or extensible match the operator stays in the attribute name, so
            // nothing matches.
            var m = Regex.Match(f.Substring(pos, end - pos), @"^([^=]+)=(.*)$");
            pos = end + 1;
            if (!m.Success) throw new ArgumentException("Invalid filter: " + f);
            var prop = o.Properties().FirstOrDefault(p => p.Name.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            if (prop == null) return false;
            var pattern = "^" + Regex.Escape(m.Groups[2].Value).Replace(@"\*", ".*") + "$";
            return Values(prop.Value).Any(v => Regex.IsMatch(v.ToString(), pattern, RegexOptions.IgnoreCase));
        }
    }
}
