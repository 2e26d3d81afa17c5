using EndPointDataCollector;
using EndPointThreatAnalysis;
using EventLogQueries;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ForensicsCollectors
{
    /// <summary>
    /// forensics_winlog_eventlog: the event-log records that the job's queries select
    /// ("queries": [{ "log_name", "query" (XPath) }]), read through EventLogHelper, since the last
    /// run. The last record sent of each query is its bookmark, kept in
    /// %programdata%\forensics\tools\settings\&lt;forensics_type&gt;_bookmarks.json; it moves on once the
    /// records reached the server (or were saved, when no results_url is given). Results are saved
    /// and sent as the inventory jobs do.
    /// </summary>
    class EventLogAnalysis : ForensicCheck
    {
        protected Log log;

        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

        protected virtual IEnumerable<(string logName, string query)> Queries(JObject jo)
        {
            return (jo["queries"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(q => ((string)q["log_name"], (string)q["query"] ?? "*"));
        }

        /// <summary>The entry of one record (as EventLogHelper gives it): its system fields and its event data by name, as the record's text (times in ISO 8601 UTC).</summary>
        protected virtual JObject ToEntry(JObject jo, JObject record, Dictionary<string, string> data)
        {
            var entry = new JObject();
            entry.Add("asset_guid", jo.ItemOfPropertyName("asset_guid"));
            entry.Add("hostname", Hostname(jo));
            entry.Add("log_name", SystemValue(record, "Channel"));
            entry.Add("provider", SystemValue(record, "Provider", "@Name"));
            entry.Add("event_id", (int?)ToNumber(SystemValue(record, "EventID")));
            entry.Add("event_record_id", ToNumber(SystemValue(record, "EventRecordID")));
            entry.Add("level", (int?)ToNumber(SystemValue(record, "Level")));
            entry.Add("time_created", SystemValue(record, "TimeCreated", "@SystemTime"));
            entry.Add("computer", SystemValue(record, "Computer"));
            entry.Add("data", JObject.FromObject(data));
            entry.Add("entry_guid", EntryHashing.HashString((Hostname(jo) + "_" + entry["log_name"] + "_" + entry["event_record_id"]).ToLower()));
            return entry;
        }

        /// <summary>A System field of the record, or one of its attributes; an element's text when it has attributes too.</summary>
        protected static string SystemValue(JObject record, string name, string attribute = null)
        {
            JToken value = record["System"]?[name];
            value = attribute != null ? (value as JObject)?[attribute] : value is JObject o ? o["#text"] : value;
            return value?.ToString();
        }

        protected static long? ToNumber(string text) => long.TryParse(text, out long n) ? n : (long?)null;

        protected static string Hostname(JObject jo) => jo.ItemOfPropertyName("hostname") ?? Environment.MachineName;

        public async Task<object> RunAsync(JObject jo, Log logger)
        {
            log = logger;
            string type = jo.ItemOfPropertyName("forensics_type");
            log.Add(type + " started");

            using var mutex = new HeldMutex(type);
            if (!mutex.WaitOne(TimeSpan.FromMilliseconds(1)))
            {
                log.Add("canceled. another instance of " + type + " running.");
                return false;
            }

            if (jo.ItemOfPropertyName("asset_guid").IsEmptyOrNull())
            {
                log.Add("asset guid is empty or null. Terminating.");
                return false;
            }

            string bookmarksPath = Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", type + "_bookmarks.json");
            var bookmarks = File.Exists(bookmarksPath) ? JObject.Parse(File.ReadAllText(bookmarksPath)) : new JObject();
            var entries = new List<JObject>();

            AVLog.Sink = log;
            log.Add("started collecting");
            foreach (var (logName, query) in Queries(jo))
            {
                string key = logName + "|" + query;
                long since = (long?)bookmarks[key] ?? -1;
                foreach (var record in EventLogHelper.ReadEventLogs(LogSource.EventLogAnalysis, logName, query, DateParseHandling.None).OfType<JObject>())
                {
                    long id = ToNumber(SystemValue(record, "EventRecordID")) ?? 0;
                    if (id <= since) continue;
                    entries.Add(ToEntry(jo, record, EventData(record)));
                    bookmarks[key] = Math.Max(id, (long?)bookmarks[key] ?? -1);
                }
            }
            log.Add(string.Format("collected entries: {0}", entries.Count));

            var data = JsonConvert.SerializeObject(entries, Formatting.Indented);
            var metadata = new JObject();
            metadata.Add("value", Convert.ToBase64String(Encoding.UTF8.GetBytes(data)));
            metadata.Add("device_id", jo.ItemOfPropertyName("asset_guid"));
            metadata.Add("host", Hostname(jo));
            metadata.Add("inventory", type.Replace("forensics_", ""));
            metadata.Add("broker_callback_url", jo.ItemOfPropertyName("broker_callback_url"));
            var results_url = jo.ItemOfPropertyName("results_url");
            ForensicsCollector.Collectors.JobResults.Save(jo, log, metadata, JArray.Parse(data));

            // The bookmarks move on only when the records reached the server, so that records a
            // failed post left behind are sent again by the next run.
            bool delivered = results_url.IsEmptyOrNull();
            if (!results_url.IsEmptyOrNull() && entries.Count > 0)
            {
                log.Add("sending data");
                delivered = await ForensicsCollector.APIClient.POST(results_url, metadata) != null;
                if (!delivered) log.Add("sending failed; the records are sent again by the next run.");
            }

            if (delivered && entries.Count > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(bookmarksPath));
                File.WriteAllText(bookmarksPath, bookmarks.ToString(Formatting.Indented));
            }
            log.Add(type + " finished");
            return true;
        }

        /// <summary>
        /// The record's event data, by each Data element's Name (or its position). One Data element
        /// comes as an object rather than an array, one without text has no "#text", and one without
        /// a Name is its bare text.
        /// </summary>
        static Dictionary<string, string> EventData(JObject record)
        {
            var data = new Dictionary<string, string>();
            JToken items = (record["EventData"] as JObject)?["Data"];
            var list = items is JArray a ? a.ToList() : items != null ? new List<JToken> { items } : new List<JToken>();
            for (int i = 0; i < list.Count; i++)
            {
                var named = list[i] as JObject;
                data[(string)named?["@Name"] ?? i.ToString()] = (string)(named != null ? named["#text"] : list[i]) ?? "";
            }
            return data;
        }
    }

    /// <summary>forensics_winlog_sysmon: the same for Sysmon's log, selected by the job's "query" (all records when none).</summary>
    class SysmonAnalysis : EventLogAnalysis
    {
        protected override IEnumerable<(string logName, string query)> Queries(JObject jo)
        {
            yield return ("Microsoft-Windows-Sysmon/Operational", jo.ItemOfPropertyName("query") ?? "*");
        }
    }
}
