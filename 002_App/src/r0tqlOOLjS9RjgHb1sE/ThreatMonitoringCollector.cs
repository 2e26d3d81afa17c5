/*
 * Runs an endless loop, one tick a second, that watches host processes and judges them in three
 * ways: by hash and domain intelligence, by Sysmon event rules and by policy allow-lists. It can
 * terminate flagged processes, and it uploads its findings and a process inventory. Process
 * records reach collectedProcesses from a startup snapshot and from a WMI creation watcher on its
 * own thread. Each tick the loop drains that list under its lock, moves flagged processes into
 * watchedProcesses and writes every drained one into the inventory buffers. Timed passes add
 * deduplicated findings to entriesToSend: the hash verdict with the policy rules, a separate DNS
 * rule pass and an unknown-image query. Buffers are flushed to JSON files under the agent
 * directory and read back and posted on the upload tick; setup in InitializationForCollection must
 * come first, as it sets the paths, lists and intervals the rest reads.
 */
using EndPointThreatAnalysis;
using EndPointThreatAnalysis.Helpers;
using EndPointThreatAnalysis.Models;
using Caching;
using EndPointDataCollector.Helpers;
using EndPointDataCollector.Models;
using EventLogQueries;
using ForensicsCollector;
using ForensicsCollector.Helpers;
using ProcessIntel;
using Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace r0tqlOOLjS9RjgHb1sE
{
    /// <summary>
    /// All run state lives in instance fields. collectedProcesses is shared with the WMI watcher
    /// thread, and entriesToSend with entryGuids is shared with the parallel rule workers; each is
    /// changed under a lock on the list itself.
    /// </summary>
    internal class ThreatMonitoringCollector : CollectorBase
    {
        /// <summary>
        /// Created once by RegisterEventWatcher; its EventArrived handler runs on a WMI thread, not
        /// on the loop's thread.
        /// </summary>
        private ManagementEventWatcher processWatcher;
        /// <summary>
        /// Inbox of newly seen processes: filled by the startup snapshot and the watcher, emptied
        /// by the main loop each tick after the watch check and the inventory record are done.
        /// </summary>
        private List<ProcessData> collectedProcesses;
        /// <summary>
        /// Processes whose own verdict, or whose script parent, made them worth analysing. They
        /// stay across passes until the prune step finds their ID gone, and a process caught by
        /// both the snapshot and the watcher can appear twice.
        /// </summary>
        private List<ProcessData> watchedProcesses;
        /// <summary>
        /// Findings not yet written to the findings file. The entry_guid of each one is also in
        /// entryGuids, which is the only duplicate test before a flush.
        /// </summary>
        private JArray entriesToSend;
        private List<string> entryGuids;
        /// <summary>
        /// Inventory records waiting for SaveProcessEntries; processEntryGuids holds their
        /// entry_guid values and serves as their duplicate test in the same way.
        /// </summary>
        private JArray processEntries;
        private List<string> processEntryGuids;
        /// <summary>
        /// Every inventory record built, excluded names included, waiting for
        /// CacheProcessProperties; no duplicate test is applied to it.
        /// </summary>
        private JArray processPropertiesCache;
        private List<string> processPropertiesCacheGuids;
        private JArray trustedProcessSigners;
        private JArray trustedProcessPaths;
        private JArray trustedCommandLines;
        private JArray trustedParentProcessSigners;
        private JArray trustedParentProcessPaths;
        /// <summary>
        /// Names compared exactly to pick script handling, both in the watch decision and in rules
        /// of the script_analysis kind.
        /// </summary>
        private JArray scriptProcessNames;
        private JArray excludedProcessNames;
        private JArray excludedProcessPaths;
        /// <summary>
        /// Rules run in parallel for each watched process on the rule pass; the DNS rule is taken
        /// out of this array during setup.
        /// </summary>
        private JArray threatMonitorRules;
        /// <summary>
        /// Category lists the DNS rule checks an intel category against, tried in the order
        /// malicious, risky, unknown, with the first hit deciding the kind.
        /// </summary>
        private JArray maliciousDomainCategories;
        private JArray riskyDomainCategories;
        private JArray unknownDomainCategories;
        /// <summary>
        /// Run on its own DNS timer and with the DNS look-back window instead of the rule pass
        /// window.
        /// </summary>
        private JObject dnsRule;
        private string policyName;
        private string url;
        private string agentDir;
        private string sigcheckExePath;
        private string assetGuid;
        private string hostname;
        private string ipAddress;
        private string username;
        /// <summary>
        /// Findings are posted only when this is true; when it is false, SendData still treats them
        /// as delivered and deletes the findings file.
        /// </summary>
        private bool fromAgent;
        private bool isDebugEnabled;
        private bool monitorWhitelistedArtifacts;
        private bool reportUnknownProcesses;
        /// <summary>
        /// Global switches read by the hash verdict and by the kill decision after each rule; each
        /// is on only for text the bool parser accepts as true.
        /// </summary>
        private bool terminateIfHashMalicious;
        private bool terminateIfDnsMalicious;
        private bool terminateIfDnsRisky;
        private bool terminateIfDnsUnknown;
        /// <summary>
        /// Read in minutes during setup and then turned into loop ticks of one second by
        /// StartMonitoring.
        /// </summary>
        private int dataUploadInterval;
        /// <summary>
        /// Query intervals count loop ticks of about one second plus work time; the analysis
        /// intervals are look-back windows that setup converts to milliseconds.
        /// </summary>
        private int sysmonQueryInterval;
        private int sysmonAnalysisInterval;
        private int hashRequeryInterval;
        /// <summary>
        /// Thresholds of the network scan rule: more distinct query names or destination addresses
        /// than permittedDistinctConnections, or more distinct ports than
        /// permittedDistinctPortConnections, is a match.
        /// </summary>
        private int permittedDistinctConnections;
        private int permittedDistinctPortConnections;
        private int dnsQueryInterval;
        private int dnsAnalysisInterval;
        private int unknownImageQueryInterval;
        private int unknownImageAnalysisInterval;
        /// <summary>
        /// Findings file under the agent directory; setup does not delete it, so findings saved but
        /// not uploaded in one run are sent by the next.
        /// </summary>
        private string entriesToSendPath;
        /// <summary>
        /// Inventory file, deleted at setup and grown by SaveProcessEntries; SendData reads it but
        /// leaves it in place.
        /// </summary>
        private string processPropertiesPath;
        /// <summary>
        /// Set in the constructor under ProgramData; also deleted at setup and grown by
        /// CacheProcessProperties.
        /// </summary>
        private string processInfoCachePath;

        /// <summary>
        /// Points AVLog.Sink at the job log before anything logs, then hands the config to
        /// StartMonitoring, whose task completes only when setup leaves the URL or the findings
        /// path unset.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) { AVLog.Sink = JobLog(config); return StartMonitoring(config); }

        /// <summary>
        /// Returns 0 only from the two early checks after setup. Otherwise the loop never ends,
        /// because every error inside it is caught and logged.
        /// </summary>
        public async Task<object> StartMonitoring(JObject config)
        {
            AVLog.Log(LogSource.ThreatMonitoringCollector, "threat monitoring started");
            // Awaiting an already completed task does not yield, so the method runs synchronously
            // on the caller's thread until an await inside SendData really waits; the loop then
            // carries on wherever that await resumes.
            bool d = await Task.FromResult(true);
            InitializationForCollection(config);
            // Both checks come after setup and before any watcher is registered; when
            // StringUtils.pXQg6vAhby flags the value, the job returns 0 at once.
            if (StringUtils.pXQg6vAhby(url))
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "Url is empty or null. Terminating...");
                return 0;
            }
            if (StringUtils.pXQg6vAhby(entriesToSendPath))
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "Saved entries path is null or empty. Terminating...");
                return 0;
            }
            // These are static settings of ProcessIntelCache, so they hold for every use of that
            // cache in this process. Hash answers are reused for up to hashRequeryInterval
            // minutes, default 240.
            ProcessIntelCache.ApiUrl = url;
            ProcessIntelCache.CacheMaxAgeMinutes = hashRequeryInterval;
            // num is the tick length in milliseconds; num2 = 300000 / 1000 = 300 ticks between
            // memory logs, and num8 = 10000 / 1000 = 10 ticks between inventory flushes.
            int num = 1000;
            int num2 = 300000 / num;
            // Minutes become ticks: the default 5 gives 5 * 60000 / 1000 = 300, and since the
            // upload test uses >, the first upload comes on tick 301.
            dataUploadInterval = dataUploadInterval * 60000 / num;
            int num3 = 0;
            int num4 = 0;
            // These counters start full, not at zero, so the rule pass, the DNS pass and the
            // unknown-image query all run on the first tick; num9 does the same for the inventory
            // flush, while num3 and num4 start at zero and wait a full interval.
            int num5 = sysmonQueryInterval;
            int num6 = dnsQueryInterval;
            int num7 = unknownImageQueryInterval;
            int num8 = 10000 / num;
            int num9 = num8;
            processPropertiesPath = Path.Combine(agentDir, "files\\analysis\\Threat_Monitoring_Collected_Process_Properties.json");
            // The watcher starts before the snapshot so that no process launched in between is
            // missed. A process launched during the snapshot can then be queued twice and watched
            // twice, and the entry_guid checks drop the repeated findings.
            RegisterEventWatcher();
            GetAllRunningProcesses();
            // flag marks a finished rule pass and flag2 a finished DNS pass since a process was
            // last added to the watch list. Dead processes are pruned only when both are set, or
            // when flag is set and the policy has no DNS rule, whose pass then never runs.
            bool flag = false;
            bool flag2 = false;
            while (true)
            {
                try
                {
                    int num10;
                    // The list is walked backwards so that RemoveAt does not shift the entries
                    // still to be visited. The WMI watcher thread may append to the list during
                    // this walk, so every change to the list is made under its lock.
                    for (num10 = collectedProcesses.Count - 1; num10 >= 0; num10--)
                    {
                        try
                        {
                            if (collectedProcesses[num10] != null)
                            {
                                // A newly watched process clears both pass flags. Pruning then
                                // waits until it has gone through a rule pass and a DNS pass
                                // (when the policy has the DNS rule).
                                if (CheckIfProcessWillBeWatched(collectedProcesses[num10]))
                                {
                                    flag = false;
                                    flag2 = false;
                                }
                                // Every drained process, watched or not, gets an inventory record.
                                GetProcessPropertiesForProcessCollection(collectedProcesses[num10]);
                                lock (collectedProcesses)
                                {
                                    collectedProcesses.RemoveAt(num10);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // If anything throws before RemoveAt, the record stays in the inbox
                            // and is tried again on the next tick.
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: error on collected process analysis: \"" + collectedProcesses[num10]?.MainProcess?.Name + "\": " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    // Rule pass: for each watched process, newest first, the stored hash verdict
                    // and then every policy rule, with Sysmon queried over the last
                    // sysmonAnalysisInterval milliseconds (600000 by default).
                    if (num5 >= sysmonQueryInterval)
                    {
                        try
                        {
                            try
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, $"Collect -> Analysis: {watchedProcesses.Count} processes will be analyzed.", isDebugEnabled);
                                for (num10 = watchedProcesses.Count - 1; num10 >= 0; num10--)
                                {
                                    try
                                    {
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\"" + watchedProcesses[num10].MainProcess.Path + "\" will be analyzed.", isDebugEnabled);
                                        // Worked out once per process and handed to every rule,
                                        // which uses it for script_analysis rules and to decide
                                        // whether a kill also reaches the parent.
                                        bool isScriptProcess = CheckIfProcessIsScriptProcess(watchedProcesses[num10].MainProcess.Name);
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, $"\tScript process result: {isScriptProcess}.", isDebugEnabled);
                                        // Runs on this thread before the parallel rules start,
                                        // which is why it adds to entriesToSend without taking the
                                        // lock.
                                        AnalyzeProcessForDefaultAnalysis(watchedProcesses[num10]);
                                        // The rules for one process run concurrently. num10 is not
                                        // changed while this runs because Parallel.ForEach blocks
                                        // until all rules finish. The rules add their findings from
                                        // several threads, under the lock of entriesToSend.
                                        Parallel.ForEach(threatMonitorRules, delegate (JToken jtRule)
                                        {
                                            AnalyzeProcessForRule(watchedProcesses[num10], jtRule, isScriptProcess, sysmonAnalysisInterval);
                                        });
                                    }
                                    catch (Exception ex2)
                                    {
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: error on analyzing process: \"" + watchedProcesses[num10].MainProcess.Name + "\": " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
                                    }
                                    // Logged after every process, so a long watch list gives one
                                    // memory line per process per pass.
                                    LogRAMUsage();
                                }
                            }
                            catch (Exception ex3)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: error on process analysis: " + ex3.Message + ((ex3.InnerException != null) ? ("\n\tinner message: " + ex3.InnerException.Message) : "") + "\n\tstack trace: " + ex3.StackTrace);
                            }
                            // Written even when the pass failed part way, so findings gathered so
                            // far reach disk; SaveAllEntriesToFile catches its own errors, so the
                            // flag below is still set.
                            SaveAllEntriesToFile();
                            flag = true;
                        }
                        catch (Exception ex4)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: Error occurred while analyzing processes: " + ex4.Message + ((ex4.InnerException != null) ? ("\n\tinner message: " + ex4.InnerException.Message) : "") + "\n\tstack trace: " + ex4.StackTrace);
                        }
                        // Reset whether the pass worked or not, so a failing pass is tried again
                        // only after a full interval.
                        num5 = 0;
                    }
                    // The DNS rule runs serially with isScriptProcess false, so a kill from this
                    // pass never reaches the parent. When both timers fall due on one tick it runs
                    // after the rule pass.
                    if (dnsRule != null && num6 >= dnsQueryInterval)
                    {
                        try
                        {
                            try
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, $"Collect -> Analysis: {watchedProcesses.Count} processes will be analyzed for DNS analysis.", isDebugEnabled);
                                for (num10 = watchedProcesses.Count - 1; num10 >= 0; num10--)
                                {
                                    try
                                    {
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\"" + watchedProcesses[num10].MainProcess.Path + "\" will be analyzed for DNS analysis.", isDebugEnabled);
                                        // The DNS look-back window is dnsAnalysisInterval
                                        // milliseconds, 300000 by default.
                                        AnalyzeProcessForRule(watchedProcesses[num10], dnsRule, false, dnsAnalysisInterval);
                                    }
                                    catch (Exception ex5)
                                    {
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: error on analyzing process: \"" + watchedProcesses[num10].MainProcess.Name + "\": " + ex5.Message + ((ex5.InnerException != null) ? ("\n\tinner message: " + ex5.InnerException.Message) : "") + "\n\tstack trace: " + ex5.StackTrace);
                                    }
                                }
                            }
                            catch (Exception ex6)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: error on process DNS analysis: " + ex6.Message + ((ex6.InnerException != null) ? ("\n\tinner message: " + ex6.InnerException.Message) : "") + "\n\tstack trace: " + ex6.StackTrace);
                            }
                            SaveAllEntriesToFile();
                            flag2 = true;
                        }
                        catch (Exception ex7)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: Error occurred while analyzing processes for DNS analysis: " + ex7.Message + ((ex7.InnerException != null) ? ("\n\tinner message: " + ex7.InnerException.Message) : "") + "\n\tstack trace: " + ex7.StackTrace);
                        }
                        num6 = 0;
                    }
                    // Not tied to the watch list: it looks for any Sysmon event whose Image field
                    // holds the unknown-process marker.
                    if (num7 >= unknownImageQueryInterval)
                    {
                        try
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect -> Getting all sysmon logs with unknown process in image field.");
                            GetSysmonLogsWithUnknownProcessInImageField();
                            // Flushed right away, so these findings are in the file before the
                            // next upload reads it.
                            SaveAllEntriesToFile();
                        }
                        catch (Exception ex8)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: Error occurred while getting sysmon unknown images: " + ex8.Message + ((ex8.InnerException != null) ? ("\n\tinner message: " + ex8.InnerException.Message) : "") + "\n\tstack trace: " + ex8.StackTrace);
                        }
                        num7 = 0;
                    }
                    // The counter resets even when sending failed, so a retry waits a full
                    // interval.
                    if (num4 > dataUploadInterval)
                    {
                        try
                        {
                            // entriesToSend is normally empty here, since each pass flushes it to
                            // file; both logged counts are of that buffer, not of what was
                            // uploaded.
                            AVLog.Log(LogSource.ThreatMonitoringCollector, $"Collect -> Sending {entriesToSend.Count} processed data...", isDebugEnabled);
                            // SendData catches its own errors, so this catch sees only what
                            // escapes it.
                            await SendData();
                            AVLog.Log(LogSource.ThreatMonitoringCollector, $"Collect -> {entriesToSend.Count} entries are sent.");
                        }
                        catch (Exception ex9)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: Error occurred while sending data: " + ex9.Message + ((ex9.InnerException != null) ? ("\n\tinner message: " + ex9.InnerException.Message) : "") + "\n\tstack trace: " + ex9.StackTrace);
                        }
                        num4 = 0;
                    }
                    // Every 300 ticks the memory use is logged and a full collection forced.
                    if (num3 >= num2)
                    {
                        try
                        {
                            LogRAMUsage();
                            // Memory is logged before the forced collection, so the figure
                            // includes garbage not yet collected.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                        catch (Exception ex10)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: Error occurred while checking ram usage: " + ex10.Message + ((ex10.InnerException != null) ? ("\n\tinner message: " + ex10.InnerException.Message) : "") + "\n\tstack trace: " + ex10.StackTrace);
                        }
                        num3 = 0;
                    }
                    // Every 10 ticks both inventory buffers go to their files; each flush merges
                    // the file's current content first.
                    if (num9 >= num8)
                    {
                        SaveProcessEntries();
                        CacheProcessProperties();
                        num9 = 0;
                    }
                    // Pruning happens only after both the rule pass and the DNS pass (when the
                    // policy has the DNS rule) have covered the current watch list, so a process
                    // that has exited is still analysed once from its Sysmon history.
                    if (flag && (flag2 || dnsRule == null))
                    {
                        for (num10 = watchedProcesses.Count - 1; num10 >= 0; num10--)
                        {
                            try
                            {
                                // GetProcessById throws ArgumentException when no process has that
                                // ID, which is the signal to drop the record. Other exception
                                // types leave this loop and are logged by the outer catch.
                                Process.GetProcessById((int)watchedProcesses[num10].MainProcess.ID);
                            }
                            catch (ArgumentException)
                            {
                                watchedProcesses.RemoveAt(num10);
                            }
                        }
                        // Both flags clear even if nothing was removed, so the next prune again
                        // waits for fresh passes.
                        flag = false;
                        flag2 = false;
                    }
                    // Counters advance once per tick and work time is not counted, so a 60-tick
                    // interval takes at least 60 seconds and longer when passes are slow.
                    num5++;
                    num4++;
                    num3++;
                    num9++;
                    num6++;
                    num7++;
                    Thread.Sleep(num);
                }
                catch (Exception ex11)
                {
                    // Errors outside the inner handlers are logged and the loop goes on. This path
                    // skips the counter increments and the sleep, so the next tick starts at once.
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: Error: " + ex11.Message + ((ex11.InnerException != null) ? ("\n\tinner message: " + ex11.InnerException.Message) : "") + "\n\tstack trace: " + ex11.StackTrace);
                }
            }
        }

        /// <summary>
        /// Reads top-level identity and paths, the policy's config block and the settings block.
        /// Every numeric setting falls back to its default when it is missing, unparsable or below
        /// 1.
        /// </summary>
        private void InitializationForCollection(JObject config)
        {
            try
            {
                agentDir = config["agent_dir"]?.ToString();
                url = config["url"]?.ToString();
                // Either block may be missing; every read below goes through ?. so a missing block
                // yields defaults rather than an exception.
                JObject jObject = config["policy"] as JObject;
                JObject jObject2 = config["settings"] as JObject;
                assetGuid = config["asset_guid"]?.ToString();
                hostname = config["hostname"]?.ToString();
                ipAddress = config["ip_address"]?.ToString();
                username = config["username"]?.ToString();
                sigcheckExePath = config["sigcheck_exe_path"]?.ToString();
                // Only the text "true", in any letter case and with surrounding spaces trimmed,
                // turns these on; "1" or "yes" leave them off.
                isDebugEnabled = (config["isDebugEnabled"]?.ToString()?.ToLower()?.Trim() == "true");
                fromAgent = (config["from_agent"]?.ToString()?.ToLower()?.Trim() == "true");
                policyName = jObject?["name"]?.ToString();
                // A failed parse leaves 0, which the check below turns into 5 minutes; a negative
                // value does the same.
                int.TryParse(jObject?["config"]?["data_upload_interval"]?.ToString(), out dataUploadInterval);
                if (dataUploadInterval < 1)
                {
                    dataUploadInterval = 5;
                }

                // bool.TryParse takes "true" or "false" in any letter case; anything else, such as
                // "1", leaves the switch off. The per-rule switches are different: they count only
                // the text "1".
                bool.TryParse(jObject?["config"]?["terminate_if_hash_is_malicious_except_whitelisted"]?.ToString(), out terminateIfHashMalicious);
                bool.TryParse(jObject?["config"]?["terminate_if_dns_request_is_malicious_except_whitelisted"]?.ToString(), out terminateIfDnsMalicious);
                bool.TryParse(jObject?["config"]?["terminate_if_dns_request_is_risky_except_whitelisted"]?.ToString(), out terminateIfDnsRisky);
                bool.TryParse(jObject?["config"]?["terminate_if_dns_request_is_unknown_except_whitelisted"]?.ToString(), out terminateIfDnsUnknown);
                bool.TryParse(jObject?["config"]?["monitor_whitelisted_artifacts"]?.ToString(), out monitorWhitelistedArtifacts);
                bool.TryParse(jObject?["config"]?["report_unknown_processes_except_whitelisted"]?.ToString(), out reportUnknownProcesses);
                // The empty array is overwritten by the `as` cast, which yields null when the key
                // is missing or is not an array. Later readers check for null before using it; the
                // rule list alone keeps its empty array, which every pass walks.
                trustedProcessSigners = new JArray();
                try
                {
                    trustedProcessSigners = jObject?["config"]?["trusted_process_signer_list"] as JArray;
                }
                catch
                {
                }

                trustedProcessPaths = new JArray();
                try
                {
                    trustedProcessPaths = jObject?["config"]?["trusted_process_path_list"] as JArray;
                }
                catch
                {
                }

                trustedCommandLines = new JArray();
                try
                {
                    trustedCommandLines = jObject?["config"]?["trusted_command_line_list"] as JArray;
                }
                catch
                {
                }

                trustedParentProcessSigners = new JArray();
                try
                {
                    trustedParentProcessSigners = jObject?["config"]?["trusted_parent_process_signer_list"] as JArray;
                }
                catch
                {
                }

                trustedParentProcessPaths = new JArray();
                try
                {
                    trustedParentProcessPaths = jObject?["config"]?["trusted_parent_process_path_list"] as JArray;
                }
                catch
                {
                }

                threatMonitorRules = new JArray();
                try
                {
                    threatMonitorRules = jObject?["config"]?["windows_threat_monitor_rules"] as JArray ?? threatMonitorRules;
                }
                catch
                {
                }

                // Throws if a rule has no name. The outer catch then stops the initialisation of
                // every setting that follows.
                dnsRule = ((threatMonitorRules.Where((JToken rule) => rule["name"].ToString().Equals("Process Creates Malicious Network Traffic via DNS")).FirstOrDefault() as JObject));
                if (dnsRule != null)
                {
                    // Taken out so that the parallel rule pass never runs it; the DNS pass runs it
                    // on its own timer and window instead.
                    threatMonitorRules.Remove(dnsRule);
                }

                // Settings are in seconds. Query intervals count loop ticks, and analysis
                // intervals become milliseconds below. Defaults: the rule pass runs every 60 ticks
                // over 600 s, DNS every 30 over 300 s, and unknown images every 600 over 900 s.
                int.TryParse(jObject2?["wtm_unknown_proc_sysmon_query_interval"]?.ToString(), out sysmonQueryInterval);
                if (sysmonQueryInterval < 1)
                {
                    sysmonQueryInterval = 60;
                }

                int.TryParse(jObject2?["wtm_unknown_proc_sysmon_analysis_interval"]?.ToString(), out sysmonAnalysisInterval);
                if (sysmonAnalysisInterval < 1)
                {
                    sysmonAnalysisInterval = 600;
                }

                int.TryParse(jObject2?["wtm_unknown_proc_hash_requery_interval"]?.ToString(), out hashRequeryInterval);
                if (hashRequeryInterval < 1)
                {
                    hashRequeryInterval = 240;
                }

                // Limit used by the network scan rule for both distinct query names and distinct
                // destination addresses; with the default 10, eleven match.
                int.TryParse(jObject2?["wtmUnknownProcPermittedDistinctConnections"]?.ToString(), out permittedDistinctConnections);
                if (permittedDistinctConnections < 1)
                {
                    permittedDistinctConnections = 10;
                }

                // Distinct destination port limit of the same rule, default 5; six distinct ports
                // match.
                int.TryParse(jObject2?["wtm_unknown_proc_permitted_distinct_destination_port_connections"]?.ToString(), out permittedDistinctPortConnections);
                if (permittedDistinctPortConnections < 1)
                {
                    permittedDistinctPortConnections = 5;
                }

                int.TryParse(jObject2?["wtm_unknown_proc_dns_query_interval"]?.ToString(), out dnsQueryInterval);
                if (dnsQueryInterval < 1)
                {
                    dnsQueryInterval = 30;
                }

                int.TryParse(jObject2?["wtm_unknown_proc_dns_analysis_interval"]?.ToString(), out dnsAnalysisInterval);
                if (dnsAnalysisInterval < 1)
                {
                    dnsAnalysisInterval = 300;
                }

                int.TryParse(jObject2?["wtm_sysmon_unknown_image_query_interval"]?.ToString(), out unknownImageQueryInterval);
                if (unknownImageQueryInterval < 1)
                {
                    unknownImageQueryInterval = 600;
                }

                int.TryParse(jObject2?["wtm_sysmon_unknown_image_analysis_interval"]?.ToString(), out unknownImageAnalysisInterval);
                if (unknownImageAnalysisInterval < 1)
                {
                    unknownImageAnalysisInterval = 900;
                }

                // Sysmon XPath timediff works in milliseconds: 600 s becomes 600000, which the
                // rule text receives in place of its interval placeholder.
                sysmonAnalysisInterval *= 1000;
                dnsAnalysisInterval *= 1000;
                unknownImageAnalysisInterval *= 1000;
                // Script names and the name and path exclusions come from the settings block, not
                // from the policy.
                scriptProcessNames = new JArray();
                try
                {
                    scriptProcessNames = jObject2?["wtm_script_process_names"] as JArray;
                }
                catch
                {
                }

                excludedProcessNames = new JArray();
                try
                {
                    excludedProcessNames = jObject2?["wtm_excluded_process_names"] as JArray;
                }
                catch
                {
                }

                excludedProcessPaths = new JArray();
                try
                {
                    excludedProcessPaths = jObject2?["wtm_excluded_process_paths"] as JArray;
                }
                catch
                {
                }

                maliciousDomainCategories = new JArray();
                try
                {
                    maliciousDomainCategories = jObject2?["wtm_malicious_domain_categories"] as JArray;
                }
                catch
                {
                }

                // These two start as null rather than empty; the DNS rule reads them with ?. so a
                // null list matches no category.
                riskyDomainCategories = null;
                try
                {
                    riskyDomainCategories = jObject2?["wtm_risky_domain_categories"] as JArray;
                }
                catch
                {
                }

                unknownDomainCategories = null;
                try
                {
                    unknownDomainCategories = jObject2?["wtm_unknown_domain_categories"] as JArray;
                }
                catch
                {
                }

                // Built from agentDir. If agent_dir is missing, Path.Combine throws and the outer
                // catch leaves entriesToSendPath unset, which StartMonitoring checks before
                // running.
                entriesToSendPath = Path.Combine(agentDir, "files\\analysis\\Threat_Monitoring_Processes_To_Send.json");
                processPropertiesPath = Path.Combine(agentDir, "files\\analysis\\Threat_Monitoring_Collected_Process_Properties.json");
                try
                {
                    // Inventory and cache files of an earlier run are removed so that this run
                    // starts empty; the findings file is kept for upload.
                    if (File.Exists(processPropertiesPath))
                    {
                        File.Delete(processPropertiesPath);
                    }
                    if (File.Exists(processInfoCachePath))
                    {
                        File.Delete(processInfoCachePath);
                    }
                }
                catch (Exception ex)
                {
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "InitializationForCollection: Error on deleting process cache info: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }
            catch (Exception ex2)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "InitializationForCollection: Error: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Builds one record per host process at startup and queues it in collectedProcesses, with
        /// a parent record when the parent is also listed by the host and its module can be read. A
        /// failure reading a process's main module path skips that process and the scan goes on.
        /// </summary>
        private void GetAllRunningProcesses()
        {
            try
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetAllRunningProcesses -> Getting all running processes...", isDebugEnabled);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // One WMI listing gives the ID set that both filters the snapshot and vets each
                // parent.
                HashSet<int> hostProcessIds = HostProcessIds();
                Process[] processes = Process.GetProcesses().Where(p => hostProcessIds.Contains(p.Id)).ToArray();
                foreach (Process process in processes)
                {
                    string text = null;
                    string text2 = null;
                    Process processById = null;
                    try
                    {
                        // MainModule throws for a process this one may not open; text then stays
                        // null and the process is left out.
                        text = process.MainModule.FileName;
                        int parentProcessId = 0;
                        // The parent ID comes from WMI, since Process has no parent property. If
                        // the process is gone by now, Get throws, the catch leaves no parent and
                        // the child is still recorded.
                        using (ManagementObject managementObject = new ManagementObject($"win32_process.handle='{process.Id}'"))
                        {
                            managementObject.Get();
                            parentProcessId = Convert.ToInt32(managementObject["ParentProcessId"]);
                        }

                        // Only a parent the host lists is looked up (HostProcessIds). When it has
                        // exited, this throws and the child is still recorded, but with no parent.
                        processById = hostProcessIds.Contains(parentProcessId) ? Process.GetProcessById(parentProcessId) : null;
                        text2 = processById?.MainModule?.FileName;
                    }
                    catch (Exception)
                    {
                    }

                    if (!StringUtils.pXQg6vAhby(text))
                    {
                        // Hash and SigCheck data are looked up from the executable path, and the
                        // command line costs one more WMI query per process.
                        ProcessData item = new ProcessData
                        {
                            MainProcess = new ProcessProperties
                            {
                                ID = (uint)process.Id,
                                Name = process.MainModule.ModuleName,
                                Path = text,
                                Hash = CacheManager.GetHashValue(text, FileHashType.SHA256),
                                CommandLine = GetCommandLineParametersForProcess(process.Id),
                                SigCheckProps = SigCheckHelper.GetFilePropertiesFromCache(sigcheckExePath, text),
                                UnknownAnalysis = null
                            }
                        };
                        ProcessProperties parentProperties;
                        // The parent part is filled only when its path was read; otherwise
                        // ParentProcess is null, and rules that need a parent pass the process by.
                        if (!StringUtils.pXQg6vAhby(text2))
                        {
                            parentProperties = new ProcessProperties();
                            parentProperties.ID = (uint)(processById?.Id ?? 0);
                            parentProperties.Name = processById?.MainModule?.ModuleName;
                            parentProperties.Path = text2;
                            parentProperties.Hash = CacheManager.GetHashValue(text2, FileHashType.SHA256);
                            parentProperties.CommandLine = GetCommandLineParametersForProcess(processById.Id);
                            parentProperties.SigCheckProps = SigCheckHelper.GetFilePropertiesFromCache(sigcheckExePath, text2);
                            parentProperties.UnknownAnalysis = null;
                        }
                        else
                        {
                            parentProperties = null;
                        }

                        item.ParentProcess = parentProperties;
                        // Locked because the watcher may already be adding from its own thread.
                        lock (collectedProcesses)
                        {
                            collectedProcesses.Add(item);
                        }
                    }
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                AVLog.Log(LogSource.ThreatMonitoringCollector, $"GetAllRunningProcesses -> {collectedProcesses.Count} processes found.");
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetAllRunningProcesses: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Asks WMI for the command line of one process ID. The last non-empty value wins; with no
        /// matching row, an empty value or a WMI error, the result is null, so callers get null for
        /// a process that has exited.
        /// </summary>
        private string GetCommandLineParametersForProcess(int processId)
        {
            string result = null;
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(string.Format("SELECT CommandLine FROM Win32_Process WHERE ProcessId = {0}", processId)))
                {
                    using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
                    {
                        foreach (ManagementObject item in managementObjectCollection.Cast<ManagementObject>())
                        {
                            string text = item["CommandLine"] as string;
                            if (!string.IsNullOrEmpty(text))
                            {
                                result = text;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetCommandLineParametersForProcess: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Starts a single WMI subscription to process creation; WITHIN 1 makes WMI poll for new
        /// instances every second. Calling it again while a watcher exists does nothing.
        /// </summary>
        private void RegisterEventWatcher()
        {
            try
            {
                if (processWatcher == null)
                {
                    processWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Process'");
                    processWatcher.EventArrived += EventWatcher_EventArrived;
                    processWatcher.Start();
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "RegisterEventWatcher -> Event watcher registered.");
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "RegisterEventWatcher: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Undoes the registration step by step: it detaches the handler, stops, disposes and
        /// clears the field so that RegisterEventWatcher can create a fresh watcher. With no
        /// watcher, the first step throws and the error is logged.
        /// </summary>
        private void UnregisterEventWatcher()
        {
            try
            {
                processWatcher.EventArrived -= EventWatcher_EventArrived;
                processWatcher.Stop();
                processWatcher.Dispose();
                processWatcher = null;
                AVLog.Log(LogSource.ThreatMonitoringCollector, "UnregisterEventWatcher -> Event watcher unregistered.");
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "UnregisterEventWatcher: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Turns a creation event into a record and queues it for the loop. The child's data comes
        /// from the event itself, while the parent's is read live and may be missing. Nothing is
        /// queued when the event lacks a process ID or an executable path, and any other error
        /// drops the event without a log line.
        /// </summary>
        private void EventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject managementBaseObject = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                uint result = 0u;
                uint result2 = 0u;
                ProcessData item = new ProcessData();
                try
                {
                    if (!StringUtils.pXQg6vAhby(managementBaseObject["ProcessId"]?.ToString()) && !StringUtils.pXQg6vAhby(managementBaseObject["ExecutablePath"]?.ToString()))
                    {
                        // A value that does not parse leaves 0.
                        uint.TryParse(managementBaseObject["ProcessId"]?.ToString(), out result);
                        uint.TryParse(managementBaseObject["ParentProcessId"]?.ToString(), out result2);
                        string executablePath = managementBaseObject["ExecutablePath"]?.ToString();
                        // Name, path and command line are taken from the event instance, so the
                        // child needs no extra WMI query, unlike the parent below.
                        item.MainProcess = new ProcessProperties
                        {
                            ID = result,
                            Name = managementBaseObject["Name"]?.ToString(),
                            Path = executablePath,
                            Hash = CacheManager.GetHashValue(executablePath, FileHashType.SHA256),
                            CommandLine = managementBaseObject["CommandLine"]?.ToString(),
                            SigCheckProps = SigCheckHelper.GetFilePropertiesFromCache(sigcheckExePath, executablePath),
                            UnknownAnalysis = null
                        };
                    }
                    else
                    {
                        item = null;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Only a parent the host lists is looked up (IsHostProcess), and one that has
                    // already exited makes this throw. The child is then queued without parent data.
                    Process processById = IsHostProcess((int)result2) ? Process.GetProcessById((int)result2) : null;
                    // MainModule throws for a parent this process may not open, and the catch then
                    // leaves ParentProcess null.
                    if (item != null && processById != null && !StringUtils.pXQg6vAhby(processById.MainModule.FileName))
                    {
                        item.ParentProcess = new ProcessProperties
                        {
                            ID = result2,
                            Name = processById.MainModule.ModuleName,
                            Path = processById.MainModule.FileName,
                            Hash = CacheManager.GetHashValue(processById.MainModule.FileName, FileHashType.SHA256),
                            CommandLine = GetCommandLineParametersForProcess((int)result2),
                            SigCheckProps = SigCheckHelper.GetFilePropertiesFromCache(sigcheckExePath, processById.MainModule.FileName),
                            UnknownAnalysis = null
                        };
                    }
                }
                catch (Exception)
                {
                }

                if (item != null)
                {
                    // The lock is shared with the loop, which removes records from the same list.
                    lock (collectedProcesses)
                    {
                        collectedProcesses.Add(item);
                    }
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "EventWatcher_EventArrived -> Process added: " + item?.MainProcess?.Name + " - " + item?.ParentProcess?.Name, isDebugEnabled);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decides whether a new process joins watchedProcesses and returns true when it does.
        /// First comes the process's own verdict: the process is watched when that verdict says so,
        /// and killed at once when the verdict also asks for termination. Otherwise, for a script
        /// process, the parent is judged: the child is watched when the parent is neither trusted
        /// nor excluded, and the child is killed when the parent's hash verdict asks for
        /// termination.
        /// </summary>
        private bool CheckIfProcessWillBeWatched(ProcessData processData)
        {
            bool result = false;
            try
            {
                // Stored on the record first, since the default analysis, the report entry and the
                // kill logic all read it later.
                processData.MainProcess.UnknownAnalysis = CheckProcessForUnknownAnalysis(processData.MainProcess, isParentProcess: false);
                if (processData.MainProcess.UnknownAnalysis.WillBeWatched)
                {
                    watchedProcesses.Add(processData);
                    result = true;
                    if (processData.MainProcess.UnknownAnalysis.WillBeTerminated)
                    {
                        processData.MainProcess.UnknownAnalysis.IsKilled = KillProcessById(processData.MainProcess, out string exMsg);
                        processData.MainProcess.UnknownAnalysis.ExceptionMessageOnKilling = exMsg;
                    }
                }

                // A script process that its own verdict already watches is not checked again
                // through its parent.
                if (!result && CheckIfProcessIsScriptProcess(processData.MainProcess.Name))
                {
                    processData.ParentProcess.UnknownAnalysis = CheckProcessForUnknownAnalysis(processData.ParentProcess, isParentProcess: true);
                    // Unlike the child, the parent needs no bad intel: being untrusted and not
                    // excluded is enough to watch the child.
                    if (!processData.ParentProcess.UnknownAnalysis.IsTrustedBySigner && !processData.ParentProcess.UnknownAnalysis.IsTrustedByPath && !processData.ParentProcess.UnknownAnalysis.IsTrustedByCommandLine && !processData.ParentProcess.UnknownAnalysis.IsExcludedByName && !processData.ParentProcess.UnknownAnalysis.IsExcludedByPath)
                    {
                        watchedProcesses.Add(processData);
                        result = true;
                    }

                    if (processData.ParentProcess.UnknownAnalysis.WillBeTerminated)
                    {
                        processData.MainProcess.UnknownAnalysis.IsKilled = KillProcessById(processData.MainProcess, out string exMsg2);
                        processData.MainProcess.UnknownAnalysis.ExceptionMessageOnKilling = exMsg2;
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessWillBeWatched: Error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Reports a watched process from its stored hash verdict alone, with no Sysmon query. The
        /// first tier that fits wins: the malicious flag first, then a score above 89, then above
        /// 70, then, with reportUnknownProcesses on and no whitelist mark, a score of exactly 70 or
        /// the unknown flag. So 95 is Critical and 75 is High; 70 is Unknown only when that switch
        /// is on, and 60 gives nothing unless the process is flagged unknown.
        /// </summary>
        private void AnalyzeProcessForDefaultAnalysis(ProcessData processData)
        {
            try
            {
                bool flag = false;
                string ruleName = null;
                if (processData.MainProcess.UnknownAnalysis.IsMalicious)
                {
                    flag = true;
                    ruleName = "Malicious File Hash Detected";
                }
                else if (processData.MainProcess.UnknownAnalysis.RiskScore > 89)
                {
                    flag = true;
                    ruleName = "Critical File Hash Detected";
                }
                else if (processData.MainProcess.UnknownAnalysis.RiskScore > 70)
                {
                    flag = true;
                    ruleName = "High Risk File Hash Detected";
                }
                else if (reportUnknownProcesses && !processData.MainProcess.UnknownAnalysis.IsWhiteListed && (processData.MainProcess.UnknownAnalysis.RiskScore == 70 || processData.MainProcess.UnknownAnalysis.IsUnknown))
                {
                    flag = true;
                    ruleName = "Unknown File Hash Detected";
                }

                if (flag || isDebugEnabled)
                {
                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\tDefault threat analysis result: reportProcess: \"{flag}\", ruleName: \"{ruleName}\"");
                }

                if (flag)
                {
                    JObject jObject = CreateReportEntry(processData);
                    jObject.Add("matched_rule", ruleName);
                    jObject.Add("risk_score", processData.MainProcess.UnknownAnalysis.RiskScore);
                    // The key joins host, child and parent names, command lines, signatures,
                    // hashes and paths, and ends with the rule name; missing parent parts add
                    // empty text, so a process with no parent still gets a key.
                    string text = (hostname?.ToString() ?? Environment.MachineName) + "_" + processData.MainProcess.Name + "_" + processData.ParentProcess?.Name + "_" + processData.MainProcess.CommandLine + "_" + processData.ParentProcess?.CommandLine + "_" + processData.MainProcess.SigCheckProps?["Signature"]?.ToString() + "_" + processData.ParentProcess?.SigCheckProps?["Signature"]?.ToString() + "_" + processData.MainProcess.Hash + "_" + processData.ParentProcess?.Hash + "_" + processData.MainProcess.Path + "_" + processData.ParentProcess?.Path + "_" + ruleName;
                    jObject.Add("entry_guid", GuidHelper.infro8ChY5(text));
                    // The same verdict comes up on every pass. entryGuids drops the repeats, and
                    // after a flush the file merge in SaveAllEntriesToFile drops them again; once
                    // an upload deletes the file, the next pass reports the process anew.
                    if (!entryGuids.Contains(jObject["entry_guid"]?.ToString()))
                    {
                        entryGuids.Add(jObject["entry_guid"]?.ToString());
                        entriesToSend.Add(jObject);
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "AnalyzeProcessForDefaultAnalysis: error on analyzing process for malicious process detection: \"" + processData.MainProcess.Name + "\": " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Applies one rule to one process, may kill it on a match and adds findings to
        /// entriesToSend. A script rule is judged on the command line. An event rule builds its
        /// Sysmon query from query or xpath_query with the process path, ID and look-back window
        /// filled in, and the rule's name then picks how the events are judged. Several calls run
        /// at once for the same process, so writes to the findings go under the lock of
        /// entriesToSend.
        /// </summary>
        private void AnalyzeProcessForRule(ProcessData processData, JToken rule, bool isScriptProcess, int analysisInterval)
        {
            try
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, $"\t\"{rule["name"]}\" rule will be applied.", isDebugEnabled);
                // flag means the rule matched; flag2, flag3 and flag4 mark a malicious, a risky
                // and an uncategorised domain from the DNS rule, each tied to its own global kill
                // switch.
                bool flag = false;
                bool flag2 = false;
                bool flag3 = false;
                bool flag4 = false;
                // Events that back the match; each one becomes its own finding later.
                JArray jArray = new JArray();
                JObject jObject = (JObject)rule;
                // Per-rule switches count only as the text "1".
                bool flag5 = jObject["terminate_if_matched"]?.ToString() == "1";
                bool flag6 = jObject["terminate_if_malicious_traffic"]?.ToString() == "1";
                if (jObject["script_analysis"]?.ToString() == "1")
                {
                    // The script check needs a known parent and a child whose name is in the
                    // script list.
                    if (processData.ParentProcess != null & isScriptProcess)
                    {
                        JArray jArray2 = new JArray();
                        try
                        {
                            jArray2 = jObject["risky_command_lines"] as JArray;
                        }
                        catch
                        {
                        }

                        if (jArray2?.Count > 0)
                        {
                            // Case-insensitive substring test: an entry "-enc" matches a command
                            // line that contains "-EncodedCommand". A missing or empty list makes
                            // every such script child a match.
                            if (jArray2.Where((JToken riskyCommandLine) => !StringUtils.pXQg6vAhby(processData.MainProcess.CommandLine) && processData.MainProcess.CommandLine.ToLower().Contains(riskyCommandLine.ToString().ToLower())).FirstOrDefault() != null)
                            {
                                flag = true;
                            }
                        }
                        else
                        {
                            flag = true;
                        }
                    }
                }
                else
                {
                    // query goes through ExpressionFormatter.asVr1GvXdX before the placeholders
                    // are filled, while xpath_query is used as written. With neither, the filter
                    // stays empty and the rule cannot match.
                    string text = jObject["query"]?.ToString();
                    string text2 = jObject["xpath_query"]?.ToString();
                    string text3 = null;
                    if (!StringUtils.pXQg6vAhby(text))
                    {
                        // Placeholders are swapped for plain text, so the rule text must already
                        // quote them; the path placeholder must be spelled exactly
                        // #{unkown_process_path}, as here, to be filled.
                        string text4 = ExpressionFormatter.asVr1GvXdX(text).Replace("#{wtm_unknown_proc_sysmon_analysis_interval}", analysisInterval.ToString()).Replace("#{unkown_process_path}", processData.MainProcess.Path);
                        text3 = text4.Replace("#{unknown_process_id}", processData.MainProcess.ID.ToString());
                    }
                    else if (!StringUtils.pXQg6vAhby(text2))
                    {
                        string text7 = text2.Replace("#{wtm_unknown_proc_sysmon_analysis_interval}", analysisInterval.ToString()).Replace("#{unkown_process_path}", processData.MainProcess.Path);
                        text3 = text7.Replace("#{unknown_process_id}", processData.MainProcess.ID.ToString());
                    }

                    AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tfilter for sysmon analysis: \"" + text3 + "\".", isDebugEnabled);
                    if (!StringUtils.pXQg6vAhby(text3))
                    {
                        // The filter runs against the Sysmon operational channel, and the helper
                        // returns the matching events as a JSON array.
                        JArray jArray3 = EventLogHelper.ReadEventLogs(LogSource.ThreatMonitoringCollector, "Microsoft-Windows-Sysmon/Operational", text3);
                        AVLog.Log(LogSource.ThreatMonitoringCollector, $"\t\t\"{jArray3.Count}\" logs found.", isDebugEnabled);
                        if (jArray3 != null && jArray3.Count > 0)
                        {
                            string text10 = jObject["name"]?.ToString();
                            // Rules are dispatched by name. User-file, internet-traffic,
                            // network-scan and DNS rules judge their events, and a rule with any
                            // other name matches on the mere presence of events.
                            if (!(text10 == "Process Creates/Deletes User File"))
                            {
                                if (text10 == "Process Creates Network Traffic to Internet")
                                {
                                    int num = 0;
                                    while (num < jArray3.Count)
                                    {
                                        // Only public destinations count. Private, loopback and
                                        // link-local targets do not; anything that fails to parse
                                        // counts as public.
                                        string destinationIp = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, jArray3[num], "DestinationIp", null);
                                        if (IsDestinationIpPublic(destinationIp))
                                        {
                                            AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tfound public destination ip: \"" + destinationIp + "\".", isDebugEnabled);
                                            flag = true;
                                            jArray.Add(CreateEventLogProps(jArray3[num], jObject["name"]?.ToString()));
                                        }

                                        num++;
                                    }
                                }
                                else if (text10 == "Process Executing Network Scan")
                                {
                                    // Three distinct sets are kept: destination addresses,
                                    // destination ports and DNS query names.
                                    HashSet<string> hashSet = new HashSet<string>();
                                    HashSet<string> hashSet2 = new HashSet<string>();
                                    HashSet<string> hashSet3 = new HashSet<string>();
                                    foreach (JToken item in jArray3)
                                    {
                                        // Sysmon event 22 is a DNS query; every other event is
                                        // counted as a connection by its destination address and
                                        // port.
                                        if (item["System"]?["EventID"]?.ToString() == "22")
                                        {
                                            string text11 = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, item, "QueryName", null);
                                            if (!StringUtils.pXQg6vAhby(text11))
                                            {
                                                hashSet3.Add(text11);
                                            }
                                        }
                                        else
                                        {
                                            string text12 = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, item, "DestinationIp", null);
                                            if (!StringUtils.pXQg6vAhby(text12))
                                            {
                                                hashSet.Add(text12);
                                            }

                                            string text13 = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, item, "DestinationPort", null);
                                            if (!StringUtils.pXQg6vAhby(text13))
                                            {
                                                hashSet2.Add(text13);
                                            }
                                        }
                                    }

                                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\t\tunique dns count: \"{hashSet3.Count}\".", isDebugEnabled);
                                    // Only more than the limit counts: with the default 10, eleven
                                    // distinct names match and ten do not. Only the DNS events are
                                    // attached to the finding.
                                    if (hashSet3.Count > permittedDistinctConnections)
                                    {
                                        flag = true;
                                        int i = 0;
                                        for (; i < jArray3.Count; i++)
                                        {
                                            if (jArray3[i]["System"]?["EventID"]?.ToString() == "22")
                                            {
                                                jArray.Add(CreateEventLogProps(jArray3[i], jObject["name"]?.ToString()));
                                            }
                                        }
                                    }

                                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\t\tunique destination ip count: \"{hashSet.Count}\".", isDebugEnabled);
                                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\t\tunique destination port count: \"{hashSet2.Count}\".", isDebugEnabled);
                                    // Either limit can trip, so with the defaults eleven addresses
                                    // or six ports are enough. Only Sysmon event 3 entries are
                                    // attached, even when events with other IDs fed the counts.
                                    if (hashSet.Count > permittedDistinctConnections || hashSet2.Count > permittedDistinctPortConnections)
                                    {
                                        flag = true;
                                        for (int num2 = 0; num2 < jArray3.Count; num2++)
                                        {
                                            if (jArray3[num2]["System"]?["EventID"]?.ToString() == "3")
                                            {
                                                jArray.Add(CreateEventLogProps(jArray3[num2], jObject["name"]?.ToString()));
                                            }
                                        }
                                    }
                                }
                                else if (text10 == "Process Creates Malicious Network Traffic via DNS")
                                {
                                    int num3 = 0;
                                    while (num3 < jArray3.Count)
                                    {
                                        string queryName = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, jArray3[num3], "QueryName", null);
                                        if (!StringUtils.pXQg6vAhby(queryName))
                                        {
                                            // Intel is asked per domain, with the process hash,
                                            // name and path passed along.
                                            JObject domainIntelData = ProcessIntelCache.GetDomainIntelData(queryName, processData.MainProcess.Hash, processData.MainProcess.Name, processData.MainProcess.Path);
                                            if (domainIntelData == null)
                                            {
                                                AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tintel data is null for domain: \"" + queryName + "\".", isDebugEnabled);
                                                // A null answer stops the walk over the remaining
                                                // queries for this process in this pass; events
                                                // already attached stay.
                                                break;
                                            }

                                            // Whitelisted domains are skipped unless
                                            // monitorWhitelistedArtifacts is on; the condition
                                            // reduces to exactly that.
                                            if (monitorWhitelistedArtifacts || (!monitorWhitelistedArtifacts && !(bool)domainIntelData["isWhitelisted"]))
                                            {
                                                string category = domainIntelData["category"].ToString();
                                                // Each list entry is tested for containing the
                                                // category as a substring, so an entry
                                                // "phishing-site" matches the category "phishing".
                                                // Attached events carry a label of their kind, which
                                                // the finding keeps as its matched_rule.
                                                if (maliciousDomainCategories?.Where((JToken s) => s.ToString().Contains(category)).FirstOrDefault() != null)
                                                {
                                                    AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tmalicious domain category matched: domain:\"" + queryName + "\" category:\"" + category + "\".");
                                                    flag = true;
                                                    flag2 = true;
                                                    jArray.Add(CreateEventLogProps(jArray3[num3], "Malicious DNS Request Detected"));
                                                }
                                                else if (riskyDomainCategories?.Where((JToken s) => s.ToString().Contains(category)).FirstOrDefault() != null)
                                                {
                                                    AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\trisky domain category matched: domain:\"" + queryName + "\" category:\"" + category + "\".");
                                                    flag = true;
                                                    flag3 = true;
                                                    jArray.Add(CreateEventLogProps(jArray3[num3], "Risky DNS Request Detected"));
                                                }
                                                else if (unknownDomainCategories?.Where((JToken s) => s.ToString().Contains(category)).FirstOrDefault() != null)
                                                {
                                                    AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tunknown domain category matched: domain:\"" + queryName + "\" category:\"" + category + "\".");
                                                    flag = true;
                                                    flag4 = true;
                                                    jArray.Add(CreateEventLogProps(jArray3[num3], "Uncategorized DNS Request Detected"));
                                                }
                                            }
                                        }

                                        num3++;
                                    }
                                }
                                else
                                {
                                    // A rule of any other name matches whenever its query returns
                                    // events, and every event is attached.
                                    flag = true;
                                    int num4 = 0;
                                    while (num4 < jArray3.Count)
                                    {
                                        jArray.Add(CreateEventLogProps(jArray3[num4], jObject["name"]?.ToString()));
                                        num4++;
                                    }
                                }
                            }
                            else
                            {
                                int num5 = 0;
                                while (num5 < jArray3.Count)
                                {
                                    string targetFilename = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, jArray3[num5], "TargetFilename", null);
                                    // Only writes under the folder above the user profile or under
                                    // the Windows folder count, and not those inside the current
                                    // user's local Temp folder.
                                    if (IsTargetFilenameChangesUserFile(targetFilename))
                                    {
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tuser file change detected: \"" + targetFilename + "\".", isDebugEnabled);
                                        flag = true;
                                        jArray.Add(CreateEventLogProps(jArray3[num5], jObject["name"]?.ToString()));
                                    }

                                    num5++;
                                }
                            }
                        }
                    }
                }

                // A kill follows from three kinds of condition. The rule may ask to terminate on
                // any match, or on malicious traffic when a malicious domain was seen. A global
                // switch may match the kind of domain seen. For example, a risky domain with
                // terminate_if_dns_request_is_risky_except_whitelisted on leads to a kill even
                // when both of the rule's own switches are "0".
                if ((flag && flag5) || (flag2 && flag6) || (flag2 && terminateIfDnsMalicious) || (flag3 && terminateIfDnsRisky) || (flag4 && terminateIfDnsUnknown))
                {
                    flag = true;
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "\tmain process will be killed: \"" + processData.MainProcess.Path + "\".");
                    // The kill comes before the finding is built, so CreateReportEntry records
                    // Terminated or the refusal text.
                    processData.MainProcess.UnknownAnalysis.IsKilled = KillProcessById(processData.MainProcess, out string exMsg);
                    processData.MainProcess.UnknownAnalysis.ExceptionMessageOnKilling = exMsg;
                    // The parent is killed too only when the child is a script process, and the
                    // DNS pass always passes false here.
                    if (isScriptProcess && processData.ParentProcess != null)
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "\tparent process will be killed because its child is script process: \"" + processData.ParentProcess.Path + "\".");
                        // The kill is kept in the parent's own watch entry when it has one, so its
                        // findings say Terminated and it is not killed again; otherwise in its
                        // verdict, or in an empty one when it has none.
                        processData.ParentProcess.UnknownAnalysis = watchedProcesses.FirstOrDefault(w => w.MainProcess.ID == processData.ParentProcess.ID)?.MainProcess.UnknownAnalysis ?? processData.ParentProcess.UnknownAnalysis ?? new ProcessUnknownAnalysis();
                        processData.ParentProcess.UnknownAnalysis.IsKilled = KillProcessById(processData.ParentProcess, out exMsg);
                        processData.ParentProcess.UnknownAnalysis.ExceptionMessageOnKilling = exMsg;
                    }
                }

                if (flag)
                {
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\"" + processData.MainProcess.Path + "\" will be reported.", isDebugEnabled);
                    JObject jObject2 = CreateReportEntry(processData);
                    // The rule's own risk_score, stored as text, not the hash score.
                    jObject2.Add("risk_score", jObject["risk_score"]?.ToString());
                    // The base key is built like that of the default analysis but ends with the
                    // rule _id instead of a rule name.
                    string text14 = (hostname?.ToString() ?? Environment.MachineName) + "_" + processData.MainProcess.Name + "_" + processData.ParentProcess?.Name + "_" + processData.MainProcess.CommandLine + "_" + processData.ParentProcess?.CommandLine + "_" + processData.MainProcess.SigCheckProps?["Signature"]?.ToString() + "_" + processData.ParentProcess?.SigCheckProps?["Signature"]?.ToString() + "_" + processData.MainProcess.Hash + "_" + processData.ParentProcess?.Hash + "_" + processData.MainProcess.Path + "_" + processData.ParentProcess?.Path + "_" + jObject["_id"]?.ToString();
                    if (jArray != null && jArray.Count != 0)
                    {
                        foreach (JToken item2 in jArray)
                        {
                            try
                            {
                                JObject eventEntry = item2 as JObject;
                                if (eventEntry != null)
                                {
                                    // Each event extends the base key with its ID, DNS, address,
                                    // port, registry and file fields. Distinct events thus make
                                    // distinct findings, and the same event seen in overlapping
                                    // windows makes the same one.
                                    string text16 = text14 + "_" + eventEntry["event_id"]?.ToString() + "__" + eventEntry["dns_question_name"]?.ToString() + "__" + eventEntry["dns_resolved_ip"]?.ToString() + "__" + eventEntry["source_ip"]?.ToString() + "__" + eventEntry["destination_ip"]?.ToString() + "__" + eventEntry["destination_port"]?.ToString() + "__" + eventEntry["registry_path"]?.ToString() + "__" + eventEntry["target_file_path"]?.ToString();
                                    // The base entry is merged into the event object. Under the
                                    // library's default null handling, base fields that are null,
                                    // such as those of a missing parent, are not copied, so these
                                    // findings lack those keys rather than holding null.
                                    eventEntry.Merge(jObject2, new JsonMergeSettings
                                    {
                                        MergeArrayHandling = MergeArrayHandling.Concat
                                    });
                                    eventEntry.Add("entry_guid", GuidHelper.infro8ChY5(text16));
                                    // The event's own label, such as a DNS category label, is
                                    // kept; the rule name fills in only when it is absent.
                                    if (!eventEntry.ContainsKey("matched_rule"))
                                    {
                                        eventEntry.Add("matched_rule", jObject["name"]?.ToString());
                                    }

                                    lock (entriesToSend)
                                    {
                                        if (!entryGuids.Contains(eventEntry["entry_guid"]?.ToString()))
                                        {
                                            entryGuids.Add(eventEntry["entry_guid"]?.ToString());
                                            entriesToSend.Add(eventEntry);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, "Collect: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                            }
                        }

                        // With events, only the per-event findings are kept; the base entry itself
                        // is not reported.
                        return;
                    }

                    // With no events, as for a script rule, the base entry is the finding, under
                    // the rule's name.
                    jObject2.Add("matched_rule", jObject["name"]?.ToString());
                    jObject2.Add("entry_guid", GuidHelper.infro8ChY5(text14));
                    lock (entriesToSend)
                    {
                        if (!entryGuids.Contains(jObject2["entry_guid"]?.ToString()))
                        {
                            entryGuids.Add(jObject2["entry_guid"]?.ToString());
                            entriesToSend.Add(jObject2);
                        }
                    }
                }

            }
            catch (Exception ex2)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, $"AnalyzeProcessForRule: error on analyzing process for rule: \"{rule["name"]}\": {ex2.Message}" + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Turns every recent Sysmon event whose Image field holds the unknown-process marker into
        /// a finding not tied to any watched process. The window is unknownImageAnalysisInterval
        /// milliseconds, 900000 by default, while the query repeats every 600 ticks, so windows
        /// overlap and the entry_guid checks drop the repeats.
        /// </summary>
        private void GetSysmonLogsWithUnknownProcessInImageField()
        {
            try
            {
                // The marker's angle brackets are written as XML entities inside the filter text.
                string text = $"*[System[TimeCreated[timediff(@SystemTime) <= {unknownImageAnalysisInterval}]]] and *[EventData[Data[@Name=\"Image\"]=\"&lt;unknown process&gt;\"]]";
                AVLog.Log(LogSource.ThreatMonitoringCollector, "\t\tfilter for unknown process analysis: \"" + text + "\".", isDebugEnabled);
                if (!StringUtils.pXQg6vAhby(text))
                {
                    JArray jArray = EventLogHelper.ReadEventLogs(LogSource.ThreatMonitoringCollector, "Microsoft-Windows-Sysmon/Operational", text);
                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\t\t\"{jArray.Count}\" logs found.", isDebugEnabled);
                    if (jArray != null && jArray.Count > 0)
                    {
                        for (int i = 0; i < jArray.Count; i++)
                        {
                            // Built with the same field set as CreateReportEntry, with process and
                            // parent fields empty, so every finding has one shape.
                            JObject report = new JObject();
                            try
                            {
                                report.Add("asset_guid", assetGuid?.ToString());
                                report.Add("hostname", hostname?.ToString());
                                report.Add("ip_address", ipAddress?.ToString());
                                report.Add("policy_name", policyName);
                                report.Add("process_name", null);
                                report.Add("command_line", null);
                                report.Add("command_line_normalized", null);
                                report.Add("is_signed", 0);
                                report.Add("signed_date", null);
                                report.Add("signature", null);
                                report.Add("signature_status", 0);
                                report.Add("hash_md5", null);
                                report.Add("hash_sha1", null);
                                report.Add("hash_sha256", null);
                                report.Add("file_path", null);
                                report.Add("Image", "<unknown process>");
                                report.Add("parent_process_name", null);
                                report.Add("parent_command_line", null);
                                report.Add("parent_command_line_normalized", null);
                                report.Add("parent_is_signed", 0);
                                report.Add("parent_signed_date", null);
                                report.Add("parent_signature", null);
                                report.Add("parent_signature_status", 0);
                                report.Add("hash_parent_md5", null);
                                report.Add("hash_parent_sha1", null);
                                report.Add("hash_parent_sha256", null);
                                report.Add("parent_file_path", null);
                                report.Add("action", "Logged");
                                report.Add("action_exception", null);
                                report.Add("risk_score", "0");
                                // The merge adds the event fields, including matched_rule; null
                                // event fields are not copied, as with the library default.
                                report.Merge(CreateEventLogProps(jArray[i], "Unknown Process Detected"));
                                // The key is host, rule name and event fields only, so two events
                                // that agree on all of these collapse into one finding.
                                string text2 = (hostname?.ToString() ?? Environment.MachineName) + "_" + report["matched_rule"]?.ToString() + "_" + report["event_id"]?.ToString() + "__" + report["dns_question_name"]?.ToString() + "__" + report["dns_resolved_ip"]?.ToString() + "__" + report["source_ip"]?.ToString() + "__" + report["destination_ip"]?.ToString() + "__" + report["destination_port"]?.ToString() + "__" + report["registry_path"]?.ToString() + "__" + report["target_file_path"]?.ToString();
                                report.Add("entry_guid", GuidHelper.infro8ChY5(text2));
                                // Not locked: this runs on the loop thread while no rule workers
                                // are active.
                                if (!entryGuids.Contains(report["entry_guid"]?.ToString()))
                                {
                                    entryGuids.Add(report["entry_guid"]?.ToString());
                                    entriesToSend.Add(report);
                                }
                            }
                            catch (Exception ex)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetSysmonLogsWithUnknownProcessInImageField: error on creating report entry: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                            }
                        }
                    }
                }

                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetSysmonLogsWithUnknownProcessInImageField -> Getting all sysmon logs with unknown process in image field is done.");
            }
            catch (Exception ex2)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetSysmonLogsWithUnknownProcessInImageField: error: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Builds the common finding body from a process record: host and policy identity, child
        /// and parent names, command lines, signatures, hashes and paths, and the action taken. On
        /// an exception the fields added so far are returned, so a finding may be partial.
        /// </summary>
        private JObject CreateReportEntry(ProcessData processData)
        {
            JObject jObject = new JObject();
            try
            {
                jObject.Add("asset_guid", assetGuid?.ToString());
                jObject.Add("hostname", hostname?.ToString());
                jObject.Add("ip_address", ipAddress?.ToString());
                jObject.Add("policy_name", policyName);
                jObject.Add("process_name", processData.MainProcess.Name);
                jObject.Add("command_line", processData.MainProcess.CommandLine);
                // The normalised command line is the StringUtils.PK9glaQdN7 result, with forward
                // slashes turned into backslashes and surrounding double quotes trimmed.
                string text = StringUtils.PK9glaQdN7(processData.MainProcess.CommandLine?.ToString());
                if (!StringUtils.pXQg6vAhby(text))
                {
                    text = text?.ToString().Replace("/", "\\");
                    text = text?.ToString().Trim("\"".ToCharArray());
                }

                jObject.Add("command_line_normalized", text);
                // A process counts as signed only for the exact text "Signed" under Verified, and
                // the status is 1 only for "Valid"; any other value or missing SigCheck data gives
                // 0.
                jObject.Add("is_signed", (processData.MainProcess.SigCheckProps?["Verified"]?.ToString() == "Signed") ? 1 : 0);
                // The signing date goes through the shared date parser and the JSON time
                // conversion; a missing date is passed in as null.
                jObject.Add("signed_date", DateTimeExt.ToJSONTime(DateTimeHelper.ParseDateString(LogSource.ThreatMonitoringCollector, processData.MainProcess.SigCheckProps?["Signing date"]?.ToString())));
                jObject.Add("signature", processData.MainProcess.SigCheckProps?["Signature"]?.ToString());
                jObject.Add("signature_status", (processData.MainProcess.SigCheckProps?["Signature Status"]?.ToString() == "Valid") ? 1 : 0);
                // MD5 and SHA-1 come from the SigCheck data, while SHA-256 comes from the record's
                // own hash.
                jObject.Add("hash_md5", processData.MainProcess.SigCheckProps?["MD5"]?.ToString());
                jObject.Add("hash_sha1", processData.MainProcess.SigCheckProps?["SHA1"]?.ToString());
                jObject.Add("hash_sha256", processData.MainProcess.Hash);
                jObject.Add("file_path", processData.MainProcess.Path);
                jObject.Add("Image", processData.MainProcess.Path);
                jObject.Add("parent_process_name", processData.ParentProcess?.Name);
                jObject.Add("parent_command_line", processData.ParentProcess?.CommandLine);
                string text2 = StringUtils.PK9glaQdN7(processData.ParentProcess?.CommandLine?.ToString());
                if (!StringUtils.pXQg6vAhby(text2))
                {
                    text2 = text2?.ToString().Replace("/", "\\");
                    text2 = text2?.ToString().Trim("\"".ToCharArray());
                }

                jObject.Add("parent_command_line_normalized", text2);
                jObject.Add("parent_is_signed", (processData.ParentProcess?.SigCheckProps?["Verified"]?.ToString() == "Signed") ? 1 : 0);
                jObject.Add("parent_signed_date", DateTimeExt.ToJSONTime(DateTimeHelper.ParseDateString(LogSource.ThreatMonitoringCollector, processData.ParentProcess?.SigCheckProps?["Signing date"]?.ToString())));
                jObject.Add("parent_signature", processData.ParentProcess?.SigCheckProps?["Signature"]?.ToString());
                jObject.Add("parent_signature_status", (processData.ParentProcess?.SigCheckProps?["Signature Status"]?.ToString() == "Valid") ? 1 : 0);
                jObject.Add("hash_parent_md5", processData.ParentProcess?.SigCheckProps?["MD5"]?.ToString());
                jObject.Add("hash_parent_sha1", processData.ParentProcess?.SigCheckProps?["SHA1"]?.ToString());
                jObject.Add("hash_parent_sha256", processData.ParentProcess?.Hash);
                jObject.Add("parent_file_path", processData.ParentProcess?.Path);
                // The action shows the child only; a parent killed alongside a script child does
                // not show here.
                jObject.Add("action", processData.MainProcess.UnknownAnalysis.IsKilled ? "Terminated" : "Logged");
                jObject.Add("action_exception", processData.MainProcess.UnknownAnalysis.ExceptionMessageOnKilling);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CreateReportEntry: error on creating report entry: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return jObject;
        }

        /// <summary>
        /// Moves the findings buffer to disk. The file's entries whose entry_guid is not already
        /// buffered are read in first, then the file is rewritten with the merged set and the
        /// buffer and entryGuids are cleared. With an empty buffer nothing happens, even if the
        /// file exists.
        /// </summary>
        private void SaveAllEntriesToFile()
        {
            if (entriesToSend.Count > 0)
            {
                // Merging first keeps findings from earlier flushes, or from an earlier run, that
                // still wait for upload.
                if (File.Exists(entriesToSendPath))
                {
                    try
                    {
                        foreach (JToken item in JArray.Parse(File.ReadAllText(entriesToSendPath)))
                        {
                            if (!entryGuids.Contains(item["entry_guid"].ToString()))
                            {
                                entryGuids.Add(item["entry_guid"].ToString());
                                entriesToSend.Add(item);
                            }
                        }

                        // The file is deleted before the rewrite. If writing then fails, the
                        // buffer still holds everything and is written on the next call.
                        File.Delete(entriesToSendPath);
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SaveAllEntriesToFile: error on parsing and deleting saved entries: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }

                try
                {
                    File.WriteAllText(entriesToSendPath, entriesToSend.ToString());
                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\"{entriesToSend.Count}\" entries are saved.");
                    // Buffer and GUIDs are cleared only after a successful write.
                    entriesToSend.Clear();
                    entryGuids.Clear();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex2)
                {
                    AVLog.Log(LogSource.ThreatMonitoringCollector, "SaveAllEntriesToFile: error on writing analysis results to file: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
                }
            }
        }

        /// <summary>
        /// Uploads saved findings in batches of 100 and then the process inventory, writing a local
        /// copy of each. The findings file is deleted only once every batch was delivered, so a
        /// failed upload is retried with the next one.
        /// </summary>
        private async Task<object> SendData()
        {
            JArray jArray = new JArray();
            bool delivered = true;
            try
            {
                // A file that does not parse leaves the list empty, so no findings are sent and
                // the file stays.
                if (File.Exists(entriesToSendPath))
                {
                    try
                    {
                        jArray = JArray.Parse(File.ReadAllText(entriesToSendPath));
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: error on parsing saved entries: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }

                // Findings come only from the file, never from the buffer, so anything not yet
                // flushed waits for a later upload.
                if (jArray.Count > 0)
                {
                    if (!StringUtils.pXQg6vAhby(url))
                    {
                        // The findings are split into batches of 100, so 250 findings give batches
                        // of 100, 100 and 50.
                        List<List<JObject>> list = new List<List<JObject>>();
                        List<JObject> list2 = new List<JObject>();
                        using (IEnumerator<JToken> enumerator = jArray.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                // Each saved finding must be a JSON object. The cast throws
                                // otherwise, and the outer catch ends this upload with the file
                                // kept.
                                JObject jObject = (JObject)enumerator.Current;
                                list2.Add(jObject);
                                if (list2.Count >= 100)
                                {
                                    list.Add(list2);
                                    list2 = new List<JObject>();
                                }
                            }
                        }

                        if (list2.Count > 0)
                        {
                            list.Add(list2);
                        }

                        // With from_agent off, or an empty URL, no batch is posted, delivered
                        // stays true and the file is still deleted below, leaving the findings
                        // only in the local results copy.
                        if (fromAgent)
                        {
                            foreach (List<JObject> current in list)
                            {
                                try
                                {
                                    JObject jObject2 = new JObject();
                                    jObject2.Add("cmd", "send_data_threat_monitoring_results");
                                    jObject2.Add("entries", new JArray(current));
                                    // POST answers null when the batch did not reach the server.
                                    if (await APIClient.POST(url, jObject2) != null)
                                    {
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, $"SendData -> Sent entries: {current.Count}");
                                    }
                                    else
                                    {
                                        delivered = false;
                                        AVLog.Log(LogSource.ThreatMonitoringCollector, $"SendData: error: {current.Count} entries were not delivered and stay saved.");
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    delivered = false;
                                    AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: error: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
                                }
                            }
                        }
                    }
                    else
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData -> Url is null or empty. Data sending skipped.");
                    }

                    // When one batch fails, the whole file stays, so batches that did get through
                    // are posted again next time.
                    if (delivered)
                    {
                        File.Delete(entriesToSendPath);
                    }

                    // The local copy is overwritten on each upload, so it holds only the latest
                    // set read from the file.
                    string text = Path.Combine(agentDir, "files\\analysis\\Threat_Monitoring_Collector_Results.txt");
                    if (!StringUtils.pXQg6vAhby(text))
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData -> Saving entries...");
                        try
                        {
                            FileInfo fileInfo = new FileInfo(text);
                            fileInfo.Directory.Create();
                            File.WriteAllText(text, new JArray(jArray).ToString(Formatting.Indented));
                            AVLog.Log(LogSource.ThreatMonitoringCollector, $"SendData -> Saved entries: {jArray.Count}");
                        }
                        catch (Exception ex3)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: Error: " + ex3.Message + ((ex3.InnerException != null) ? ("\n\tinner message: " + ex3.InnerException.Message) : "") + "\n\tstack trace: " + ex3.StackTrace);
                        }
                    }
                    else
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData -> ResultsPath is null or empty. Data saving skipped.");
                    }

                    jArray.Clear();
                }

                // The inventory file is not deleted here, so each upload resends every record
                // saved since setup together with the new ones.
                if (File.Exists(processPropertiesPath))
                {
                    try
                    {
                        // jArray is empty at this point and is reused for the inventory; a failed
                        // parse leaves it empty, and then nothing is posted.
                        jArray = JArray.Parse(File.ReadAllText(processPropertiesPath));
                    }
                    catch (Exception ex4)
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: error on parsing and deleting saved process entries: " + ex4.Message + ((ex4.InnerException != null) ? ("\n\tinner message: " + ex4.InnerException.Message) : "") + "\n\tstack trace: " + ex4.StackTrace);
                    }

                    if (jArray.Count > 0)
                    {
                        // The inventory travels as compact JSON, UTF-8 encoded and then Base64,
                        // under processes, with the asset GUID as device_id; this part is posted
                        // whatever from_agent says.
                        string s = JsonConvert.SerializeObject(jArray, Formatting.None);
                        string processesData = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                        try
                        {
                            JObject jObject3 = new JObject();
                            jObject3.Add("processes", processesData);
                            jObject3.Add("device_id", assetGuid);
                            JObject jObject4 = new JObject();
                            jObject4.Add("cmd", "send_data_win_autoruns_deep");
                            jObject4.Add("content", jObject3);
                            // POST answers null when the inventory did not reach the server.
                            if (await APIClient.POST(url, jObject4) != null)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, $"SendData -> Sent process entries: {jArray.Count}");
                            }
                        }
                        catch (Exception ex5)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: error on sending process data: " + ex5.Message + ((ex5.InnerException != null) ? ("\n\tinner message: " + ex5.InnerException.Message) : "") + "\n\tstack trace: " + ex5.StackTrace);
                        }

                        string text2 = Path.Combine(agentDir, "files\\analysis\\Threat_Monitoring_Collected_Process_Properties_Result.txt");
                        if (!StringUtils.pXQg6vAhby(text2))
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData -> Saving process entries...");
                            try
                            {
                                FileInfo fileInfo2 = new FileInfo(text2);
                                fileInfo2.Directory.Create();
                                File.WriteAllText(text2, new JArray(jArray).ToString(Formatting.Indented));
                                AVLog.Log(LogSource.ThreatMonitoringCollector, $"SendData -> Saved process entries: {jArray.Count}");
                            }
                            catch (Exception ex6)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: Error on saving process entries: " + ex6.Message + ((ex6.InnerException != null) ? ("\n\tinner message: " + ex6.InnerException.Message) : "") + "\n\tstack trace: " + ex6.StackTrace);
                            }
                        }
                        else
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData -> ResultsPath is null or empty. Data saving skipped.");
                        }

                        jArray.Clear();
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                jArray = null;
            }
            catch (Exception ex7)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "SendData: Error: " + ex7.Message + ((ex7.InnerException != null) ? ("\n\tinner message: " + ex7.InnerException.Message) : "") + "\n\tstack trace: " + ex7.StackTrace);
            }

            return 0;
        }

        /// <summary>
        /// Builds a verdict for one process. Any trust or exclusion match ends it early with every
        /// intel field false, so such a process is never watched or killed by hash. Otherwise hash
        /// intel decides: the process is watched when malicious, unknown or scored 70 or more,
        /// unless it is whitelisted while monitorWhitelistedArtifacts is off. A score of 69 that is
        /// neither malicious nor unknown is not watched, and a null intel answer or an error leaves
        /// all fields false.
        /// </summary>
        private ProcessUnknownAnalysis CheckProcessForUnknownAnalysis(ProcessProperties process, bool isParentProcess)
        {
            ProcessUnknownAnalysis processUnknownAnalysis = new ProcessUnknownAnalysis();
            try
            {
                processUnknownAnalysis.IsTrustedBySigner = CheckIfProcessTrustedBySigner(process.Path, process.SigCheckProps?["Signature"]?.ToString(), isParentProcess);
                processUnknownAnalysis.IsTrustedByPath = CheckIfProcessTrustedByPath(process.Path, isParentProcess);
                processUnknownAnalysis.IsTrustedByCommandLine = CheckIfProcessTrustedByCommandLine(process.CommandLine);
                processUnknownAnalysis.IsExcludedByName = CheckIfProcessExcludedByName(process.Name);
                processUnknownAnalysis.IsExcludedByPath = CheckIfProcessExcludedByPath(process.Path);
                if (!processUnknownAnalysis.IsTrustedBySigner && !processUnknownAnalysis.IsTrustedByPath && !processUnknownAnalysis.IsTrustedByCommandLine && !processUnknownAnalysis.IsExcludedByName && !processUnknownAnalysis.IsExcludedByPath)
                {
                    JObject jObject = ProcessIntelCache.GetHashIntelData(process.Hash, process.Name, process.Path);
                    if (jObject != null)
                    {
                        // The flags are true only for the text "true" in any letter case.
                        processUnknownAnalysis.IsMalicious = (jObject["isMalicious"]?.ToString()?.ToLower()?.Trim() == "true");
                        processUnknownAnalysis.IsUnknown = (jObject["isUnknown"]?.ToString()?.ToLower()?.Trim() == "true");
                        processUnknownAnalysis.IsWhiteListed = (jObject["isWhitelisted"]?.ToString()?.ToLower()?.Trim() == "true");
                        // An unparsable score counts as 0.
                        int.TryParse(jObject["riskScore"]?.ToString(), out int result);
                        processUnknownAnalysis.RiskScore = result;
                        if ((monitorWhitelistedArtifacts || (!monitorWhitelistedArtifacts && !processUnknownAnalysis.IsWhiteListed)) && (processUnknownAnalysis.IsMalicious || processUnknownAnalysis.IsUnknown || processUnknownAnalysis.RiskScore >= 70))
                        {
                            processUnknownAnalysis.WillBeWatched = true;
                        }

                        // This test ignores monitorWhitelistedArtifacts: a whitelisted hash is
                        // never marked for termination, even when it is watched.
                        if (processUnknownAnalysis.IsMalicious && terminateIfHashMalicious && !processUnknownAnalysis.IsWhiteListed)
                        {
                            processUnknownAnalysis.WillBeTerminated = true;
                        }
                    }
                }
                else
                {
                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"ThreadCollection -> \"{process.Name}\" named process is trusted: by signer: \"{processUnknownAnalysis.IsTrustedBySigner}\", by path: \"{processUnknownAnalysis.IsTrustedByPath}\", by command line: \"{processUnknownAnalysis.IsTrustedByCommandLine}\"", isDebugEnabled);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckProcessForUnknownAnalysis: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return processUnknownAnalysis;
        }

        /// <summary>
        /// True when the SigCheck signature equals an entry of the child or the parent signer list,
        /// letter case included. A parent at the explorer path, compared in lower case, is never
        /// trusted by signer, so a script it starts is judged on the other checks. No signature or
        /// an empty list gives false.
        /// </summary>
        private bool CheckIfProcessTrustedBySigner(string processPath, string signature, bool isParentProcess)
        {
            try
            {
                string[] list = new string[1]
                {
                    "c:\\windows\\explorer.exe"
                };
                if (!StringUtils.pXQg6vAhby(signature) && !(isParentProcess && list.Any((string x) => x.Equals(processPath.ToLower()))))
                {
                    JArray jArray = (isParentProcess ? trustedParentProcessSigners : trustedProcessSigners);
                    if (jArray != null && jArray.Count != 0)
                    {
                        return jArray.Any((JToken x) => x.ToString().Equals(signature));
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessTrustedBySigner: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Each entry has its environment variables expanded and becomes a case-insensitive pattern
        /// in which * is any run of characters and ? is one character. The pattern is anchored only
        /// at its start and tested against the full path, so "C:\Tools\*" matches both
        /// "C:\Tools\a.exe" and "C:\Tools\sub\b.exe".
        /// </summary>
        private bool CheckIfProcessTrustedByPath(string processPath, bool isParentProcess)
        {
            try
            {
                if (!StringUtils.pXQg6vAhby(processPath))
                {
                    JArray jArray = (isParentProcess ? trustedParentProcessPaths : trustedProcessPaths);
                    if (jArray != null && jArray.Count != 0)
                    {
                        foreach (JToken item in jArray)
                        {
                            string pattern = "^" + Regex.Escape(Environment.ExpandEnvironmentVariables(item.ToString())).Replace("\\*", ".*").Replace("\\?", ".");
                            if (Regex.IsMatch(Path.GetFullPath(processPath), pattern, RegexOptions.IgnoreCase))
                            {
                                return true;
                            }
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessTrustedByPath: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Used in the verdict for a child and for a script child's parent; the inventory repeats
        /// the same pattern test to keep excluded names out of processEntries.
        /// </summary>
        private bool CheckIfProcessExcludedByName(string processName)
        {
            try
            {
                if (!StringUtils.pXQg6vAhby(processName))
                {
                    if (excludedProcessNames != null && excludedProcessNames.Count != 0)
                    {
                        foreach (JToken item in excludedProcessNames)
                        {
                            // The entry must match the whole name, letter case aside. Its * stands
                            // for any run of characters, as in the path lists, so "backup*" matches
                            // "backup-agent.exe" while "svchost.exe" matches only itself.
                            string pattern = "^" + Regex.Escape(item.ToString()).Replace("\\*", ".*") + "$";
                            if (Regex.IsMatch(processName, pattern, RegexOptions.IgnoreCase))
                            {
                                return true;
                            }
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessExcludedByName: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Uses the same start-anchored pattern as the trusted-path test, but with a single list
        /// that applies to child and parent alike.
        /// </summary>
        private bool CheckIfProcessExcludedByPath(string processPath)
        {
            try
            {
                if (!StringUtils.pXQg6vAhby(processPath))
                {
                    if (excludedProcessPaths != null && excludedProcessPaths.Count != 0)
                    {
                        foreach (JToken item in excludedProcessPaths)
                        {
                            string pattern = "^" + Regex.Escape(Environment.ExpandEnvironmentVariables(item.ToString())).Replace("\\*", ".*").Replace("\\?", ".");
                            if (Regex.IsMatch(Path.GetFullPath(processPath), pattern, RegexOptions.IgnoreCase))
                            {
                                return true;
                            }
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessTrustedByPath: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// The whole command line must equal an entry exactly, letter case and spacing included, so
        /// one extra space is enough to lose trust.
        /// </summary>
        private bool CheckIfProcessTrustedByCommandLine(string commandLine)
        {
            try
            {
                if (!StringUtils.pXQg6vAhby(commandLine))
                {
                    if (trustedCommandLines != null && trustedCommandLines.Count != 0)
                    {
                        return trustedCommandLines.Any((JToken s) => s.ToString().Equals(commandLine));
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessTrustedByCommandLine: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive name match: an entry "powershell.exe" does not match
        /// "PowerShell.exe".
        /// </summary>
        private bool CheckIfProcessIsScriptProcess(string processName)
        {
            try
            {
                if (!StringUtils.pXQg6vAhby(processName))
                {
                    if (scriptProcessNames != null && scriptProcessNames.Count != 0)
                    {
                        return scriptProcessNames.Any((JToken s) => s.ToString().Equals(processName));
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CheckIfProcessIsScriptProcess: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// True for a path that starts with the folder above the current user profile or with the
        /// Windows folder, unless it contains the current user's local Temp folder. Both tests are
        /// case-sensitive, and because the first root sits above this user's profile, writes into
        /// another user's profile count too.
        /// </summary>
        private bool IsTargetFilenameChangesUserFile(string filename)
        {
            bool result = false;
            try
            {
                string[] array = new string[2]
                {
                    Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                };
                string[] array2 = new string[1]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")
                };
                result = !StringUtils.pXQg6vAhby(filename) && array.Any((string x) => filename.StartsWith(x)) && array2.Any((string x) => !filename.Contains(x));
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "IsTargetFilenameChangesUserFile: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }

        private bool IsDestinationIpPublic(string destinationIp)
        {
            // Any address outside the private, loopback and link-local ranges below counts as
            // public, and so does any input that fails to parse.
            bool result = true;
            // Ranges are written in CIDR form for IpRange.IsInRange; the IPv6 loopback is given as
            // a bare address.
            List<string> list = new List<string>
            {
                "10.0.0.0/8",
                "172.16.0.0/12",
                "192.168.0.0/16",
                "127.0.0.0/8",
                "169.254.0.0/16",
                "::1",
                "fe80::/10",
                "fc00::/7"
            };
            try
            {
                // Parse throws on null or on text that is not an address; the catch logs it, and
                // the default result stands.
                IPAddress address = IPAddress.Parse(destinationIp);
                foreach (string item in list)
                {
                    if (IpRange.IsInRange(address, item))
                    {
                        result = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "IsDestinationIpPublic: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Terminates a process the host lists (IsHostProcess) unless it is signed as Microsoft
        /// Windows or lies under a protected path. Returns true only when Kill was called, now or on
        /// an earlier pass (a terminated process is not killed again), and explains a refusal or a
        /// failure through exceptionMessage.
        /// </summary>
        private bool KillProcessById(ProcessProperties process, out string exceptionMessage)
        {
            bool result = false;
            exceptionMessage = null;
            if (process.UnknownAnalysis?.IsKilled == true)
            {
                return true;
            }

            // Protected signers, compared with the SigCheck Signature regardless of letter case.
            string[] list = new string[2]
            {
                "Microsoft Windows",
                "Microsoft Windows Publisher"
            };
            // Protected paths, matched as case-insensitive prefixes of the full process path, so
            // anything under System32 is spared.
            string[] array = new string[3]
            {
                "C:\\Windows\\System32",
                "C:\\ProgramData\\Microsoft\\WindowsDefender\\Platform",
                "C:\\Windows\\explorer.exe"
            };
            try
            {
                bool num = list.Any((string s) => s.Equals(process.SigCheckProps?["Signature"]?.ToString(), StringComparison.OrdinalIgnoreCase));
                bool flag = false;
                string[] array2 = array;
                foreach (string path in array2)
                {
                    string pattern = "^" + Regex.Escape(Environment.ExpandEnvironmentVariables(path.ToString())).Replace("\\*", ".*").Replace("\\?", ".");
                    flag = Regex.IsMatch(Path.GetFullPath(process.Path), pattern, RegexOptions.IgnoreCase);
                    if (flag)
                    {
                        break;
                    }
                }

                // Checks run in this order: a process the host does not list is refused first, and
                // one with neither protection is killed. A process that is both signed and on a
                // protected path reports its signature.
                if (!IsHostProcess((int)process.ID))
                {
                    exceptionMessage = "Process cannot be killed because the host does not list it: " + process.ID;
                }
                else if (!num && !flag)
                {
                    // GetProcessById throws if the process has already exited; the catch then
                    // returns false with the exception text as the message.
                    Process.GetProcessById((int)process.ID)?.Kill();
                    result = true;
                }
                else if (num)
                {
                    exceptionMessage = "Process cannot be killed because of its signature: " + process.SigCheckProps?["Signature"]?.ToString();
                }
                else if (flag)
                {
                    exceptionMessage = "Process cannot be killed because of its path: " + process.Path;
                }
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
                AVLog.Log(LogSource.ThreatMonitoringCollector, "KillProcessById: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// The processes the host lists as Win32_Process instances, other than ID 0 and this job's
        /// own process. Only these are looked at, looked up as parents or terminated.
        /// </summary>
        private static HashSet<int> HostProcessIds()
        {
            // Runs a full WMI query on every call, and IsHostProcess calls it anew each time, so
            // each parent lookup and each kill check costs one enumeration.
            HashSet<int> ids = new HashSet<int>(new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process").Get().Cast<ManagementObject>().Select(o => Convert.ToInt32(o["ProcessId"])));
            ids.Remove(0);
            ids.Remove(Environment.ProcessId);
            return ids;
        }

        private static bool IsHostProcess(int processId) => HostProcessIds().Contains(processId);

        /// <summary>
        /// Logs this process's private working set in kilobytes: the counter gives bytes, which are
        /// divided by 1024, so 52428800 bytes logs 51200.
        /// </summary>
        private void LogRAMUsage()
        {
            try
            {
                PerformanceCounter performanceCounter = new PerformanceCounter("Process", "Working Set - Private", Process.GetCurrentProcess().ProcessName, readOnly: true);
                AVLog.Log(LogSource.ThreatMonitoringCollector, "collector memory consumption: " + (Convert.ToInt32(performanceCounter.NextValue()) / 1024).ToString());
                performanceCounter.Close();
                performanceCounter.Dispose();
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "LogRAMUsage: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Flattens one Sysmon event into the fields that findings use, each one null when the
        /// event lacks it. On an exception the fields added so far are returned.
        /// </summary>
        private JObject CreateEventLogProps(JToken eventLog, string matchedRule)
        {
            JObject jObject = new JObject();
            try
            {
                jObject.Add("matched_rule", matchedRule);
                jObject.Add("event_id", eventLog["System"]?["EventID"]?.ToString());
                jObject.Add("dns_question_name", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "QueryName", null));
                string text = EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "QueryResults", null);
                if (text != null)
                {
                    // Takes the first dotted group of four one-to-three-digit numbers from the
                    // query results; results without such a group give null.
                    Match match = Regex.Match(text, "\\b(?:\\d{1,3}\\.){3}\\d{1,3}\\b");
                    jObject.Add("dns_resolved_ip", match.Success ? match.Value : null);
                }
                else
                {
                    jObject.Add("dns_resolved_ip", text);
                }

                jObject.Add("source_ip", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "SourceIp", null));
                jObject.Add("destination_ip", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "DestinationIp", null));
                jObject.Add("destination_port", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "DestinationPort", null));
                jObject.Add("target_file_path", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "TargetFilename", null));
                string value;
                if (StringUtils.pXQg6vAhby(jObject["registry_path"]?.ToString()))
                {
                    value = null;
                }
                else
                {
                    value = Path.GetFileNameWithoutExtension(jObject?["target_file_path"]?.ToString());
                }

                jObject.Add("target_process_name", value);
                jObject.Add("registry_path", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "TargetObject", null));
                // The registry key is the path up to its last backslash, so
                // HKLM\Software\Run\Entry gives HKLM\Software\Run. A path with no backslash makes
                // Substring throw, and the catch returns the object without registry_key and the
                // fields after it.
                jObject.Add("registry_key", StringUtils.pXQg6vAhby(jObject["registry_path"]?.ToString()) ? null : jObject["registry_path"].ToString().Substring(0, jObject["registry_path"].ToString().LastIndexOf('\\')));
                jObject.Add("registry_value", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "Details", null));
                jObject.Add("protocol", EventLogHelper.GetPropertyValueFromLog(LogSource.ThreatMonitoringCollector, eventLog, "Protocol", null));
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CreateEventLogProps: error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return jObject;
        }

        /// <summary>
        /// Builds one inventory record for a drained process and queues it twice: in processEntries
        /// with a duplicate check and with excluded names left out, and in processPropertiesCache
        /// always. A record with no hash is dropped at once, and so is one whose file version
        /// cannot be read, since that exception ends the method before either queue.
        /// </summary>
        private void GetProcessPropertiesForProcessCollection(ProcessData processData)
        {
            try
            {
                JObject jObject = new JObject();
                jObject["hash_sha256"] = processData.MainProcess.Hash;
                if (StringUtils.pXQg6vAhby(jObject["hash_sha256"]?.ToString()))
                {
                    return;
                }

                jObject["device_id"] = assetGuid;
                jObject["ps_computer_name"] = hostname;
                jObject["hostname"] = hostname;
                jObject["process_name"] = processData.MainProcess.Name;
                jObject["file_path"] = processData.MainProcess.Path;
                // Normalised paths and command lines come from StringUtils.PK9glaQdN7, and the raw
                // command line first goes through StringUtils.I9cgqaojsn.
                jObject["file_path_normalized"] = StringUtils.PK9glaQdN7(jObject["file_path"]?.ToString());
                jObject["command_line"] = StringUtils.I9cgqaojsn(processData.MainProcess.CommandLine);
                jObject["command_line_normalized"] = StringUtils.PK9glaQdN7(jObject["command_line"]?.ToString());
                // When there is no path but there is a command line, the command line stands in as
                // the path and as the Image.
                if (StringUtils.pXQg6vAhby(jObject["file_path"]?.ToString()) && !StringUtils.pXQg6vAhby(jObject["command_line"]?.ToString()))
                {
                    jObject["file_path"] = jObject["command_line"]?.ToString();
                    jObject["file_path_normalized"] = StringUtils.PK9glaQdN7(jObject["command_line"]?.ToString());
                }

                jObject["Image"] = jObject["file_path"];
                jObject["process_id"] = processData.MainProcess.ID;
                jObject["description"] = null;
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(processData.MainProcess.Path);
                jObject["file_version"] = versionInfo.FileVersion;
                jObject["product_version"] = versionInfo.ProductVersion;
                jObject["company"] = versionInfo.CompanyName;
                jObject["original_file_name"] = versionInfo.OriginalFilename;
                jObject["username"] = username;
                // Filled from UserInfoHelper.GetUserSID for the configured user name, the same for
                // every record of the run.
                jObject["logon_guid"] = UserInfoHelper.GetUserSID(username);
                jObject["logon_id"] = null;
                jObject["terminal_session_id"] = processData.MainProcess.SessionID;
                jObject["integrity_level"] = null;
                jObject["parent_process_guid"] = null;
                jObject["parent_process_id"] = processData.ParentProcess?.ID;
                jObject["parent_process_name"] = processData.ParentProcess?.Name;
                jObject["parent_file_path"] = processData.ParentProcess?.Path;
                jObject["parent_file_path_normalized"] = StringUtils.PK9glaQdN7(jObject["parent_file_path"]?.ToString());
                jObject["parent_command_line"] = StringUtils.I9cgqaojsn(processData.ParentProcess?.CommandLine);
                jObject["parent_command_line_normalized"] = StringUtils.PK9glaQdN7(jObject["parent_command_line"]?.ToString());
                jObject["parent_current_directory"] = null;
                jObject["parent_current_directory_normalized"] = StringUtils.PK9glaQdN7(jObject["parent_current_directory"].ToString());
                jObject["parent_username"] = StringUtils.cJAg5IFrgx(Environment.UserName, false);
                jObject["current_directory"] = null;
                jObject["current_directory_normalized"] = StringUtils.PK9glaQdN7(jObject["current_directory"]?.ToString());
                jObject["signature_status"] = 0;
                jObject["signature"] = null;
                jObject["signature_dn"] = null;
                jObject["is_signed"] = 0;
                // Signature fields keep their unsigned defaults unless the cached status is
                // "valid" in any letter case; then the DN and the signature are filled in too.
                string text = CacheManager.GetSignatureValue(processData.MainProcess.Path?.ToLower(), SignatureValueType.Status);
                string text2 = CacheManager.GetSignatureValue(processData.MainProcess.Path?.ToLower(), SignatureValueType.DN);
                string text3 = CacheManager.GetSignatureValue(processData.MainProcess.Path?.ToLower(), SignatureValueType.Signature);
                if (!StringUtils.pXQg6vAhby(text) && text.ToLower() == "valid")
                {
                    jObject["signature_status"] = 1;
                    jObject["is_signed"] = 1;
                    jObject["signature_dn"] = text2;
                    jObject["signature"] = text3;
                }

                jObject["hash_md5"] = processData.MainProcess.SigCheckProps?["MD5"]?.ToString();
                jObject["hash_sha256"] = processData.MainProcess.Hash;
                jObject["hash_sha1"] = processData.MainProcess.SigCheckProps?["SHA1"]?.ToString();
                // The key is host, device, process and parent names, signature and lower-case
                // hash, so one binary under the same parent and signature makes a single record
                // however often it starts.
                string text4 = jObject["hostname"]?.ToString() + "_" + jObject["device_id"]?.ToString() + "_" + jObject["process_name"]?.ToString() + "_" + jObject["parent_process_name"]?.ToString() + "_" + jObject["signature"]?.ToString() + "_" + (jObject["hash_sha256"]?.ToString() ?? "").ToLower();
                jObject["entry_guid"] = GuidHelper.infro8ChY5(text4);
                bool flag = false;
                // Excluded names are tested with the same whole-name pattern as in
                // CheckIfProcessExcludedByName.
                foreach (JToken item in excludedProcessNames ?? new JArray())
                {
                    string pattern = "^" + Regex.Escape(item.ToString()).Replace("\\*", ".*") + "$";
                    flag = Regex.IsMatch(processData.MainProcess.Name, pattern, RegexOptions.IgnoreCase);
                    if (flag)
                    {
                        break;
                    }
                }

                if (!flag && !processEntryGuids.Contains(jObject["entry_guid"]?.ToString()))
                {
                    processEntryGuids.Add(jObject["entry_guid"]?.ToString());
                    processEntries.Add(jObject);
                }

                // The cache gets every record, duplicates and excluded names included.
                processPropertiesCache.Add(jObject);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "GetProcessPropertiesForProcessCollection: Error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Moves processEntries to the inventory file the same way findings are saved: it merges
        /// the file's entries whose GUID is not buffered, then deletes, rewrites and clears.
        /// Because the file is deleted only at setup, it collects every unique record of the run.
        /// </summary>
        private void SaveProcessEntries()
        {
            try
            {
                if (processEntries.Count > 0)
                {
                    try
                    {
                        if (File.Exists(processPropertiesPath))
                        {
                            try
                            {
                                foreach (JToken item in JArray.Parse(File.ReadAllText(processPropertiesPath)))
                                {
                                    if (!processEntryGuids.Contains(item["entry_guid"].ToString()))
                                    {
                                        processEntryGuids.Add(item["entry_guid"].ToString());
                                        processEntries.Add(item);
                                    }
                                }

                                File.Delete(processPropertiesPath);
                            }
                            catch (Exception ex)
                            {
                                AVLog.Log(LogSource.ThreatMonitoringCollector, "SaveProcessEntries: error on parsing and deleting saved process entries: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                            }
                        }

                        // Buffer and GUIDs are cleared only after the write succeeded.
                        File.WriteAllText(processPropertiesPath, JsonConvert.SerializeObject(processEntries, Formatting.None));
                        AVLog.Log(LogSource.ThreatMonitoringCollector, $"\"{processEntries.Count}\" process entries are saved.");
                        processEntries.Clear();
                        processEntryGuids.Clear();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    catch (Exception ex2)
                    {
                        AVLog.Log(LogSource.ThreatMonitoringCollector, "SaveProcessEntries: error on writing analysis results to file: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
                    }
                }
            }
            catch (Exception ex3)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "SaveProcessEntries: Error: " + ex3.Message + ((ex3.InnerException != null) ? ("\n\tinner message: " + ex3.InnerException.Message) : "") + "\n\tstack trace: " + ex3.StackTrace);
            }
        }

        /// <summary>
        /// Appends the cache buffer to the cache file: the file is read, all of its records are
        /// added, and the file is rewritten. No GUID test applies, so the file grows with each
        /// flush.
        /// </summary>
        private void CacheProcessProperties()
        {
            try
            {
                if (processPropertiesCache.Count > 0)
                {
                    if (File.Exists(processInfoCachePath))
                    {
                        try
                        {
                            foreach (JToken item in JArray.Parse(File.ReadAllText(processInfoCachePath)))
                            {
                                processPropertiesCache.Add(item);
                            }

                            File.Delete(processInfoCachePath);
                        }
                        catch (Exception ex)
                        {
                            AVLog.Log(LogSource.ThreatMonitoringCollector, "CacheProcessProperties: error on parsing and deleting saved process entries: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }

                    File.WriteAllText(processInfoCachePath, JsonConvert.SerializeObject(processPropertiesCache, Formatting.None));
                    AVLog.Log(LogSource.ThreatMonitoringCollector, $"\"{processPropertiesCache.Count}\" process entries are saved.");
                    processPropertiesCache.Clear();
                    processPropertiesCacheGuids.Clear();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception ex2)
            {
                AVLog.Log(LogSource.ThreatMonitoringCollector, "CacheProcessProperties: Error: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
            }
        }

        /// <summary>
        /// Creates the containers that every method assumes are non-null and sets the same defaults
        /// setup falls back to, so the intervals have values even if setup stops early. The cache
        /// path sits under ProgramData, independent of agent_dir.
        /// </summary>
        public ThreatMonitoringCollector()
        {
            collectedProcesses = new List<ProcessData>();
            watchedProcesses = new List<ProcessData>();
            entriesToSend = new JArray();
            entryGuids = new List<string>();
            processEntries = new JArray();
            processEntryGuids = new List<string>();
            processPropertiesCache = new JArray();
            processPropertiesCacheGuids = new List<string>();
            dataUploadInterval = 5;
            sysmonQueryInterval = 60;
            sysmonAnalysisInterval = 600;
            hashRequeryInterval = 240;
            permittedDistinctConnections = 10;
            permittedDistinctPortConnections = 5;
            dnsQueryInterval = 30;
            dnsAnalysisInterval = 300;
            unknownImageQueryInterval = 600;
            unknownImageAnalysisInterval = 900;
            processInfoCachePath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\process_info_cache.json");
        }
    }
}
