/*
 * Maps fixed string ids to provider instances built once with the class; an empty or unregistered
 * id yields null.
 */
using System.Collections.Generic;

namespace ThreatProviders
{
    static class ProviderRegistry
    {

        /// <summary>
        /// Holds one entry, and every caller gets that same instance.
        /// </summary>
        private static Dictionary<string, IThreatProvider> monitors=new Dictionary<string, IThreatProvider>
        {
            { "forensics_windows_threat_monitoring",new WindowsThreatMonitoringProvider()}

        };
        
        public static IThreatProvider GetProvider(string id)
        {
            if (InputValidator.IsEmpty(id))
                return null;
            if (monitors.ContainsKey(id))
                return monitors[id];

            return null;

        }
    }
}
