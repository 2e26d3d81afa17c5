using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using EndPointDataCollector.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EndPointDataCollector.Collectors.MicrosoftDefenderHealth
{
    /// <summary>
    /// Microsoft Defender's health on this machine and what this pass did to it, through the
    /// Defender cmdlets: the status (Get-MpComputerStatus), the signature update
    /// (Update-MpSignature), the scans (Start-MpScan), custom commands, and the protection modules
    /// turned back on (Set-MpPreference). The public properties are the entry that is sent.
    /// </summary>
    public class MicrosoftDefenderData
    {
        /// <summary>Status flag of each module and the Set-MpPreference switch that turns it on.</summary>
        static readonly (string flag, string preference)[] MandatoryModules =
        {
            ("RealTimeProtectionEnabled", "DisableRealtimeMonitoring"),
            ("BehaviorMonitorEnabled", "DisableBehaviorMonitoring"),
        };

        static readonly (string flag, string preference)[] OptionalModules =
        {
            ("IoavProtectionEnabled", "DisableIOAVProtection"),
            ("NISEnabled", "DisableIntrusionPreventionSystem"),
        };

        [JsonProperty("collected_at")]
        public string CollectedAt { get; set; }

        [JsonProperty("status")]
        public JObject Status { get; set; }

        [JsonProperty("signature_update_performed")]
        public bool SignatureUpdatePerformed { get; set; }

        [JsonProperty("quick_scan_performed")]
        public bool QuickScanPerformed { get; set; }

        [JsonProperty("full_scan_performed")]
        public bool FullScanPerformed { get; set; }

        [JsonProperty("custom_commands")]
        public JArray CustomCommands { get; set; } = new JArray();

        [JsonProperty("enabled_modules")]
        public List<string> EnabledModules { get; set; } = new List<string>();

        [JsonProperty("errors")]
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>Reads Defender's status; throws when it can't be read.</summary>
        public void CollectData()
        {
            string output = Run("Get-MpComputerStatus | ConvertTo-Json -Depth 3 -Compress", true);
            Status = JObject.Parse(output);
            CollectedAt = DateTime.Now.ToJSONTime();
        }

        public void EnableSignatureUpdate()
        {
            Run("Update-MpSignature", false);
            SignatureUpdatePerformed = true;
            CollectData();
        }

        public void PerformScan(bool quick)
        {
            Run("Start-MpScan -ScanType " + (quick ? "QuickScan" : "FullScan"), true);
            if (quick) QuickScanPerformed = true; else FullScanPerformed = true;
            CollectData();
        }

        public void RunCustomCommand(string command)
        {
            var errors = new List<string>();
            string output = Run(command, false, errors);
            CustomCommands.Add(new JObject { { "command", command }, { "output", output }, { "errors", new JArray(errors) } });
        }

        public void ConfigureMandatoryModules() => EnableModules(MandatoryModules);

        public void ConfigureOptinalModules() => EnableModules(OptionalModules);

        /// <summary>Turns on each module the status shows off, then reads the status again.</summary>
        void EnableModules((string flag, string preference)[] modules)
        {
            var off = modules.Where(m => Status?[m.flag]?.Type == JTokenType.Boolean && !(bool)Status[m.flag]).ToList();
            foreach (var m in off)
            {
                Run($"Set-MpPreference -{m.preference} $false", false);
                EnabledModules.Add(m.flag);
            }
            if (off.Count > 0) CollectData();
        }

        /// <summary>
        /// Runs the script and returns its output as text. Errors are kept in Errors (and in the
        /// given list); with throwOnError the first one is thrown.
        /// </summary>
        string Run(string script, bool throwOnError, List<string> errors = null)
        {
            using (PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace))
            {
                ps.AddScript(script);
                var output = ps.Invoke();
                var failed = ps.Streams.Error.Select(e => script + ": " + e.ToString()).ToList();
                Errors.AddRange(failed);
                errors?.AddRange(failed);
                if (throwOnError && failed.Count > 0) throw new InvalidOperationException(failed[0]);
                return string.Join(Environment.NewLine, output.Where(o => o != null).Select(o => o.ToString()));
            }
        }
    }
}
