using System;
using Newtonsoft.Json;

namespace EndPointDataCollector.Collectors.MicrosoftDefenderHealth
{
    /// <summary>
    /// The job file of the Defender health job. Each scan and the client analyzer run when enabled
    /// and when their interval has passed since their last run (or they never ran).
    /// </summary>
    public class MicrosoftDefenderSettings
    {
        /// <summary>
        /// This backing field lets the setter store the expanded path.
        /// </summary>
        string resultsPath;

        [JsonProperty("results_url")]
        public string ResultsUrl { get; set; }

        [JsonProperty("asset_guid")]
        public string AssetId { get; set; }

        [JsonProperty("hostname")]
        public string HostName { get; set; }

        /// <summary>
        /// An absent ip_address leaves "" rather than null.
        /// </summary>
        [JsonProperty("ip_address")]
        public string IPAddress { get; set; } = "";

        /// <summary>Environment variables such as %programdata% are expanded, as in the other jobs.</summary>
        [JsonProperty("results_path")]
        public string ResultsPath
        {
            get => resultsPath;
            set => resultsPath = value == null ? null : Environment.ExpandEnvironmentVariables(value);
        }

        [JsonProperty("enable_signature_update")]
        public bool EnableSignatureUpdate { get; set; }

        [JsonProperty("enable_quick_scan")]
        public bool EnableQuickScan { get; set; }

        [JsonProperty("quick_scan_interval_hours")]
        public int QuickScanIntervalHours { get; set; } = 24;

        [JsonProperty("enable_full_scan")]
        public bool EnableFullScan { get; set; }

        /// <summary>
        /// 168 hours is one week.
        /// </summary>
        [JsonProperty("full_scan_interval_hours")]
        public int FullScanIntervalHours { get; set; } = 168;

        [JsonProperty("custom_command")]
        public string CustomCommand { get; set; }

        [JsonProperty("initialization_script")]
        public string InitializationScript { get; set; }

        [JsonProperty("enable_all_modules_if_not_running")]
        public bool EnableAllModulesIfNotRunning { get; set; }

        [JsonProperty("enable_mandatory_modules_if_not_running")]
        public bool EnableMandatoryModulesIfNotRunning { get; set; }

        [JsonProperty("enable_mde_client_analyzer")]
        public bool EnableMDEClientAnalyzer { get; set; }

        [JsonProperty("mde_client_analyzer_interval_hours")]
        public int MDEClientAnalyzerIntervalHours { get; set; } = 24;

        /// <summary>The analyzer program; found on PATH when no folder is given.</summary>
        [JsonProperty("mde_client_analyzer_path")]
        public string MDEClientAnalyzerPath { get; set; } = "MDEClientAnalyzer.cmd";

        public bool CanPerformQuickScan(DateTime? lastExecution) => IsDue(EnableQuickScan, QuickScanIntervalHours, lastExecution);

        public bool CanPerformFullScan(DateTime? lastExecution) => IsDue(EnableFullScan, FullScanIntervalHours, lastExecution);

        public bool CanPerformMDEClientAnalyzer(DateTime? lastExecution) => IsDue(EnableMDEClientAnalyzer, MDEClientAnalyzerIntervalHours, lastExecution);

        /// <summary>
        /// Never having run counts as due. With a 24-hour interval, a run 23 hours ago is not due
        /// and one 24 hours ago is. An interval of 0 or less is due on every run.
        /// </summary>
        static bool IsDue(bool enabled, int intervalHours, DateTime? lastExecution)
        {
            // Both sides use local time, so a clock change moves the due time.
            return enabled && (lastExecution == null || DateTime.Now - lastExecution.Value >= TimeSpan.FromHours(intervalHours));
        }
    }
}
