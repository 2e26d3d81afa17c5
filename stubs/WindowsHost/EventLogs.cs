// Stand-in for the Windows event logs (System.Diagnostics.Eventing.Reader): records come from the
// machine description's "event_logs" section, { "<log name>": [ { "EventID", "EventRecordID",
// "TimeCreated", "Provider", "Level", "Computer", "Data": { name: value } } ] }, or "Data": [ value ]
// for Data elements without a Name. Queries are the XPath the Windows event log takes, run over
// each record's event XML.
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using WindowsHost;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogNotFoundException : Exception
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogSession : IDisposable
    {
        public EventLogSession() { }
        public static EventLogSession GlobalSession { get; } = new EventLogSession();
        public IEnumerable<string> GetLogNames() => Machine.Section<JObject>("event_logs").Properties().Select(p => p.Name).ToList();
        public void Dispose() { }
    }

    public class EventBookmark
    {
        internal EventBookmark(string logName, long recordId) { LogName = logName; RecordId = recordId; }
        internal string LogName { get; }
        internal long RecordId { get; }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType) : this(path, pathType, "*") { }
        /// <summary>
        /// pathType is ignored, so a FilePath is looked up as a log name rather than read as an
        /// event log file.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query) { Path = path; ThePathType = pathType; Query = query; }
        internal string Path { get; }
        internal PathType ThePathType { get; }
        internal string Query { get; }
        public EventLogSession Session { get; set; }
        public bool TolerateQueryErrors { get; set; }
        public bool ReverseDirection { get; set; }
    }

    public class EventProperty
    {
        internal EventProperty(object value) { Value = value; }
        public object Value { get; }
    }

    public abstract class EventRecord : IDisposable
    {
        public abstract int Id { get; }
        public abstract long? RecordId { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract string ProviderName { get; }
        public abstract string LogName { get; }
        public abstract string MachineName { get; }
        public abstract byte? Level { get; }
        public abstract EventBookmark Bookmark { get; }
        public abstract IList<EventProperty> Properties { get; }
        public abstract string ToXml();
        public abstract string FormatDescription();
        public void Dispose() { }
    }

    public class EventLogRecord : EventRecord
    {
        readonly string log;
        readonly JObject data;

        internal EventLogRecord(string log, JObject data) { this.log = log; this.data = data; }

        public override int Id => (int?)data["EventID"] ?? 0;
        public override long? RecordId => (long?)data["EventRecordID"];
        public override DateTime? TimeCreated => Time(data);
        public override string ProviderName => (string)data["Provider"];
        public override string LogName => log;
        public override string MachineName => (string)data["Computer"] ?? Machine.ComputerName;
        public override byte? Level => (byte?)data["Level"] ?? 4;
        public override EventBookmark Bookmark => new EventBookmark(log, RecordId ?? 0);
        public override IList<EventProperty> Properties
            => ((data["Data"] as JObject)?.PropertyValues() ?? data["Data"] as JArray ?? Enumerable.Empty<JToken>()).Select(v => new EventProperty(Machine.ToValue(v))).ToList();
        /// <summary>
        /// Gives the description's Message, or null, rather than a text formatted from the
        /// provider's message resources.
        /// </summary>
        public override string FormatDescription() => (string)data["Message"];
        public override string ToXml() => EventXml.Build(log, data, true).ToString(SaveOptions.DisableFormatting);

        internal static DateTime? Time(JObject data)
        {
            string t = (string)data["TimeCreated"];
            if (t == null) return null;
            return DateTime.Parse(t, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
        }
    }

    public class EventLogReader : IDisposable
    {
        readonly List<EventLogRecord> records;
        int position;

        public EventLogReader(string path) : this(new EventLogQuery(path, PathType.LogName)) { }
        public EventLogReader(EventLogQuery eventQuery) : this(eventQuery, null) { }

        public EventLogReader(EventLogQuery eventQuery, EventBookmark bookmark)
        {
            records = EventXml.Select(eventQuery).ToList();
            if (bookmark != null) Seek(bookmark);
        }

        /// <summary>Moves to the record after the bookmarked one.</summary>
        public void Seek(EventBookmark bookmark)
        {
            int i = records.FindIndex(r => r.RecordId == bookmark.RecordId);
            position = i >= 0 ? i + 1 : 0;
        }

        public void Seek(IO.SeekOrigin origin, long offset)
        {
            position = (int)(origin == IO.SeekOrigin.End ? records.Count + offset : origin == IO.SeekOrigin.Begin ? offset : position + offset);
            position = Math.Max(0, Math.Min(records.Count, position));
        }

        public EventRecord ReadEvent() => position < records.Count ? records[position++] : null;
        public EventRecord ReadEvent(TimeSpan timeout) => ReadEvent();
        public void Dispose() { }
    }
}

namespace WindowsHost
{
    using System;
    using System.Diagnostics.Eventing.Reader;

    static class EventXml
    {
        static readonly XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        internal static XElement Build(string log, JObject data, bool withNamespace)
        {
            XNamespace n = withNamespace ? ns : XNamespace.None;
            DateTime? time = EventLogRecord.Time(data);
            var system = new XElement(n + "System",
                new XElement(n + "Provider", new XAttribute("Name", (string)data["Provider"] ?? "")),
                new XElement(n + "EventID", (int?)data["EventID"] ?? 0),
                new XElement(n + "Level", (int?)data["Level"] ?? 4),
                new XElement(n + "TimeCreated", new XAttribute("SystemTime", time?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff'Z'") ?? "")),
                new XElement(n + "EventRecordID", (long?)data["EventRecordID"] ?? 0),
                new XElement(n + "Channel", log),
                new XElement(n + "Computer", (string)data["Computer"] ?? Machine.ComputerName));
            if (data["UserID"] != null) system.Add(new XElement(n + "Security", new XAttribute("UserID", (string)data["UserID"])));
            if (data["Qualifiers"] != null) system.Element(n + "EventID").Add(new XAttribute("Qualifiers", (string)data["Qualifiers"]));
            if (data["Keywords"] != null) system.Element(n + "Level").AddAfterSelf(new XElement(n + "Keywords", (string)data["Keywords"]));
            var eventData = new XElement(n + "EventData");
            foreach (var p in (data["Data"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                eventData.Add(new XElement(n + "Data", new XAttribute("Name", p.Name), p.Value.Type == JTokenType.Null ? "" : p.Value.ToString()));
            foreach (var v in data["Data"] as JArray ?? new JArray())
                eventData.Add(new XElement(n + "Data", v.Type == JTokenType.Null ? "" : v.ToString()));
            var e = new XElement(n + "Event", system, eventData);
            if (!withNamespace)
            {
                // What the Windows XPath dialect compares as dates and time differences.
                if (time != null)
                {
                    system.Element("TimeCreated").Add(new XAttribute("SystemTimeTicks", time.Value.ToUniversalTime().Ticks));
                    system.Element("TimeCreated").Add(new XAttribute("AgeMs", (long)(DateTime.UtcNow - time.Value.ToUniversalTime()).TotalMilliseconds));
                }
            }
            return e;
        }

        /// <summary>Windows' XPath additions as plain XPath over the attributes Build adds.</summary>
        static string Translate(string query)
        {
            query = Regex.Replace(query, @"timediff\(\s*@SystemTime\s*\)", "@AgeMs");
            query = Regex.Replace(query, @"@SystemTime\s*(>=|<=|>|<|=)\s*['""]([^'""]+)['""]", m =>
            {
                var t = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return "@SystemTimeTicks" + m.Groups[1].Value + t.Ticks;
            });
            return query;
        }

        /// <summary>The selects of a query: a bare XPath, or a QueryList's Select elements per log.</summary>
        static IEnumerable<(string log, string xpath)> Selects(EventLogQuery q)
        {
            string text = string.IsNullOrWhiteSpace(q.Query) ? "*" : q.Query.Trim();
            if (!text.StartsWith("<")) { yield return (q.Path, text); yield break; }
            // Suppress elements are not applied, unlike Windows, which removes their matches from
            // the result.
            foreach (var sel in XElement.Parse(text).Descendants("Select"))
                yield return ((string)sel.Attribute("Path") ?? q.Path, sel.Value.Trim());
        }

        internal static IEnumerable<EventLogRecord> Select(EventLogQuery q)
        {
            var logs = Machine.Section<JObject>("event_logs");
            var found = new List<EventLogRecord>();
            foreach (var (log, xpath) in Selects(q))
            {
                var prop = logs.Properties().FirstOrDefault(p => string.Equals(p.Name, log, StringComparison.OrdinalIgnoreCase));
                if (prop == null) throw new EventLogNotFoundException("The specified channel could not be found.");
                XPathExpression expr;
                // Plain XPath 1.0 runs here, so queries outside the subset Windows accepts can
                // still succeed.
                try { expr = XPathExpression.Compile(Translate(xpath)); }
                catch (XPathException) { throw new EventLogException("The specified query is invalid."); }
                foreach (var rec in ((JArray)prop.Value).OfType<JObject>())
                {
                    var doc = new XDocument(Build(prop.Name, rec, false));
                    var nav = doc.CreateNavigator();
                    object r = nav.Evaluate(expr);
                    bool match = r is XPathNodeIterator it ? it.MoveNext() : r is bool b ? b : r != null;
                    if (match) found.Add(new EventLogRecord(prop.Name, rec));
                }
            }
            var ordered = found.OrderBy(r => r.RecordId ?? 0);
            return q.ReverseDirection ? ordered.Reverse() : ordered;
        }
    }
}
