using EndPointThreatAnalysis.Models;
using Newtonsoft.Json.Linq;
using ProcessIntel;
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace EndPointDataCollector.Models
{
    /// <summary>
    /// The process an audit event names (its ProcessId) and its parent, read from WMI, with their
    /// hashes and sigcheck properties, judged by the trust lists and the server's hash verdict.
    /// </summary>
    partial class ProcessData
    {
        /// <summary>
        /// These lists are shared by all instances and filled from outside. While they are empty,
        /// nothing is trusted by signer or path.
        /// </summary>
        public static JArray ja_trusted_signer_list = new JArray();
        public static JArray ja_trusted_path_list = new JArray();

        public ProcessData()
        {
        }

        public ProcessData(JObject logProperties, string sigcheckExePath, Log log)
        {
            try
            {
                // A missing or non-numeric process_id gives 0, which ReadProcess treats as no
                // process.
                int.TryParse(logProperties["process_id"]?.ToString(), out int processId);
                MainProcess = ReadProcess(processId, sigcheckExePath);
                if (MainProcess != null)
                {
                    // This must follow the main read: ReadProcess stores the parent id of the
                    // process it last read.
                    ParentProcess = ReadProcess(parentProcessId, sigcheckExePath);
                }
            }
            catch (Exception ex)
            {
                log?.AddException(ex);
            }
        }

        /// <summary>
        /// Every ReadProcess call overwrites this.
        /// </summary>
        int parentProcessId;

        ProcessProperties ReadProcess(int processId, string sigcheckExePath)
        {
            // An id of 0 or below is never queried.
            if (processId <= 0)
            {
                return null;
            }
            // The id is a positive int here, so the query text holds only digits.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + processId))
            {
                ManagementObject process = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                if (process == null)
                {
                    return null;
                }
                // A missing parent id gives 0, so no parent is read.
                parentProcessId = Convert.ToInt32(process["ParentProcessId"] ?? 0);
                string path = process["ExecutablePath"]?.ToString();
                return new ProcessProperties
                {
                    ID = (uint)processId,
                    Name = process["Name"]?.ToString(),
                    Path = path,
                    CommandLine = process["CommandLine"]?.ToString(),
                    Hash = string.IsNullOrEmpty(path) ? null : FileHasher.Sha256File(path),
                    SigCheckProps = SigCheckHelper.GetFilePropertiesFromCache(sigcheckExePath, path)
                };
            }
        }

        public ProcessUnknownAnalysis CheckProcessForUnknownAnalysis(ProcessProperties process)
        {
            var analysis = new ProcessUnknownAnalysis();
            string signature = process.SigCheckProps?["Signature"]?.ToString();
            // The signer must match a list entry as a whole, ignoring case.
            analysis.IsTrustedBySigner = signature != null && ja_trusted_signer_list.Any(s => string.Equals(s.ToString(), signature, StringComparison.OrdinalIgnoreCase));
            // Path entries are patterns: environment variables are expanded, * matches any run and
            // ? matches one character, and the whole path must match, ignoring case. For example,
            // "%ProgramFiles%\App\*" matches "C:\Program Files\App\x.exe".
            analysis.IsTrustedByPath = process.Path != null && ja_trusted_path_list.Any(p =>
                Regex.IsMatch(process.Path, "^" + Regex.Escape(Environment.ExpandEnvironmentVariables(p.ToString())).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
            if (!analysis.IsTrustedBySigner && !analysis.IsTrustedByPath)
            {
                // The server is asked only about a process neither list trusts. A trusted process
                // keeps every verdict flag false and a risk of 0.
                JObject verdict = ProcessIntelCache.GetHashIntelData(process.Hash, process.Name, process.Path);
                if (verdict != null)
                {
                    // The flags are compared as text, so JSON true and the string "True" both
                    // count.
                    analysis.IsMalicious = verdict["isMalicious"]?.ToString()?.ToLower()?.Trim() == "true";
                    analysis.IsUnknown = verdict["isUnknown"]?.ToString()?.ToLower()?.Trim() == "true";
                    analysis.IsWhiteListed = verdict["isWhitelisted"]?.ToString()?.ToLower()?.Trim() == "true";
                    // A missing or non-numeric riskScore gives 0.
                    int.TryParse(verdict["riskScore"]?.ToString(), out int riskScore);
                    analysis.RiskScore = riskScore;
                }
            }
            return analysis;
        }
    }

    /// <summary>The hash lookup settings of the object access analysis, under ProcessIntelCache's.</summary>
    static class SharedAnalysisSettings
    {
        public static string results_url
        {
            // This writes through to ProcessIntelCache, so every user of that cache sees the
            // change.
            get => ProcessIntelCache.ApiUrl;
            set => ProcessIntelCache.ApiUrl = value;
        }

        public static int wtm_unknown_proc_hash_requery_interval
        {
            // The requery interval is the cache's maximum age, in minutes.
            get => ProcessIntelCache.CacheMaxAgeMinutes;
            set => ProcessIntelCache.CacheMaxAgeMinutes = value;
        }
    }
}
