/*
 * Looks up a shared IThreatMonitor by string key, returning null when TextValidator.I9qBxHBOee
 * reports true for the key or the key is unregistered.
 */
using System.Collections.Generic;
using uARV916guCaXbehvSQx;
using d4CWGC6eMndrNX4fkSq;
using wb8apkBptcbhenc9fIy;

namespace ThreatMonitoring
{
    static class MonitorRegistry
    {
        private static Dictionary<string, IThreatMonitor> monitors = new Dictionary<string, IThreatMonitor>();

        static MonitorRegistry()
        {
            // Only this key is registered, and every lookup of it returns this one
            // WindowsThreatMonitor instance.
            monitors.Add("forensics_windows_threat_monitoring", new WindowsThreatMonitor());
        }

        public static IThreatMonitor GetMonitor(string c)
        {
            if (TextValidator.I9qBxHBOee(c)) { return null; }
            if (monitors.ContainsKey(c)) { return monitors[c]; }
            return null;
        }

    }
}
