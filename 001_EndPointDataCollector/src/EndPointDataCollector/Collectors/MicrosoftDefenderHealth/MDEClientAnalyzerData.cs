using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EndPointDataCollector.Helpers;
using Newtonsoft.Json;

namespace EndPointDataCollector.Collectors.MicrosoftDefenderHealth
{
    /// <summary>
    /// One run of the Microsoft Defender for Endpoint client analyzer and its result. The analyzer
    /// prints one finding a line, "ERROR: ...", "WARNING: ..." or "INFO: ...". The public
    /// properties are the entry that is sent; they stay empty when the analyzer was not run.
    /// </summary>
    public class MDEClientAnalyzerData
    {
        readonly MicrosoftDefenderSettings settings;

        public MDEClientAnalyzerData(MicrosoftDefenderSettings settings)
        {
            this.settings = settings;
        }

        [JsonProperty("analyzer_executed")]
        public bool AnalyzerExecuted { get; set; }

        [JsonProperty("execution_time")]
        public string ExecutionTime { get; set; }

        [JsonProperty("exit_code")]
        public int? ExitCode { get; set; }

        /// <summary>"healthy", "warnings" or "errors", after the worst finding.</summary>
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("errors")]
        public List<string> Errors { get; set; } = new List<string>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        [JsonProperty("output")]
        public string Output { get; set; }

        /// <summary>Runs the analyzer and reads its findings; throws when it can't be started.</summary>
        public void CollectData()
        {
            var psi = new ProcessStartInfo(settings.MDEClientAnalyzerPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            ExecutionTime = DateTime.Now.ToJSONTime();
            using (var p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                ExitCode = p.ExitCode;
                if (error.Result.Trim().Length > 0) Errors.Add(error.Result.Trim());
            }
            AnalyzerExecuted = true;
            var lines = Output.Split('\n').Select(l => l.Trim()).ToList();
            Errors.AddRange(lines.Where(l => l.StartsWith("ERROR:")).Select(l => l.Substring(6).Trim()));
            Warnings.AddRange(lines.Where(l => l.StartsWith("WARNING:")).Select(l => l.Substring(8).Trim()));
            Result = Errors.Count > 0 ? "errors" : Warnings.Count > 0 ? "warnings" : "healthy";
        }
    }
}
