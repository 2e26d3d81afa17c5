using EndPointDataCollector;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// forensics_macro_analysis: the Office documents whose macros a user enabled, from each
    /// user's Trusted Documents TrustRecords values (value name: the document, data: the record).
    /// file_reg_key and file_reg_name are what the macro clean job deletes.
    /// </summary>
    class MacroAnalysis : AnalysisTaskBase
    {
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => AnalyzeAsync(config, JobLog(config));

        public async Task<object> AnalyzeAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "macro_analysis", "forensics_macro_analysis");
            if (running == null) return false;
            var profiles = JobResults.Profiles().ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            var entries = new JArray();
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                using (var office = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Office"))
                {
                    foreach (var version in office?.GetSubKeyNames() ?? new string[0])
                    {
                        foreach (var application in office.OpenSubKey(version).GetSubKeyNames())
                        {
                            using (var records = office.OpenSubKey(version + "\\" + application + @"\Security\Trusted Documents\TrustRecords"))
                            {
                                foreach (var name in records?.GetValueNames() ?? new string[0])
                                {
                                    var trusted = MacrosEnabledAt(records.GetValue(name) as byte[]);
                                    // Records that only let the document be edited are not reported.
                                    if (trusted == null) continue;
                                    string path = name;
                                    if (profiles.TryGetValue(sid, out var folder))
                                        path = path.Replace("%USERPROFILE%", folder, StringComparison.OrdinalIgnoreCase);
                                    var entry = JobResults.Entry(jo, records.Name, name);
                                    entry["user_sid"] = sid;
                                    entry["application"] = application;
                                    entry["office_version"] = version;
                                    entry["file_path"] = path;
                                    entry["file_reg_key"] = records.Name;
                                    entry["file_reg_name"] = name;
                                    entry["trusted_date"] = trusted.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                    entry["file_exists"] = File.Exists(path);
                                    JobResults.AddHashes(entry, path);
                                    entries.Add(entry);
                                }
                            }
                        }
                    }
                }
            }

            var result = await JobResults.SaveAndSend(jo, log, null, "send_data_macro_analysis_results", entries);
            log.Add("macro_analysis finished");
            return result;
        }

        /// <summary>
        /// A TrustRecords record starts with the FILETIME the document was trusted at and ends with
        /// 0x7FFFFFFF when its macros were enabled (1 when only editing was). The time, or null.
        /// </summary>
        internal static DateTime? MacrosEnabledAt(byte[] record)
        {
            if (record == null || record.Length < 12 || BitConverter.ToInt32(record, record.Length - 4) != int.MaxValue) return null;
            return DateTime.FromFileTimeUtc(BitConverter.ToInt64(record, 0));
        }
    }
}
