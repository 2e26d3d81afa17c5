/*
 * Watches configured files, folders and registry keys for access on Windows and reports each
 * access as a JSON entry. RunAsync reads the job, sets static settings on ProcessData,
 * EventLogQuery and SharedAnalysisSettings, and loads unsent entries from logs_to_send_path.
 * AnalyzeObjectAccess then turns on the object-access audit policy and expands each rule's path.
 * For each path it may create a honeypot object, adds an Everyone audit rule and queries the
 * Security log for matching events. Each selected event becomes an entry with process and parent
 * details from ProcessData, sometimes after the accessing process is killed. The entries and
 * entryGuids lists share state: AnalyzeObjectAccess saves the entries to logs_to_send_path, and
 * SendData posts them in batches and deletes that file only when every batch succeeded.
 */
using EndPointDataCollector;
using EndPointDataCollector.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace dr0ad9Y9CxLbP9dfqFC
{
    class ObjectAndHoneypotAccess : AnalysisTaskBase
    {
        /// <summary>
        /// Logger supplied by RunAsync and also handed to helper classes as their static sink, so
        /// it must be set before any other method here runs.
        /// </summary>
        Log log;
        /// <summary>
        /// Job configuration, replaced by the object passed to RunAsync; the analysis, the event
        /// filters and SendData read hostname, username, asset and output settings from it.
        /// </summary>
        JObject job = new JObject();

        /// <summary>
        /// Characters trimmed from the start of a hex process id such as "0x1a4" before
        /// GetLogProperties parses it as hexadecimal.
        /// </summary>
        char[] TrimChars = new char[] { '0', 'x' };

        /// <summary>
        /// World SID (Everyone), used as the trustee of every file, folder and registry audit rule
        /// added here, so accesses by any account are audited.
        /// </summary>
        SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        /// <summary>
        /// Rights a registry key is opened with to add an audit rule: reading and changing its
        /// security, and ACCESS_SYSTEM_SECURITY (0x01000000, not named in RegistryRights) for its
        /// audit list.
        /// </summary>
        RegistryRights auditKeyRights = RegistryRights.ReadPermissions | RegistryRights.ChangePermissions | (RegistryRights)0x01000000;

        // output variables
        string results_url = null;
        /// <summary>
        /// Path to sigcheck, handed to each new ProcessData, which supplies the signature and hash
        /// fields of an entry.
        /// </summary>
        string sigcheck_exe_path = null;
        bool is_debug_enabled = false;
        string used_policy_name = null;
        /// <summary>
        /// Account whose Desktop or Personal shell folder replaces a Desktop or Documents part of a
        /// rule path.
        /// </summary>
        string logged_in_user = null;
       
        // working variables
        bool enable_filter_array_sending = true;
        /// <summary>
        /// File that carries unsent entries between runs. RunAsync reads it, AnalyzeObjectAccess
        /// rewrites it and SendData deletes it after a full send. Without it AnalyzeObjectAccess
        /// stops at once.
        /// </summary>
        string logs_to_send_path = null;
        /// <summary>
        /// Default kept when the job value is missing or not positive; passed on through
        /// SharedAnalysisSettings before analysis.
        /// </summary>
        int wtm_unknown_proc_hash_requery_interval = 240;
        /// <summary>
        /// Upper bound of event age, in milliseconds, put into each XPath timediff filter. RunAsync
        /// sets it from the cap and the time since last_exec_time.
        /// </summary>
        int break_analyzer_after_so_many_ms;

        /// <summary>
        /// Maps the message codes found in the AccessList and OperationType event fields, kept in
        /// their "%%" form, to readable names. A code missing here makes the lookup throw.
        /// </summary>
        Dictionary<string, string> accessMaskDescriptions = new Dictionary<string, string>()
        {
            { "%%1904", "New registry value created" },
            { "%%1905", "Existing registry value modified" },
            { "%%1906", "Registry value deleted" },
            { "%%4416", "ReadData (or ListDirectory)" },
            { "%%4417", "WriteData (or AddFile)" },
            { "%%4418", "AppendData (or AddSubdirectory or CreatePipeInstance)" },
            { "%%4419", "ReadEA" },
            { "%%4420", "WriteEA" },
            { "%%4421", "Execute/Traverse" },
            { "%%4422", "DeleteChild" },
            { "%%4423", "ReadAttributes" },
            { "%%4424", "WriteAttributes" },
            { "%%1537", "DELETE" },
            { "%%1538", "READ_CONTROL" },
            { "%%1539", "WRITE_DAC" },
            { "%%1540", "WRITE_OWNER" },
            { "%%1541", "SYNCHRONIZE" },
            { "%%1542", "ACCESS_SYS_SEC" },
            { "%%4432", "Query Key Value" },
            { "%%4433", "Set Key Value" },
            { "%%4434", "Create Sub Key" },
            { "%%4435", "Enumerate sub-keys" },
            { "%%4436", "Notify about changes to keys" },
            { "%%4437", "Create Link" }
        };
        /// <summary>
        /// Maps the hex Keywords value of an event to audit success or failure. The key must match
        /// the event text exactly after trimming.
        /// </summary>
        Dictionary<string, string> keywordDescriptions = new Dictionary<string, string>()
        {
            { "0x8010000000000000", "AuditFailure" },
            { "0x8020000000000000", "AuditSuccess" }
        };

        /// <summary>
        /// Per-run cache of analyzed processes keyed by process id, so several events or rules
        /// naming the same process build and score its ProcessData only once.
        /// </summary>
        Dictionary<int, ProcessData> analyzedProcessList = new Dictionary<int, ProcessData>();
        /// <summary>
        /// Collected result entries, starting with those loaded from logs_to_send_path and growing
        /// with each new event in the order found.
        /// </summary>
        JArray entries = new JArray();
        /// <summary>
        /// The entry_guid of each item in entries, used as the duplicate check. It must stay in
        /// step with entries, which is why SendData clears both together.
        /// </summary>
        List<string> entryGuids = new List<string>();

        public ObjectAndHoneypotAccess()
        {
        }

        /// <summary>
        /// Entry override: passes the job and the logger from JobLog to RunAsync. configPath is not
        /// used here.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

        /// <summary>
        /// Returns 0 when results_url is missing and true otherwise. Analysis and sending each run
        /// only when their job flags are set.
        /// </summary>
        public async Task<Object> RunAsync(JObject job, Log logger)
        {
            this.job = job;
            log = logger;

            log.Add("object and honeypot access started");

            // Always true; it gives the method an await and becomes the final return value.
            bool isRunning = await Task.FromResult(true);
            // Static sinks are set first so that log output from these helpers during this run
            // goes to this job's logger.
            EndPointDataCollector.Helpers.ObjectAccessHelper.log = log;
            ForensicsCollector.Helpers.UserInfoHelper.log = log;
            EndPointThreatAnalysis.AVLog.Sink = log;

            results_url = this.job["results_url"]?.ToString();
            // Without results_url nothing is analyzed, saved or sent, even when only analysis is
            // requested.
            if (StringChecks.is_null_or_empty(results_url))
            {
                log.Add("results_url is empty or null. Terminating.");
                return 0;
            }

            sigcheck_exe_path = this.job["sigcheck_exe_path"]?.ToString();
            // A flag is true only for text that reads "true" after lowercasing and trimming, so
            // "True " counts while "1" or a missing key does not.
            is_debug_enabled = this.job["is_debug_enabled"]?.ToString()?.ToLower()?.Trim() == "true";
            used_policy_name = this.job["policy"]?["name"]?.ToString();
            logged_in_user = this.job["logged_in_user"]?.ToString();

            bool analyze_object_access = this.job["analyze_object_access"]?.ToString()?.ToLower()?.Trim() == "true";
            bool send_object_access_data = this.job["send_object_access_data"]?.ToString()?.ToLower()?.Trim() == "true";
            logs_to_send_path = this.job["logs_to_send_path"]?.ToString();

            int temp_wtm_object_access_analysis_interval;
            // A missing or non-numeric value leaves 0 here, which the check below turns into 900.
            int.TryParse(this.job["wtm_object_access_analysis_interval"]?.ToString(), out temp_wtm_object_access_analysis_interval);
            if (temp_wtm_object_access_analysis_interval < 1)
            {
                temp_wtm_object_access_analysis_interval = 900; //default value for 15 mins                    
            }
            // The value kept for the cap is 1800 seconds, which becomes 1800000 ms in
            // break_analyzer_after_so_many_ms.
            temp_wtm_object_access_analysis_interval = 1800; //auto breaking value for 30 mins                    

            // TryParse writes 0 on failure and overwrites the 240 default, so the check below
            // restores it.
            int.TryParse(this.job["wtm_unknown_proc_hash_requery_interval"]?.ToString(), out wtm_unknown_proc_hash_requery_interval);
            if (wtm_unknown_proc_hash_requery_interval < 1)
            {
                wtm_unknown_proc_hash_requery_interval = 240;
            }

            JArray trustedSignerList = new JArray();
            try
            {
                // "as JArray" turns a value of another JSON type into null, and the catch covers
                // indexing into a non-object token. Both cases end with an empty list.
                trustedSignerList = this.job["policy"]?["config"]?["trusted_process_signer_list"] as JArray;
                if (trustedSignerList == null)
                    trustedSignerList = new JArray();
            }
            catch { }
            // Stored statically on ProcessData before any ProcessData is built in
            // AnalysisEventLogsForRuleObject.
            ProcessData.ja_trusted_signer_list = trustedSignerList;

            JArray trustedPathList = new JArray();
            try
            {
                trustedPathList = this.job["policy"]?["config"]?["trusted_process_path_list"] as JArray;
                if (trustedPathList == null)
                    trustedPathList = new JArray();
            }
            catch { }
            ProcessData.ja_trusted_path_list = trustedPathList;

            JArray excludedPathList = new JArray();
            try
            {
                // Unlike the two lists above, this one is read from the top level of the job, not
                // from policy.config.
                excludedPathList = this.job?["wtm_excluded_process_paths"] as JArray;
            }
            catch { }
            if (excludedPathList == null)
                excludedPathList = new JArray();

            // Stored statically on EventLogQuery for its later calls during this run.
            EventLogQuery.ja_all_excluded_paths = excludedPathList;

            if (File.Exists(logs_to_send_path))
            {
                try
                {
                    // Loading saved entries lets unsent results go out again and keeps new events
                    // already among them from being added twice. Every entry must carry
                    // entry_guid; otherwise the loop throws and the guids after it are not
                    // recorded.
                    entries = JArray.Parse(File.ReadAllText(logs_to_send_path));
                    foreach (var entry in entries)
                        entryGuids.Add(entry["entry_guid"].ToString());
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add($"ObjectAndHoneypotAccess: error on parsing and deleting saved entries: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }
            else
                log.Add("No saved entries found!");

            // Analysis runs synchronously inside this async method before any sending starts,
            // including the 30 second pause per object path.
            if (analyze_object_access)
            {
                break_analyzer_after_so_many_ms = temp_wtm_object_access_analysis_interval * 1000;
                // When last_exec_time is missing or cannot be parsed the 1800000 ms cap holds.
                bool has_last_exec_time = DateTime.TryParse(this.job["last_exec_time"]?.ToString(), out DateTime last_exec_time);
                // The last run time is moved back two minutes, so the windows of two runs overlap.
                // Example: a run 10 minutes ago gives 12 minutes, or 720000 ms, which is below
                // 1800000, so the window shrinks to 720000 ms. TimeSpan.MaxValue never passes the
                // check.
                var time_diff = has_last_exec_time ? DateTime.Now.ToUniversalTime() - last_exec_time.AddMinutes(-2) : TimeSpan.MaxValue;
                if (time_diff.TotalMilliseconds < break_analyzer_after_so_many_ms)
                    break_analyzer_after_so_many_ms = (int)(DateTime.Now.ToUniversalTime() - last_exec_time.AddMinutes(-2)).TotalMilliseconds;

                // Shared static settings are set just before the analysis that reads them.
                SharedAnalysisSettings.results_url = results_url;
                SharedAnalysisSettings.wtm_unknown_proc_hash_requery_interval = wtm_unknown_proc_hash_requery_interval;

                AnalyzeObjectAccess();
            }

            // Sending happens even when analysis is off, so entries loaded from the saved file can
            // be sent on their own.
            if (send_object_access_data)
                await SendData();

            log.Add("ObjectAndHoneypotAccess finished");
            return isRunning;
        }

        /// <summary>
        /// Logs only when is_debug is true. Every call in this class passes true, so
        /// is_debug_enabled is not consulted here.
        /// </summary>
        private void DebugLog(string message, bool is_debug = false)
        {
            if (is_debug)
            {
                log.Add(message);
            }
        }
        /// <summary>
        /// Returns 0 when logs_to_send_path or the rule list is missing, and 1 otherwise, even
        /// after caught errors.
        /// </summary>
        private int AnalyzeObjectAccess()
        {
            try
            {
                if (StringChecks.is_null_or_empty(logs_to_send_path))
                {
                    log.Add($"logs_to_send_path is empty or null. Terminating...");
                    return 0;
                }                       

                JArray ruleList = new JArray();
                try
                {
                    // A missing key and a non-array value both give null here, which ends the
                    // analysis with no rules applied.
                    ruleList = this.job["policy"]?["config"]?["windows_object_access_rules"] as JArray;
                }
                catch { }

                if (ruleList == null)
                {
                    log.Add($"object and honeypot access rule lis is empty. Terminating...");
                    return 0;
                }

                // The system audit policy is checked before any per-object rule, because an
                // object's audit list only yields Security log events while the matching
                // object-access subcategories audit success and failure.
                CheckAndEnableAuditingPolicy();
                foreach (var rule in ruleList)
                {
                    try
                    {
                        // The rule name is logged before validation, so a rule that fails can be
                        // identified.
                        DebugLog($"\t\"{rule["name"]}\" rule will be applied.", true);
                        JObject r = (JObject)rule;

                        // break leaves the whole rule loop, so later rules are skipped too and
                        // LogRAMUsage is not called for this rule. Collected entries are still
                        // saved below.
                        if (StringChecks.is_null_or_empty(r["object_type"]?.ToString()))
                        {
                            log.Add($"object_type is empty or null. Terminating rule analysis.");
                            break;
                        }
                        if (StringChecks.is_null_or_empty(r["object_property"]?.ToString()))
                        {
                            log.Add($"object_property is empty or null. Terminating rule analysis.");
                            break;
                        }

                        // A missing or non-boolean value parses as false.
                        bool.TryParse(r["audit_subitems"]?.ToString(), out bool auditSubitems);
                        bool.TryParse(r["is_honeypot"]?.ToString(), out bool isHoneypot);

                        string objectType = r["object_type"]?.ToString();
                        string objectProperty = r["object_property"]?.ToString();
                        List<string> objectProperties = new List<string>();

                        // A path with %userprofile% is expanded once for every profile folder
                        // listed in the registry, replacing only the first %...% token. When it
                        // also contains \Desktop or \Documents, the logged-in user's real shell
                        // folder is added with the rest of the path.
                        if (objectProperty.ToLower().Contains("%userprofile%"))
                        {
                            foreach (var user in GetUserDirectories())
                            {
                                objectProperties.Add(objectProperty.Replace(Regex.Match(objectProperty, @"%([^%]+)%").Value, user));
                            }
                            // For that same path the key is "\Desktop", so the logged-in user's
                            // Desktop folder joined with "a.txt" is added as well.
                            string key = GetSpecialFolder(objectProperty);
                            if (!StringChecks.is_null_or_empty(key))
                            {
                                int index_of_key = objectProperty.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                                // The tail keeps its subfolders: "\Desktop\a\b.txt" gives "a\b.txt".
                                string cropped = objectProperty.Substring(index_of_key + key.Length).TrimStart('\\');
                                if (key.Equals("\\Desktop"))
                                    objectProperties.Add(Path.Combine(ForensicsCollector.Helpers.UserInfoHelper.GetSpecificFolderForUsername(logged_in_user, "Desktop"), cropped));
                                else if (key.Equals("\\Documents"))
                                    objectProperties.Add(Path.Combine(ForensicsCollector.Helpers.UserInfoHelper.GetSpecificFolderForUsername(logged_in_user, "Personal"), cropped));

                            }
                        }
                        else
                        {
                            string key = GetSpecialFolder(objectProperty);
                            if (!StringChecks.is_null_or_empty(key))
                            {
                                int index_of_key = objectProperty.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                                string cropped = objectProperty.Substring(index_of_key + key.Length).TrimStart('\\');
                                // Without %userprofile%, a Desktop or Documents path is taken
                                // under the logged-in user's shell folder.
                                if (key.Equals("\\Desktop"))
                                    objectProperties.Add(Path.Combine(ForensicsCollector.Helpers.UserInfoHelper.GetSpecificFolderForUsername(logged_in_user, "Desktop"), cropped));
                                else if (key.Equals("\\Documents"))
                                    objectProperties.Add(Path.Combine(ForensicsCollector.Helpers.UserInfoHelper.GetSpecificFolderForUsername(logged_in_user, "Personal"), cropped));
                            }
                            else
                            {
                                // Any other path has its environment variables expanded. Names
                                // that are not defined stay in the text unchanged.
                                objectProperties.Add(Environment.ExpandEnvironmentVariables(objectProperty));
                            }
                        }


                        // Each expanded path gets its own honeypot, audit rule and event query.
                        foreach (var prop in objectProperties)
                        {
                            if (isHoneypot)
                            {
                                // If the honeypot cannot be created, this path is neither audited
                                // nor queried.
                                if (!CreateHoneypot(objectType, prop, rule["name"]?.ToString()))
                                    continue;
                            }

                            // The audit rule is set before querying; the query then looks back
                            // over the whole time window, not only at events after this call.
                            EnableAuditingForObject(r["object_type"]?.ToString(), prop, auditSubitems);
                            AnalysisEventLogsForRuleObject(r, prop, break_analyzer_after_so_many_ms);
                            // Each path costs 30 seconds of blocking wait, so a rule expanded over
                            // several profile folders adds that much per folder.
                            Thread.Sleep(30000);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"ObjectAndHoneypotAccess: error on analyzing process for rule: \"{rule["name"]}\": {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                    // Memory use is logged after every rule, including rules that failed with an
                    // exception.
                    LogRAMUsage();
                }

                // The file is rewritten only when there are entries; otherwise an existing file is
                // left as it is.
                if (entries.Count > 0)
                {
                    try
                    {
                        // The loaded and new entries together replace the earlier content of the
                        // file.
                        if (File.Exists(logs_to_send_path))
                            File.Delete(logs_to_send_path);
                        File.WriteAllText(logs_to_send_path, entries.ToString());
                        log.Add($"\"{entries.Count}\" entries are saved to send.");
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"ObjectAndHoneypotAccess: error on writing analysis results to file: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                    log.Add("ObjectAndHoneypotAccess: No entries found to save.");
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"AnalyzeObjectAccess: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return 1;
        }

        /// <summary>
        /// Makes sure the object named by a honeypot rule exists. Returns true when it exists, was
        /// created, or the type is unknown and nothing is done, and false only when an exception
        /// was logged.
        /// </summary>
        private bool CreateHoneypot(string objectType, string objectProperty, string name)
        {
            bool result = false;
            try
            {
                switch (objectType)
                {
                    case "file":
                        // Parent folders are created first because File.Create does not create
                        // them.
                        if (!Directory.Exists(Path.GetDirectoryName(objectProperty)))
                            Directory.CreateDirectory(Path.GetDirectoryName(objectProperty));
                        if (!File.Exists(objectProperty))
                            File.Create(objectProperty).Dispose();
                        break;
                    case "folder":
                        if (!Directory.Exists(objectProperty))
                            Directory.CreateDirectory(objectProperty);
                        break;
                    case "registry":
                        // Only the "HKLM:\" prefix is stripped. CreateSubKey also opens a key that
                        // already exists, and the returned key is closed immediately.
                        Microsoft.Win32.Registry.LocalMachine.CreateSubKey(objectProperty.Replace("HKLM:\\", "")).Close();
                        break;
                }
                result = true;
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"CreateHoneypot: error on creating honeypot: \"{name}\": {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Builds a Security-log XPath filter for one rule and path, then reads up to 1000 matching
        /// events. For each event it scores the process behind it and may kill it. It adds one
        /// entry per event that the audit level selects and that is not a duplicate.
        /// </summary>
        private void AnalysisEventLogsForRuleObject(JObject ruleObject, string objectProperty, int analysisInterval)
        {
            try
            {
                string filter = null;

                string computerName = job["hostname"]?.ToString();
                string userName = job["username"]?.ToString();


                // enable_tracking_for chooses one of the built-in filters below when the rule has
                // no xpath_query of its own.
                string enableTrackingFor = ruleObject["enable_tracking_for"]?.ToString();
                bool.TryParse(ruleObject["is_honeypot"]?.ToString(), out bool isHoneypot);

                bool.TryParse(ruleObject["terminate_if_malicious"]?.ToString(), out bool terminateIfMalicious);
                bool.TryParse(ruleObject["terminate_if_unknown"]?.ToString(), out bool terminateIfUnknown);
                bool.TryParse(ruleObject["terminate_if_accessed"]?.ToString(), out bool terminateIfAccessed);
                bool.TryParse(ruleObject["terminate_if_malicious_traffic"]?.ToString(), out bool terminateIfMaliciousTraffic);
                bool.TryParse(ruleObject["add_trusted_process_list_to_xpath"]?.ToString(), out bool add_trusted_process_list_to_xpath);
                int.TryParse(ruleObject["audit_level"]?.ToString(), out int auditLevel);


                if (!StringChecks.is_null_or_empty(ruleObject["xpath_query"]?.ToString()))
                {
                    // Placeholders are filled by plain text replacement, and a null username or
                    // hostname removes its placeholder. The object path is inserted as given, not
                    // converted to the registry form used by the default filter.
                    filter = ruleObject["xpath_query"].ToString()
                        .Replace("#{analysis_interval}", analysisInterval.ToString())
                        .Replace("#{logged_in_user_name}", userName)
                        .Replace("#{machine_name}", computerName)
                        .Replace("#{object_property}", objectProperty);

                    // A custom query gets the process path clause only on request, while the file
                    // and registry built-in filters always get it and the two share filters never
                    // do.
                    if (add_trusted_process_list_to_xpath)
                    {
                        filter += EventLogQuery.get_event_filter_process_paths();
                    }
                }
                else
                {
                    switch (enableTrackingFor)
                    {
                        case "admin_share_access":
                            // In XPath "and" binds tighter than "or". An event passes when its
                            // account is none of this user, the machine account (hostname plus $)
                            // and SYSTEM, or when its share name is not \\*\IPC$.
                            filter = string.Format("*[System[TimeCreated[timediff(@SystemTime) <= {0}] and (EventID=5140 or EventID=5145)]] and " +
                                "*[EventData[(Data[@Name=\"SubjectUserName\"]!=\"{1}\" and Data[@Name=\"SubjectUserName\"]!=\"{2}$\" and Data[@Name=\"SubjectUserName\"]!=\"SYSTEM\" or Data[@Name=\"ShareName\"]!=\"\\\\*\\IPC$\")]]",
                                analysisInterval, userName, computerName);
                            break;
                        case "external_share_access":
                            // Same as admin_share_access except that the hostname is compared
                            // without the trailing $, so the machine account itself is not
                            // excluded.
                            filter = string.Format("*[System[TimeCreated[timediff(@SystemTime) <= {0}] and (EventID=5140 or EventID=5145)]] and " +
                                "*[EventData[(Data[@Name=\"SubjectUserName\"]!=\"{1}\" and Data[@Name=\"SubjectUserName\"]!=\"{2}\" and Data[@Name=\"SubjectUserName\"]!=\"SYSTEM\" or Data[@Name=\"ShareName\"]!=\"\\\\*\\IPC$\")]]",
                                analysisInterval, userName, computerName);
                            break;
                        case "user_file_access":
                            // Handle, registry value and object access events for exactly this
                            // path, leaving out those by this user, the machine account and
                            // SYSTEM.
                            filter = string.Format("*[System[TimeCreated[timediff(@SystemTime) <= {0}] and (EventID=4656 or EventID=4657 or EventID=4663)]] and " +
                                "*[EventData[(Data[@Name=\"SubjectUserName\"]!=\"{1}\" and Data[@Name=\"SubjectUserName\"]!=\"{2}$\" and Data[@Name=\"SubjectUserName\"]!=\"SYSTEM\" and Data[@Name=\"ObjectName\"]=\"{3}\")]]",
                                analysisInterval, userName, computerName, objectProperty);
                            filter += EventLogQuery.get_event_filter_process_paths();
                            break;
                        case "risky_process_document_access":
                            // Same events for this path with no account exclusion, limited only by
                            // the process path clause.
                            filter = string.Format("*[System[TimeCreated[timediff(@SystemTime) <= {0}] and (EventID=4656 or EventID=4657 or EventID=4663)]] and " +
                                 "*[EventData[Data[@Name=\"ObjectName\"]=\"{1}\"]]", analysisInterval, objectProperty);
                            filter += EventLogQuery.get_event_filter_process_paths();
                            break;

                        default:
                            // For registry rules the "HKLM:\" prefix becomes "\REGISTRY\MACHINE\",
                            // the form these events record in ObjectName. File paths pass through
                            // unchanged.
                            filter = string.Format("*[System[TimeCreated[timediff(@SystemTime) <= {0}] and (EventID=4656 or EventID=4663 or EventID=4657)]] and " +
                                "*[EventData[Data[@Name=\"ObjectName\"]=\"{1}\"]]", analysisInterval, objectProperty.Replace("HKLM:\\", "\\REGISTRY\\MACHINE\\"));
                            filter += EventLogQuery.get_event_filter_process_paths();
                            break;
                    }
                }

                DebugLog($"\t\tfilter for event analysis: \"{filter}\".", true);
                if (!StringChecks.is_null_or_empty(filter))
                {
                    // At most 1000 events are read from the Security log for one path.
                    JArray eventLogs = EventLogQuery.GetLogEntriesXml("Security", filter, 1000);
                    DebugLog($"\t\t\"{eventLogs.Count}\" event_logs found.", true);
                    if (eventLogs != null && eventLogs.Count > 0)
                    {
                        for (int i = 0; i < eventLogs.Count; i++)
                        {
                            bool actionFlag = false;
                            bool actionSuccessFlag = false;
                            string action_exception = null;
                            // Pulls the fields used below from the event. process_id is -1 when
                            // the event has no ProcessId.
                            JObject logProperties = GetLogProperties(eventLogs[i]);

                            int.TryParse(logProperties["process_id"].ToString(), out int process_id);
                            ProcessData processData = null;
                            // Events without a process id get no ProcessData and no termination,
                            // but audit levels 1 and 2 can still record them.
                            if (process_id != -1)
                            {
                                if (analyzedProcessList.ContainsKey(process_id))
                                {
                                    processData = analyzedProcessList[process_id];
                                }
                                else
                                {
                                    // A ProcessData without a MainProcess is not cached, so a
                                    // later event with the same id builds it again.
                                    processData = new ProcessData(logProperties, sigcheck_exe_path, log);
                                    if (processData.MainProcess == null)
                                        processData = null;
                                    else
                                    {
                                        // Verdicts for the process and its parent are computed
                                        // once and stored on the cached objects for later events.
                                        processData.MainProcess.UnknownAnalysis = processData.CheckProcessForUnknownAnalysis(processData.MainProcess);
                                        if (processData.ParentProcess != null)
                                            processData.ParentProcess.UnknownAnalysis = processData.CheckProcessForUnknownAnalysis(processData.ParentProcess);

                                        analyzedProcessList.Add(process_id, processData);
                                    }
                                }

                                // A whitelisted process is never terminated. Otherwise
                                // terminate_if_accessed kills it on any matching event, and the
                                // other two flags kill it only on the matching verdict.
                                if (processData != null && !processData.MainProcess.UnknownAnalysis.IsWhiteListed)
                                {
                                    if ((terminateIfMalicious && processData.MainProcess.UnknownAnalysis.IsMalicious) ||
                                        (terminateIfUnknown && processData.MainProcess.UnknownAnalysis.IsUnknown) ||
                                        terminateIfAccessed)
                                    {
                                        // A kill attempt marks the event for recording even when
                                        // the kill fails or is refused; the reason goes into
                                        // action_exception.
                                        actionSuccessFlag = KillProcessById(processData.MainProcess, out string err);
                                        action_exception = err;
                                        actionFlag = true;
                                    }
                                }
                            }

                            // audit_level picks which events are recorded in addition to those
                            // where a kill was tried. Example: a missing value parses as 0, so an
                            // event with RiskScore 65 and no kill records nothing. Values other
                            // than 0, 1 and 2 record only kill attempts.
                            switch (auditLevel)
                            {
                                case 0:
                                    if (processData != null && processData.MainProcess?.UnknownAnalysis?.RiskScore >= 70)
                                        actionFlag = true;
                                    break;
                                case 1:
                                    // Level 1 records every event unless the process is known to
                                    // be whitelisted, trusted by path or trusted by signer. An
                                    // event with no ProcessData is always recorded.
                                    if ((processData == null || !(processData.MainProcess?.UnknownAnalysis?.IsWhiteListed ?? false)) &&
                                        (processData == null || !(processData.MainProcess?.UnknownAnalysis?.IsTrustedByPath ?? false)) &&
                                        (processData == null || !(processData.MainProcess?.UnknownAnalysis?.IsTrustedBySigner ?? false)))
                                        actionFlag = true;
                                    break;
                                case 2:
                                    actionFlag = true;
                                    break;
                            }

                            if (actionFlag)
                            {
                                JObject entryJson = new JObject();
                                entryJson.Add("asset_guid", job["asset_guid"]?.ToString());
                                entryJson.Add("hostname", job["hostname"]?.ToString());
                                entryJson.Add("ip_address", job["ip_address"]?.ToString());
                                // "Terminated" appears only when the kill succeeded; a refused or
                                // failed attempt shows "Logged" with its message.
                                entryJson.Add("action", actionSuccessFlag ? "Terminated" : "Logged");
                                entryJson.Add("action_exception", action_exception);

                                // policy_name and matched_rule both hold the rule name.
                                entryJson.Add("policy_name", ruleObject["name"]?.ToString());
                                entryJson.Add("matched_rule", ruleObject["name"]?.ToString());
                                entryJson.Add("risk_score", ruleObject["risk_score"]?.ToString());
                                entryJson.Add("object_type", ruleObject["object_type"]?.ToString());
                                // With a RelativeTargetName, the name is its last path segment, so
                                // "dir\sub\a.docx" gives "a.docx". Otherwise it is the file name
                                // of the rule's unexpanded object_property.
                                entryJson.Add("object_name", StringChecks.is_null_or_empty(logProperties["relative_target_name"]?.ToString())
                                    ? System.IO.Path.GetFileName(ruleObject["object_property"]?.ToString())
                                    : logProperties["relative_target_name"]?.ToString().Split('\\').LastOrDefault());
                                entryJson.Add("object_full_path", StringChecks.is_null_or_empty(logProperties["relative_target_name"]?.ToString()) ? objectProperty : logProperties["relative_target_name"]?.ToString());
                                entryJson.Add("is_honeypot", isHoneypot);
                                // source_ip is null for an empty address, while source_address
                                // keeps the raw value.
                                entryJson.Add("source_ip", StringChecks.is_null_or_empty(logProperties["ip_address"]?.ToString()) ? null : logProperties["ip_address"]?.ToString());
                                entryJson.Add("source_address", logProperties["ip_address"]?.ToString());
                                entryJson.Add("share_name", logProperties["share_name"]?.ToString());

                                // The extension comes from the target name when there is one, else
                                // from the expanded path. A path without an extension gives an
                                // empty string.
                                entryJson.Add("file_type", StringChecks.is_null_or_empty(logProperties["relative_target_name"]?.ToString()) ? Path.GetExtension(objectProperty) : Path.GetExtension(logProperties["relative_target_name"]?.ToString()));

                                // The whole event, as text, is kept as the message.
                                entryJson.Add("message", eventLogs[i]?.ToString());

                                entryJson.Add("username", logProperties["subject_user_name"]?.ToString());
                                entryJson.Add("event_id", logProperties["event_id"]?.ToString());

                                entryJson.Add("access_type", logProperties["access_list"]?.ToString());
                                entryJson.Add("keywords", logProperties["keywords"]?.ToString());

                                entryJson.Add("process_name", processData?.MainProcess?.Name);
                                entryJson.Add("command_line", processData?.MainProcess?.CommandLine);
                                entryJson.Add("Image", processData?.MainProcess?.Path);
                                entryJson.Add("file_path", processData?.MainProcess?.Path);
                                entryJson.Add("hash_md5", processData?.MainProcess?.SigCheckProps?["MD5"]?.ToString());
                                entryJson.Add("hash_sha1", processData?.MainProcess?.SigCheckProps?["SHA1"]?.ToString());
                                entryJson.Add("hash_sha256", processData?.MainProcess?.Hash);
                                // These flags become 1 only for the exact text "Signed" or
                                // "Valid". A missing process or missing sigcheck data gives 0.
                                entryJson.Add("is_signed", (processData?.MainProcess.SigCheckProps?["Verified"]?.ToString()) == "Signed" ? 1 : 0);
                                entryJson.Add("signed_date", EndPointDataCollector.Helpers.DateTimeExt.ToJSONTime(EndPointDataCollector.Helpers.DateTimeHelper.ParseDateString(processData?.MainProcess.SigCheckProps?["Signing date"]?.ToString(), null)));
                                entryJson.Add("signature", processData?.MainProcess.SigCheckProps?["Signature"]?.ToString());
                                entryJson.Add("signature_status", (processData?.MainProcess.SigCheckProps?["Signature Status"]?.ToString()) == "Valid" ? 1 : 0);

                                entryJson.Add("parent_process_name", processData?.ParentProcess?.Name);
                                entryJson.Add("parent_command_line", processData?.ParentProcess?.CommandLine);
                                entryJson.Add("parent_file_path", processData?.ParentProcess?.Path);
                                entryJson.Add("hash_parent_md5", processData?.ParentProcess?.SigCheckProps?["MD5"]?.ToString());
                                entryJson.Add("hash_parent_sha1", processData?.ParentProcess?.SigCheckProps?["SHA1"]?.ToString());
                                entryJson.Add("hash_parent_sha256", processData?.ParentProcess?.Hash);
                                entryJson.Add("parent_is_signed", (processData?.ParentProcess?.SigCheckProps?["Verified"]?.ToString()) == "Signed" ? 1 : 0);
                                entryJson.Add("parent_signed_date", EndPointDataCollector.Helpers.DateTimeExt.ToJSONTime(EndPointDataCollector.Helpers.DateTimeHelper.ParseDateString(processData?.ParentProcess?.SigCheckProps?["Signing date"]?.ToString(), null)));
                                entryJson.Add("parent_signature", processData?.ParentProcess?.SigCheckProps?["Signature"]?.ToString());
                                entryJson.Add("parent_signature_status", (processData?.ParentProcess?.SigCheckProps?["Signature Status"]?.ToString()) == "Valid" ? 1 : 0);

                                // The dedupe key joins hostname (or the machine name), rule,
                                // object type, path, event id, access_reason and both SHA-256
                                // hashes. access_reason is not among the fields added above, so
                                // its slot is empty. Events that differ only in time or user give
                                // the same key, and only the first is kept.
                                string entry_guid = (entryJson["hostname"]?.ToString() ?? Environment.MachineName) +
                                    "_" + entryJson["matched_rule"]?.ToString() + "_" + entryJson["object_type"]?.ToString() + "_" +
                                    entryJson["object_full_path"]?.ToString() + "_" + entryJson["event_id"]?.ToString() + "_" + entryJson["access_reason"]?.ToString() + "_" +
                                    entryJson["hash_sha256"]?.ToString() + "_" + entryJson["hash_parent_sha256"]?.ToString();

                                // The comparison against entryGuids also covers entries loaded
                                // from the saved file at start.
                                entryJson.Add("entry_guid", EntryHashing.encrypt_string(entry_guid));                                
                                if (!entryGuids.Contains(entryJson["entry_guid"]?.ToString()))
                                {
                                    entryGuids.Add(entryJson["entry_guid"]?.ToString());
                                    entries.Add(entryJson);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"AnalysisEventLogsForRuleObject: error on writing analysis results to file: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a code not in keywordDescriptions; in GetLogProperties
        /// that ends the property extraction early.
        /// </summary>
        private string MapKeyWord(string code)
        {
            return keywordDescriptions[code.Trim()];
        }

        /// <summary>
        /// Looks up one AccessList code. An unknown code throws, and GetLogProperties catches that
        /// by leaving access_list null.
        /// </summary>
        private string MapAccessMask(string code)
        {
            return accessMaskDescriptions[code.Trim()];
        }

        /// <summary>
        /// The OperationType codes of event 4657 share accessMaskDescriptions, where %%1904 to
        /// %%1906 are listed.
        /// </summary>
        private string MapOperationType(string code)
        {
            return accessMaskDescriptions[code.Trim()];
        }

        /// <summary>
        /// Runs a script in a new runspace and returns a JObject with either "error" or "result".
        /// On errors, "error" holds the messages, each followed by a newline. With no propertyName,
        /// "result" is all output objects concatenated; otherwise it is the first non-empty value
        /// of that property. No output and no errors gives an empty object.
        /// </summary>
        private JObject RunPowershellCommand(string script, string propertyName = null)
        {
            JObject result = new JObject();
            try
            {
                if (StringChecks.is_null_or_empty(script))
                {
                    log.Add("script is null or empty!");
                    result.Add("error", "script is null or empty!");
                    return result;
                }
                else
                {
                    log.Add("script to run: \"" + script + "\"");
                    PowerShell powerShell = PowerShell.Create(RunspaceMode.NewRunspace);
                    powerShell.AddScript(script);
                    List<PSObject> results = powerShell.Invoke().ToList();
                    string error = null;
                    if (powerShell.HadErrors)
                    {
                        log.Add("script executed with errors.");
                        foreach (var err in powerShell.Streams.Error.ToList())
                        {
                            log.AddException(err.Exception);
                            log.Add($"RunPowershellCommand: error: {err.Exception.Message}" + (err.Exception.InnerException != null ? "\n\tinner message: " + err.Exception.InnerException.Message : "") + "\n\tstack trace: " + err.Exception.StackTrace);
                            // error starts as null, and concatenation treats null as empty, so the
                            // first message has no prefix.
                            error += err.Exception.Message + "\n";
                        }
                        result.Add("error", error);
                    }
                    else if (results.Count > 0)
                    {
                        log.Add("script executed successfuly.");
                        if (StringChecks.is_null_or_empty(propertyName))
                        {
                            StringBuilder sbOut = new StringBuilder();
                            foreach (var p in results)
                            {
                                sbOut.Append(p.ToString());
                            }
                            result.Add("result", sbOut.ToString().Trim());
                        }
                        else
                        {
                            foreach (var p in results)
                            {
                                string res_val = PowerShellResultConverter.get_value_from_psobject(p, propertyName);
                                if (!StringChecks.is_null_or_empty(res_val))
                                {
                                    result.Add("result", res_val);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Add("error", ex.Message);
                log.AddException(ex);
                log.Add($"RunPowershellCommand: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }
        /// <summary>
        /// Runs auditpol with the given arguments and returns its trimmed standard output as
        /// "result". "error" appears only when starting or reading fails, since the exit code is
        /// not checked.
        /// </summary>
        private JObject RunAuditCommand(string command)
        {
            JObject result = new JObject();
            try
            {
                if (StringChecks.is_null_or_empty(command))
                {
                    log.Add("RunAuditCommand: command is null or empty!");
                    result.Add("error", "command is null or empty!");
                    return result;
                }
                else
                {
                    log.Add("RunAuditCommand: command to run: \"" + command + "\"");
                    System.Diagnostics.Process FwProcess = new System.Diagnostics.Process();
                    System.Diagnostics.ProcessStartInfo procStartInfo =
                        new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = "Auditpol",
                            Arguments = command,
                            Verb = "runas",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                        };
                    FwProcess.StartInfo = procStartInfo;
                    FwProcess.Start();
                    // Output is read to the end before WaitForExit, so the child process cannot
                    // stall on a full output pipe.
                    var output = FwProcess.StandardOutput.ReadToEnd();
                    FwProcess.WaitForExit();
                    result.Add("result", output.Trim());
                    log.Add("RunAuditCommand: command ran successfully. Result: \"" + output + "\"");
                }
            }
            catch (Exception ex)
            {
                result.Add("error", ex.Message);
                log.AddException(ex);
                log.Add($"RunAuditCommand: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }
        /// <summary>
        /// At most once a day, based on the cached date under "Object_Access_Policy", makes sure
        /// two audit subcategories log both success and failure, and enables them through auditpol
        /// when they do not.
        /// </summary>
        private void CheckAndEnableAuditingPolicy()
        {
            try
            {
                DateTime lastCheckDate = EndPointDataCollector.Helpers.ObjectAccessHelper.GetObjectAccessLastUpdateDate("Object_Access_Policy");
                if ((DateTime.Now - lastCheckDate).TotalDays > 1)
                {
                    JObject psOut = new JObject();
                    string SubCategoryGuid = "0cce921d-69ae-11d9-bed3-505054503030";
                    var subcategory = EndPointDataCollector.Helpers.AuditPolicy.GetSystemPolicy(SubCategoryGuid);
                    // The test is exact equality, so a subcategory with only success, only failure
                    // or neither is set to both.
                    if (subcategory.AuditingInformation != (EndPointDataCollector.Helpers.AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Success | EndPointDataCollector.Helpers.AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Failure))
                    {

                        // auditpol's /subcategory takes the display name, which is looked up here
                        // from the GUID.
                        var subcategoryName = EndPointDataCollector.Helpers.AuditPolicy.GetSubCategoryDisplayName(SubCategoryGuid);
                        psOut = RunAuditCommand("/set /subcategory:\"" + subcategoryName + "\" /failure:enable /success:enable");

                        if (psOut.ContainsKey("error"))
                        {
                            log.Add($"CheckAndEnableAuditingPolicy: file system auditing script executed with error: {psOut["error"]}.");
                        }
                    }

                    SubCategoryGuid = "0cce921e-69ae-11d9-bed3-505054503030";
                    subcategory = EndPointDataCollector.Helpers.AuditPolicy.GetSystemPolicy(SubCategoryGuid);
                    if (subcategory.AuditingInformation != (EndPointDataCollector.Helpers.AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Success | EndPointDataCollector.Helpers.AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Failure))
                    {
                        var subcategoryName = EndPointDataCollector.Helpers.AuditPolicy.GetSubCategoryDisplayName(SubCategoryGuid);
                        psOut = RunAuditCommand("/set /subcategory:\"" + subcategoryName + "\" /failure:enable /success:enable");

                        if (psOut.ContainsKey("error"))
                        {
                            log.Add($"CheckAndEnableAuditingPolicy: registry auditing script executed with error: {psOut["error"]}.");
                        }
                    }
                    // The cache date is updated even when auditpol reported an error, so a failed
                    // change waits a day before the next attempt.
                    EndPointDataCollector.Helpers.ObjectAccessHelper.UpdateLocalObjectAccessAuditCache("Object_Access_Policy");
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"CheckAndEnableAuditingPolicy: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        public string GetSpecialFolder(string file_path)
        {
            string specialFolder = String.Empty;
            try
            {
                if (file_path.ToLower().Contains("\\desktop\\") || file_path.EndsWith("\\desktop", StringComparison.OrdinalIgnoreCase))
                {
                    specialFolder = "\\Desktop";
                }
                else if (file_path.ToLower().Contains("\\documents\\") || file_path.EndsWith("\\documents", StringComparison.OrdinalIgnoreCase))
                {
                    specialFolder = "\\Documents";
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"GetSpecialFolder: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return specialFolder;
        }

        /// <summary>
        /// Adds an audit rule for one object according to its type, at most once every seven days
        /// per path as recorded by ObjectAccessHelper.
        /// </summary>
        private void EnableAuditingForObject(string objectType, string objectProperty, bool auditSubItems)
        {
            try
            {
                if (StringChecks.is_null_or_empty(objectType) || StringChecks.is_null_or_empty(objectProperty))
                {
                    log.Add($"EnableAuditingForObject: object_type or object_property is null or empty. Terminating...");
                    return;
                }

                DateTime lastCheckDate = EndPointDataCollector.Helpers.ObjectAccessHelper.GetObjectAccessLastUpdateDate(objectProperty);
                // Audit rules per object are reapplied only when the cached date is older than
                // seven days. The date is updated only when the rule was added, so a failed
                // attempt is retried on the next run.
                if ((DateTime.Now - lastCheckDate).TotalDays > 7)
                {
                    log.Add($"EnableAuditingForObject: auditing is enabling for item: {objectProperty}.");

                    bool added = false;
                    // An unknown object type adds nothing and leaves added false, so the cache
                    // stays unchanged.
                    switch (objectType)
                    {
                        case "file":
                            added = AddFileAuditRule(objectProperty);
                            break;
                        case "folder":
                            added = AddFolderAuditRule(objectProperty, auditSubItems);
                            break;
                        case "registry":
                            added = AddRegistryAuditRule(objectProperty, auditSubItems);
                            break;
                    }

                    if (added)
                        EndPointDataCollector.Helpers.ObjectAccessHelper.UpdateLocalObjectAccessAuditCache(objectProperty);
                }
                else
                {
                    log.Add($"EnableAuditingForObject: auditing is already enabled for item: {objectProperty}.");
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"EnableAuditingForObject: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds an Everyone audit rule covering all access, successful or failed, to one file.
        /// Returns false and logs the error when reading or writing the file's security fails, for
        /// example when the file does not exist.
        /// </summary>
        private bool AddFileAuditRule(string filePath)
        {
            bool result = false;
            try
            {
                FileSecurity fSecurity = new FileInfo(filePath).GetAccessControl();
                // Set the list of events we want to audit.
                fSecurity.AddAuditRule(
                    new FileSystemAuditRule(
                        sid,
                        FileSystemRights.FullControl,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AuditFlags.Success | AuditFlags.Failure));
                // The change to the audit list takes effect only once it is written back with
                // SetAccessControl.
                new FileInfo(filePath).SetAccessControl(fSecurity);
                result = true;
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"AddFileAuditRule: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Same as for a file, but for a folder. With auditSubItems the rule is inherited by
        /// contained files and subfolders; otherwise it covers only the folder itself.
        /// </summary>
        private bool AddFolderAuditRule(string folderPath, bool auditSubItems)
        {
            bool result = false;
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(folderPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                FileSystemAuditRule fsAddRule = new FileSystemAuditRule(
                    sid,
                    FileSystemRights.FullControl,
                    auditSubItems ? InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit : InheritanceFlags.None,
                    PropagationFlags.None,
                    AuditFlags.Success | AuditFlags.Failure);

                dSecurity.AddAuditRule(fsAddRule);
                dInfo.SetAccessControl(dSecurity);
                result = true;
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"AddFolderAuditRule: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Opens the key under the hive named in the path with rights to change its audit list,
        /// then adds an Everyone audit rule. Returns false for a missing key, an unrecognized hive
        /// or a caught error.
        /// </summary>
        private bool AddRegistryAuditRule(string keypath, bool auditSubItems)
        {
            bool result = false;
            try
            {
                // Hive tests are case-sensitive Contains checks made in this order, so a path goes
                // to the first hive whose name appears anywhere in it.
                if (keypath.Contains("HKLM") || keypath.Contains("HKEY_LOCAL_MACHINE"))
                {
                    // Example: "HKLM:\SOFTWARE\App" becomes "HKEY_LOCAL_MACHINE\SOFTWARE\App" and
                    // then "SOFTWARE\App", relative to HKLM.
                    using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey(keypath.Replace("HKLM:", "HKEY_LOCAL_MACHINE").Replace("HKEY_LOCAL_MACHINE\\", ""),
                    RegistryKeyPermissionCheck.ReadWriteSubTree, auditKeyRights))
                    {
                        if (rKey != null)
                        {
                            RegistrySecurity rSecurity = rKey.GetAccessControl();

                            rSecurity.AddAuditRule(new RegistryAuditRule(
                                sid,
                                 RegistryRights.FullControl,
                                 auditSubItems ? InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit : InheritanceFlags.None,
                                 PropagationFlags.None,
                                 AuditFlags.Success | AuditFlags.Failure));
                            rKey.SetAccessControl(rSecurity);
                            result = true;
                        }
                        else
                        {
                            log.Add($"AddRegistryAuditRule: could not found registry key: \"{keypath}\".");
                        }
                    }
                }
                else if (keypath.Contains("HKCU") || keypath.Contains("HKEY_CURRENT_USER"))
                {
                    // Only the HKLM branch uses auditSubItems; here and under HKU the rule covers
                    // just the key. Only the "HKCU:\" and "HKEY_CURRENT_USER\" prefixes are
                    // removed, and the hive is that of the account running this code.
                    using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(keypath.Replace("HKCU:\\", "").Replace("HKEY_CURRENT_USER\\", ""),
                    RegistryKeyPermissionCheck.ReadWriteSubTree, auditKeyRights))
                    {
                        if (rKey != null)
                        {
                            RegistrySecurity rSecurity = rKey.GetAccessControl();

                            rSecurity.AddAuditRule(new RegistryAuditRule(
                                sid,
                                 RegistryRights.FullControl,
                                 InheritanceFlags.None,
                                 PropagationFlags.None,
                                 AuditFlags.Success | AuditFlags.Failure));
                            rKey.SetAccessControl(rSecurity);
                            result = true;
                        }
                        else
                        {
                            log.Add($"AddRegistryAuditRule: could not found registry key: \"{keypath}\".");
                        }
                    }
                }
                else if (keypath.Contains("HKU") || keypath.Contains("HKEY_USERS"))
                {
                    // Paths under this hive start with a user's SID key, so "HKU:\<sid>\Software"
                    // opens "<sid>\Software" under HKEY_USERS.
                    using (RegistryKey rKey = Registry.Users.OpenSubKey(keypath.Replace("HKU:\\", "").Replace("HKEY_USERS\\", ""),
                    RegistryKeyPermissionCheck.ReadWriteSubTree, auditKeyRights))
                    {
                        if (rKey != null)
                        {
                            RegistrySecurity rSecurity = rKey.GetAccessControl();

                            rSecurity.AddAuditRule(new RegistryAuditRule(
                                sid,
                                 RegistryRights.FullControl,
                                 InheritanceFlags.None,
                                 PropagationFlags.None,
                                 AuditFlags.Success | AuditFlags.Failure));
                            rKey.SetAccessControl(rSecurity);
                            result = true;
                        }
                        else
                        {
                            log.Add($"AddRegistryAuditRule: could not found registry key: \"{keypath}\".");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"AddRegistryAuditRule: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Flattens one event into the fields used for entries. The parameter named log hides the
        /// logger field, hence this.log in the catch. If an exception is thrown, only the fields
        /// added before it remain.
        /// </summary>
        private JObject GetLogProperties(JToken log)
        {
            JObject result = new JObject();
            try
            {
                result.Add("event_id", EventLogQuery.get_value_from_node(log, "EventID", null));
                result.Add("time_created", EventLogQuery.get_value_from_node(log, "TimeCreated", "@SystemTime"));
                if (!StringChecks.is_null_or_empty(EventLogQuery.get_value_from_node(log, "ProcessId", null)))
                {
                    // Example: "0x1a4" loses its leading 0 and x and parses as hex 1a4, that is
                    // 420. "0x0" trims to an empty string, which fails to parse and gives 0.
                    int.TryParse(EventLogQuery.get_value_from_node(log, "ProcessId", null).TrimStart(TrimChars), System.Globalization.NumberStyles.HexNumber, null, out int process_id);
                    result.Add("process_id", process_id);
                }
                else
                {
                    result.Add("process_id", "-1");
                }
                
                result.Add("process_name", EventLogQuery.get_value_from_node(log, "ProcessName", null));
                result.Add("object_name", EventLogQuery.get_value_from_node(log, "ObjectName", null));
                result.Add("subject_user_name", EventLogQuery.get_value_from_node(log, "SubjectUserName", null));

                // The Keywords text is split on spaces and each code is mapped. An unknown code
                // throws here, outside the inner catch, so the result stops after
                // subject_user_name.
                string keywords = string.Join(", ", EventLogQuery.get_value_from_node(log, "Keywords", null).Split(' ').Select(MapKeyWord).ToArray());
                result.Add("keywords", keywords);

                string accessList = null;
                try
                {
                    // Events 4656 and 4663 list rights in AccessList, and 4657 gives its change in
                    // OperationType. Other events, such as the share events, keep access_list
                    // null, as does any unknown code.
                    switch (result["event_id"]?.ToString())
                    {
                        case "4656":
                            accessList = string.Join(", ", EventLogQuery.get_value_from_node(log, "AccessList", null).Split(' ').Select(MapAccessMask).ToArray());
                            break;
                        case "4663":
                            accessList = string.Join(", ", EventLogQuery.get_value_from_node(log, "AccessList", null).Split(' ').Select(MapAccessMask).ToArray());
                            break;
                        case "4657":
                            accessList = string.Join(", ", EventLogQuery.get_value_from_node(log, "OperationType", null).Split(' ').Select(MapOperationType).ToArray());
                            break;
                        default:
                            break;
                    }
                }
                catch
                { }
                result.Add("access_list", accessList);
                result.Add("relative_target_name", EventLogQuery.get_value_from_node(log, "RelativeTargetName", null));
                result.Add("ip_address", EventLogQuery.get_value_from_node(log, "IpAddress", null));
                result.Add("share_name", EventLogQuery.get_value_from_node(log, "ShareName", null));
            }
            catch (Exception ex)
            {
                this.log.AddException(ex);
                this.log.Add($"GetLogProperties: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Kills the process unless its sigcheck signature is one of the two Windows publisher
        /// names or its path starts with an excluded path. Returns true only after Kill was called;
        /// otherwise resultMessage holds the refusal or error text.
        /// </summary>
        private bool KillProcessById(ProcessProperties processoProperties, out string resultMessage)
        {
            bool result = false;
            resultMessage = null;
            string[] microsoftPublisherList = new[] {
                "Microsoft Windows",
                "Microsoft Windows Publisher"
            };
            string[] excludedPaths = new[] {
                    "C:\\Windows\\System32",
                    "C:\\ProgramData\\Microsoft\\WindowsDefender\\Platform",
                    "C:\\Windows\\explorer.exe"
                };
            try
            {                
                // The whole signature text is compared, ignoring case; a missing signature never
                // matches.
                bool is_signed_by_ms = microsoftPublisherList.Any(s => s.Equals(processoProperties.SigCheckProps?["Signature"]?.ToString(), StringComparison.OrdinalIgnoreCase));

                bool is_in_excluded_paths = false;
                foreach (var excludedPath in excludedPaths)
                {
                    // Each excluded path becomes a prefix regex anchored at the start, with * and
                    // ? as wildcards. Example: "^C:\\Windows\\System32" matches
                    // "C:\Windows\System32\svchost.exe", so that process is refused.
                    string path = "^" + Regex.Escape(Environment.ExpandEnvironmentVariables(excludedPath.ToString())).Replace(@"\*", ".*").Replace(@"\?", ".");
                    // GetFullPath resolves relative segments before matching; a null Path throws
                    // and is caught below.
                    is_in_excluded_paths = Regex.IsMatch(Path.GetFullPath(processoProperties.Path), path, RegexOptions.IgnoreCase);
                    if (is_in_excluded_paths)
                        break;
                }

                if (!is_signed_by_ms && !is_in_excluded_paths)
                {
                    // A process that has already exited makes GetProcessById throw, and the catch
                    // reports that message with a false result.
                    Process processById = Process.GetProcessById((int)processoProperties.ID);
                    processById?.Kill();
                    result = true;
                }
                else if (is_signed_by_ms)
                {
                    resultMessage = $"Process cannot be killed because of its signature: {processoProperties.SigCheckProps?["Signature"]?.ToString()}";
                }
                else if (is_in_excluded_paths)
                {
                    resultMessage = $"Process cannot be killed because of its path: {processoProperties.Path}";
                }
            }
            catch (Exception ex)
            {
                resultMessage = ex.Message;
                log.AddException(ex);
                log.Add($"KillProcessById: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Logs this process's private working set, converted from bytes to kilobytes by dividing
        /// by 1024.
        /// </summary>
        private void LogRAMUsage()
        {
            try
            {
                PerformanceCounter ramCounter;
                ramCounter = new PerformanceCounter("Process", "Working Set - Private", Process.GetCurrentProcess().ProcessName, true);
                log.Add("collector memory consumption: " + ((Convert.ToInt32(ramCounter.NextValue()) / 1024).ToString()));
                ramCounter.Close();
                ramCounter.Dispose();
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"LogRAMUsage: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Posts entries in batches, writes them to results_path and, once every batch was
        /// posted, deletes the saved file.
        /// </summary>
        private async Task SendData()
        {
            // Stays true unless a batch POST fails or returns null. It decides whether the saved
            // file is deleted and the lists are cleared.
            bool sent = true;
            try
            {
                log.Add($"SendData -> collected entries: {entries.Count}");
                if (entries.Count > 0)
                {
                    // results_url is read again from the job here, so SendData does not depend on
                    // RunAsync having set the field.
                    string results_url = this.job["results_url"]?.ToString();
                    if (!StringChecks.is_null_or_empty(results_url))
                    {
                        log.Add($"SendData -> sending data...");
                        // Example: 250 entries form batches of 100, 100 and 50.
                        int group_size = 100;
                        List<List<JObject>> jObjects = new List<List<JObject>>();
                        List<JObject> innerList = new List<JObject>();
                        foreach (JObject obj in entries)
                        {
                            innerList.Add(obj);
                            if (innerList.Count >= group_size)
                            {
                                jObjects.Add(innerList);
                                innerList = new List<JObject>();
                            }
                        }
                        if (innerList.Count > 0)
                        {
                            jObjects.Add(innerList);
                        }

                        if (enable_filter_array_sending)
                        {
                            foreach (var dataArray in jObjects)
                            {
                                JObject tempObject = new JObject();
                                tempObject.Add("cmd", "send_data_windows_object_access_results");
                                tempObject.Add("entries", new JArray(dataArray));
                                try
                                {
                                    // A null reply counts as a failed batch; later batches are
                                    // still tried.
                                    if (await ForensicsCollector.APIClient.POST(results_url, tempObject) != null)
                                        log.Add($"SendData -> sent entries: {dataArray.Count}");
                                    else
                                        sent = false;
                                }
                                catch (Exception ex)
                                {
                                    sent = false;
                                    log.AddException(ex);
                                    log.Add($"SendData: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                                }
                                log.Add($"SendData -> data sending completed");
                            }
                        }
                        else
                        {
                            // With batch sending switched off, batches are only logged and sent
                            // stays true, so the saved file is deleted as if it had been sent.
                            foreach (var dataArray in jObjects)
                            {
                                log.Add($"SendData -> data sending completed");
                            }
                        }
                    }
                    else
                    {
                        log.Add($"SendData -> setting results_url not found. data sending skipped");
                    }

                    // results_path receives all current entries whether or not the sending
                    // succeeded.
                    string results_path = this.job["results_path"]?.ToString();
                    if (!StringChecks.is_null_or_empty(results_path))
                    {
                        log.Add($"saving entries...");
                        try
                        {
                            FileInfo dataPath = new FileInfo(results_path);
                            // Directory.Create does nothing when the folder already exists.
                            dataPath.Directory.Create();
                            File.WriteAllText(results_path, new JArray(entries).ToString(Newtonsoft.Json.Formatting.Indented));
                            log.Add($"saved entries: {entries.Count}");
                        }
                        catch (Exception ex)
                        {
                            log.AddException(ex);
                            log.Add($"SendData: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else
                    {
                        log.Add($"SendData -> setting results_path not found. data saving skipped");
                    }

                    try
                    {
                        // A failed batch keeps the saved file, so the next run sends it again.
                        if (sent)
                            File.Delete(logs_to_send_path);
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"SendData: error on deleting saved logs: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    
                }
                // Both lists are cleared once sent, so this instance does not resend them; the
                // saved file is deleted above only when there were entries.
                if (sent)
                {
                    entryGuids.Clear();
                    entries.Clear();
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"SendData: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Collects the ProfileImagePath value of each profile under ProfileList. Returns an empty
        /// array when nothing is found or reading fails.
        /// </summary>
        private string[] GetUserDirectories()
        {
            List<string> directories = new List<string>();

            try
            {
                RegistryKey profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                if (profileList != null)
                {
                    foreach (string subkey in profileList.GetSubKeyNames())
                    {
                        // Subkey names of 10 characters or fewer are skipped, which drops short
                        // well-known SIDs such as S-1-5-18 to S-1-5-20.
                        if (subkey.Length > 10) // User SID 
                        {
                            RegistryKey profileKey = profileList.OpenSubKey(subkey);
                            if (profileKey != null)
                            {
                                string profilePath = profileKey.GetValue("ProfileImagePath") as string;
                                if (!string.IsNullOrEmpty(profilePath))
                                {
                                    directories.Add(profilePath);
                                }
                                profileKey.Close();
                            }
                        }
                    }
                    profileList.Close();
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add($"GetUserDirectories: error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return directories.ToArray();
        }
    }
}
