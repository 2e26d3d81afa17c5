using EndPointThreatAnalysis;
using EventLogQueries;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace dr0ad9Y9CxLbP9dfqFC
{
    /// <summary>
    /// The Security log reads of the object access analysis, through EventLogHelper, and the
    /// filter that leaves out the events of the excluded process paths.
    /// </summary>
    static class EventLogQuery
    {
        public static JArray ja_all_excluded_paths = new JArray();

        /// <summary>An XPath suffix that drops events whose ProcessName is an excluded path; empty when none.</summary>
        public static string get_event_filter_process_paths()
        {
            var paths = ja_all_excluded_paths.Select(p => p.ToString()).Where(p => p.Length > 0).ToList();
            if (paths.Count == 0)
            {
                return "";
            }
            return " and *[EventData[" + string.Join(" and ", paths.Select(p => "Data[@Name=\"ProcessName\"]!=\"" + p + "\"")) + "]]";
        }

        /// <summary>The first maxCount events of the log that match the XPath filter.</summary>
        public static JArray GetLogEntriesXml(string logName, string filter, int maxCount)
        {
            return new JArray(EventLogHelper.ReadEventLogs(LogSource.ThreatMonitoringCollector, logName, filter).Take(maxCount));
        }

        public static string get_value_from_node(JToken log, string propertyName, string innerPropertyName)
        {
            return EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, log, propertyName, innerPropertyName);
        }
    }
}
