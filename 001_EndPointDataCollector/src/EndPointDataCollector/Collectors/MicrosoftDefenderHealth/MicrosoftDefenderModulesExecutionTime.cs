using System;
using System.IO;
using Newtonsoft.Json;

namespace EndPointDataCollector.Collectors.MicrosoftDefenderHealth
{
    /// <summary>
    /// When the quick scan, the full scan and the client analyzer last ran, kept between runs in
    /// %programdata%\forensics\tools\settings\microsoft_defender_modules_execution_time.json.
    /// </summary>
    public class MicrosoftDefenderModulesExecutionTime
    {
        /// <summary>
        /// The path is expanded each time it is used.
        /// </summary>
        static string FilePath => Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", "microsoft_defender_modules_execution_time.json");

        [JsonProperty("quick_scan_last_execution")]
        public DateTime? QuickScanLastExecution { get; set; }

        [JsonProperty("full_scan_last_execution")]
        public DateTime? FullScanLastExecution { get; set; }

        [JsonProperty("mde_client_analyzer_last_execution")]
        public DateTime? MDEClientAnalyzerLastExecution { get; set; }

        /// <summary>The saved times; none when nothing was saved yet or the file can't be read.</summary>
        public static MicrosoftDefenderModulesExecutionTime GetLastExecutions()
        {
            // A corrupt or unreadable file is logged and treated as "never ran", so every module
            // becomes due again.
            try
            {
                if (File.Exists(FilePath))
                {
                    // The JSON text "null" deserializes to null. A fresh instance keeps callers
                    // from getting null.
                    return JsonConvert.DeserializeObject<MicrosoftDefenderModulesExecutionTime>(File.ReadAllText(FilePath)) ?? new MicrosoftDefenderModulesExecutionTime();
                }
            }
            catch (Exception ex)
            {
                Logger.LogFileWriter($"MicrosoftDefenderModulesExecutionTime -> Error on reading last executions: {ex.Message}");
            }
            return new MicrosoftDefenderModulesExecutionTime();
        }

        public void SaveQuickScanLastExecution()
        {
            // These are local times, compared against DateTime.Now in
            // MicrosoftDefenderSettings.IsDue.
            QuickScanLastExecution = DateTime.Now;
            Save();
        }

        public void SaveFullScanLastExecution()
        {
            FullScanLastExecution = DateTime.Now;
            Save();
        }

        public void SaveMDEAnalysisLastExecution()
        {
            MDEClientAnalyzerLastExecution = DateTime.Now;
            Save();
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // All three times are written. Saving an instance that did not come from
            // GetLastExecutions would blank the other two.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
