using EndPointThreatAnalysis;
using EventLogQueries;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace UserLoginActivity
{
    /// <summary>The event log reads of the login activity job, through EventLogHelper.</summary>
    static class EventLogReader
    {
        /// <summary>The first maxEvents events of the log that match the XPath filter, as JSON.</summary>
        public static IEnumerable<JToken> QueryEvents(string logName, string filter, int maxEvents)
        {
            return EventLogHelper.ReadEventLogs(LogSource.ThreatMonitoringCollector, logName, filter).Take(maxEvents);
        }
    }
}
