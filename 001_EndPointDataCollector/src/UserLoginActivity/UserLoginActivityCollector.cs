/*
 * Tracks the machine's user session state from one run to the next and reports each change as an
 * activity entry. Each run holds a named mutex, reads the last saved state from a JSON file under
 * ProgramData, and works out the current situation from recent Security and System event log
 * entries, the user name reported through PowerShell and whether a logonui process is running.
 * RunAsync compares the old and new situations and reports zero or more entries through SendData,
 * such as shutdown, logoff, start and login after a reboot. Each entry is posted to an API when
 * the run comes from the agent, and is also written to a results file. The last state assigned is
 * then saved with a fresh LogTime, and the next run starts from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using EndPointDataCollector.Helpers;

namespace UserLoginActivity
{
    /// <summary>
    /// One instance handles one run. The config fields and saved_entries are filled during RunAsync
    /// and then read by SendData, so SendData must not be called before RunAsync has parsed its
    /// input.
    /// </summary>
    internal class UserLoginActivityCollector : AnalysisTaskBase
    {
        private Log log;

        //Config data, assigned on Run method and in the constructor
        private string asset_guid;
        private string api_url;
        private string results_path;
        private string hostname;
        private string username;
        private string ip_address;
        private bool from_agent;
        private string settings_path;
        // The entries this run sent: the results file holds them all.
        private JArray saved_entries = new JArray();

        /// <summary>
        /// Environment.TickCount64 counts milliseconds since the system started. GetSystemUpTime
        /// subtracts it from the current time to get the start time.
        /// </summary>
        public static ulong GetTickCount64() => (ulong)Environment.TickCount64;

        public UserLoginActivityCollector()
        {
            settings_path = Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", "user_activity_state.json");
        }

        /// <summary>
        /// Entry point for the task runner. The config goes straight to RunAsync together with a
        /// log built from that same config.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

        /// <summary>Main</summary>
        public async Task<object> RunAsync(JObject input_data, Log logger)
        {
            log = logger;
            // Points the shared sink at this run's log before any helper that might write to it is
            // called.
            EndPointThreatAnalysis.AVLog.Sink = log;
            log.Add("User login activity collector started");
            bool single_instance = false;

            // lock other instances of this collector
            string lock_mutex_name = "forensics_user_login_activity";
            // The mutex is held until the using block ends. All state reading, sending and saving
            // therefore happens while no other instance of this collector can run.
            using (HeldMutex lock_mutex = new HeldMutex(lock_mutex_name))
            {
                //Validate if another instance is running
                if (!lock_mutex.WaitOne(1000, false))
                {
                    log.Add("Canceled. Another instance of user login activity collector is running.");
                    return false;
                }
                else
                {
                    single_instance = true;
                }

                //Parse input data
                asset_guid = input_data["asset_guid"]?.ToString();

                // Without an asset_guid nothing is sent or saved, and the state file keeps its
                // previous content.
                if (PathHelper.IsNOE(asset_guid))
                {
                    log.Add("asset_guid is empty or null. Terminating.");
                    return 0;
                }

                api_url = input_data["results_url"]?.ToString();
                results_path = input_data["results_path"]?.ToString();
                hostname = input_data["hostname"]?.ToString();
                username = input_data["username"]?.ToString();
                ip_address = input_data["ip_address"]?.ToString();

                // A missing or non-numeric interval becomes 1 minute. It is used only by the
                // predicted-shutdown check further down.
                if (!int.TryParse(input_data["collection_interval"]?.ToString(), out int collection_interval_mins))
                {
                    collection_interval_mins = 1;
                }

                // bool.TryParse sets from_agent to false when the value is missing or can't be
                // parsed, so entries are then only written to the file.
                bool.TryParse(input_data["from_agent"]?.ToString(), out from_agent);
                //--

                // enable activity tracking
                ObjectAccessHelper.log = log;
                // Runs before the event log is read. If auditing is off, lock, unlock and screen
                // saver events are missing, and locks are then detected only through the user name
                // and logonui check.
                CheckAndEnableLogonAuditingPolicy();

                var old_pc_state = GetSavedComputerState();

                // Despite its name, GetSystemUpTime returns the moment the system started, not a
                // duration.
                var last_start_time = this.GetSystemUpTime();

                var security_historical_data = GetSystemActivityDates(last_start_time);

                var pc_state = new ComputerState();
                pc_state.SystemActivityDates = security_historical_data;

                //Get info about current user
                var is_machine_locked = !PathHelper.IsNOE(GetActiveUserName()?.ToString());

                // is_machine_locked is true whenever PowerShell reports any user name.
                // logonui_process_running is true when at least one process with that name exists.
                var logonui_process = Process.GetProcessesByName("logonui")?.FirstOrDefault();
                var logonui_process_running = (logonui_process != null);

                // Both times keep their default when the last 48 hours hold no such events, so the
                // comparison is false and no screen saver is assumed.
                var is_in_screensaver_mode = security_historical_data.LastScreenSaverInvokedTime > security_historical_data.LastScreenSaverDismissedTime;
                // A lock counts either when the latest lock event is newer than the latest unlock,
                // or when a user name is reported while logonui is running.
                var is_computer_locked = security_historical_data.LastComputerLockedTime > security_historical_data.LastComputerUnlockedTime || (is_machine_locked && logonui_process_running);

                // First run, or the state file is missing or unreadable. No entry is sent; the
                // detected state is only saved so the next run has something to compare against.
                if (old_pc_state == null)
                {
                    pc_state.Username = username;

                    if (is_in_screensaver_mode)
                    {
                        pc_state.State = ComputerStateType.Screen_Saver_Active;
                    }
                    else if (is_computer_locked)
                    {
                        pc_state.State = ComputerStateType.Machine_Locked;
                    }
                    else
                    {
                        pc_state.State = ComputerStateType.User_Active;
                    }
                    pc_state.StateChangeTime = DateTime.Now;
                }
                else
                {
                    // The second line makes this true whenever either name is empty. For example,
                    // a run with no username in its input always takes the user-change branch,
                    // unless a shutdown branch is chosen first.
                    var is_user_different = (!PathHelper.IsNOE(username) && !PathHelper.IsNOE(old_pc_state.Username) && !old_pc_state.Username.Equals(username))
                        || PathHelper.IsNOE(username) || PathHelper.IsNOE(old_pc_state.Username);

                    // Events are compared with the saved StateChangeTime. A clean or requested
                    // shutdown logged after the last recorded change means the machine went down
                    // since then.
                    var is_shutdown = security_historical_data.LastShutdownTime > old_pc_state.StateChangeTime
                        || security_historical_data.LastShutdownByUserOrProcessTime > old_pc_state.StateChangeTime;

                    var is_unexpected_shutdown = security_historical_data.LastUnexpectedShutdownTime > old_pc_state.StateChangeTime;

                    // A logoff event newer than the saved change, or logonui running while no user
                    // name is reported, counts as a manual logoff.
                    var is_user_manual_logoff = security_historical_data.LastUserInitiatedLogoutTime > old_pc_state.StateChangeTime || (!is_machine_locked && logonui_process_running);

                    // A login needs a reported user name, no logonui process and no detected
                    // logoff.
                    var is_user_login = !is_user_manual_logoff && is_machine_locked && !logonui_process_running;

                    var is_state_notified = false;

                    // Branches are tried in order, and only the first match runs. Shutdowns take
                    // priority, so a reboot that also changed the user is reported as shutdown,
                    // logoff, start and login, not as a user change.
                    if (is_shutdown)
                    {
                        // Uses the later of the 6006 and 1074 events. For example, with 6006 at
                        // 18:02 and 1074 at 18:01, the shutdown is reported at 18:02.
                        var shutdown_time = security_historical_data.LastShutdownTime > security_historical_data.LastShutdownByUserOrProcessTime
                            ? security_historical_data.LastShutdownTime
                            : security_historical_data.LastShutdownByUserOrProcessTime;

                        pc_state.Username = old_pc_state.Username;
                        pc_state.State = ComputerStateType.System_Shutdown;
                        pc_state.StateChangeTime = shutdown_time;
                        await SendData(pc_state);

                        pc_state.Username = old_pc_state.Username;
                        pc_state.State = ComputerStateType.User_Logoff;
                        // The logoff event's time is used when one was found in the window;
                        // otherwise the logoff is dated with the shutdown.
                        pc_state.StateChangeTime = security_historical_data.LastUserInitiatedLogoutTime > DateTime.MinValue ? security_historical_data.LastUserInitiatedLogoutTime : shutdown_time;
                        await SendData(pc_state);

                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.System_Start;
                        // If the computed start time isn't after the shutdown, the current time
                        // stands in as the start time, so the start is never dated before the
                        // shutdown.
                        pc_state.StateChangeTime = security_historical_data.LastStartTime > shutdown_time ? security_historical_data.LastStartTime : DateTime.Now;
                        await SendData(pc_state);

                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.User_Login;
                        pc_state.StateChangeTime = security_historical_data.LastStartTime > shutdown_time ? security_historical_data.LastStartTime : DateTime.Now;
                        await SendData(pc_state);

                        is_state_notified = true;
                    }
                    else if (is_unexpected_shutdown)
                    {
                        // Same four-entry sequence as a clean shutdown, but dated from the latest
                        // 6008 event.
                        pc_state.Username = old_pc_state.Username;
                        pc_state.State = ComputerStateType.System_Shutdown;
                        pc_state.StateChangeTime = security_historical_data.LastUnexpectedShutdownTime;
                        await SendData(pc_state);

                        pc_state.Username = old_pc_state.Username;
                        pc_state.State = ComputerStateType.User_Logoff;
                        pc_state.StateChangeTime = security_historical_data.LastUserInitiatedLogoutTime > DateTime.MinValue ? security_historical_data.LastUserInitiatedLogoutTime : security_historical_data.LastUnexpectedShutdownTime;
                        await SendData(pc_state);


                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.System_Start;
                        pc_state.StateChangeTime = security_historical_data.LastStartTime > security_historical_data.LastUnexpectedShutdownTime ? security_historical_data.LastStartTime : DateTime.Now;
                        await SendData(pc_state);

                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.User_Login;
                        pc_state.StateChangeTime = security_historical_data.LastStartTime > security_historical_data.LastUnexpectedShutdownTime ? security_historical_data.LastStartTime : DateTime.Now;
                        await SendData(pc_state);

                        is_state_notified = true;
                    }
                    else if (is_user_different)
                    {

                        // The previous user is logged off and the current one logged in. The
                        // previous user's name comes from the saved state, and the new login is
                        // dated now.
                        pc_state.Username = old_pc_state.Username;
                        pc_state.State = ComputerStateType.User_Logoff;
                        // The logoff time comes from the event log only while a user is signed in
                        // or logonui is running; otherwise, or when the log holds neither a logoff
                        // nor a shutdown, the current time is used.
                        pc_state.StateChangeTime = is_machine_locked || logonui_process_running ? security_historical_data.LastUserInitiatedLogoutTime > DateTime.MinValue ? security_historical_data.LastUserInitiatedLogoutTime : security_historical_data.LastShutdownTime > DateTime.MinValue ? security_historical_data.LastShutdownTime : DateTime.Now : DateTime.Now;
                        await SendData(pc_state);

                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.User_Login;
                        pc_state.StateChangeTime = DateTime.Now;
                        await SendData(pc_state);

                        is_state_notified = true;
                    }
                    else if (is_user_manual_logoff)
                    {
                        // A logoff is reported once. Later runs that still see the same logoff
                        // event find User_Logoff already saved and send nothing.
                        if (old_pc_state.State != ComputerStateType.User_Logoff)
                        {
                            pc_state.Username = old_pc_state.Username;
                            pc_state.State = ComputerStateType.User_Logoff;
                            pc_state.StateChangeTime = is_machine_locked || logonui_process_running ? security_historical_data.LastUserInitiatedLogoutTime > DateTime.MinValue ? security_historical_data.LastUserInitiatedLogoutTime : security_historical_data.LastShutdownTime > DateTime.MinValue ? security_historical_data.LastShutdownTime : DateTime.Now : DateTime.Now;
                            await SendData(pc_state);

                            is_state_notified = true;
                        }
                    }
                    else if (is_computer_locked)
                    {
                        // A lock is reported only when the state changes, and it is dated with the
                        // time of this run, not the event time.
                        if (old_pc_state.State != ComputerStateType.Machine_Locked)
                        {
                            pc_state.Username = username;
                            pc_state.State = ComputerStateType.Machine_Locked;
                            pc_state.StateChangeTime = DateTime.Now;
                            await SendData(pc_state);

                            is_state_notified = true;
                        }
                    }
                    else if (is_in_screensaver_mode)
                    {
                        // A screen saver start is reported once per change, dated with the time of
                        // this run.
                        if (old_pc_state.State != ComputerStateType.Screen_Saver_Active)
                        {
                            pc_state.Username = username;
                            pc_state.State = ComputerStateType.Screen_Saver_Active;
                            pc_state.StateChangeTime = DateTime.Now;
                            await SendData(pc_state);

                            is_state_notified = true;
                        }
                    }
                    else if (old_pc_state.State == ComputerStateType.User_Active && old_pc_state.LogTime < DateTime.Now.AddMinutes(-5 * collection_interval_mins))
                    {
                        // Reached when the saved state is User_Active and its LogTime is older
                        // than five collection intervals. With an interval of 1, a LogTime of
                        // 10:00 and a current time of 10:07, 10:00 is before 10:02, so a
                        // Predicted_Shutdown is reported at 10:00.
                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.Predicted_Shutdown;
                        pc_state.StateChangeTime = old_pc_state.LogTime;
                        await SendData(pc_state);

                        is_state_notified = true;
                    }
                    else if (old_pc_state.State != ComputerStateType.Unknown)
                    {
                        // A login after a saved logoff is reported before the activity entry, so
                        // both entries go out in this run.
                        if (is_user_login && old_pc_state.State == ComputerStateType.User_Logoff)
                        {

                            pc_state.Username = username;
                            pc_state.State = ComputerStateType.User_Login;
                            pc_state.StateChangeTime = DateTime.Now;
                            await SendData(pc_state);

                            is_state_notified = true;
                        }

                        // User_Active is sent on every run that reaches this branch. It is also
                        // the state that gets saved, so the predicted-shutdown check on the next
                        // run works from it.
                        pc_state.Username = username;
                        pc_state.State = ComputerStateType.User_Active;
                        pc_state.StateChangeTime = DateTime.Now;
                        await SendData(pc_state);

                        is_state_notified = true;
                    }

                    //Check and notify if status not notified
                    if (!is_state_notified)
                    {
                        // Nothing was sent, for example when the saved state is Unknown or a lock
                        // or logoff is already recorded. The old state is copied so that saving
                        // only refreshes LogTime.
                        pc_state.Username = old_pc_state.Username;
                        pc_state.State = old_pc_state.State;
                        pc_state.StateChangeTime = old_pc_state.StateChangeTime;
                    }
                }


                //Save current PC state
                SaveComputerState(pc_state);

                //Release resources
                old_pc_state = null;
                security_historical_data = null;
                pc_state = null;
            }
            //--

            log.Add("User login activity collector finished");
            // A run that got through the mutex and had an asset_guid returns true, even if some
            // sends or the save failed. Those failures are only logged.
            return true;
        }

        /// <summary>Enables system logon and logoff events auditing via Auditpol</summary>
        private void CheckAndEnableLogonAuditingPolicy()
        {
            try
            {
                JObject script_result = new JObject();

                //GUID 0CCE921C-69AE-11D9-BED3-505054503030 	{0CCE9215-69AE-11D9-BED3-505054503030} 	Logon	Other Logon/Logoff Events
                string logonLogoffGuid = "0CCE921C-69AE-11D9-BED3-505054503030";

                // Anything other than exactly Success plus Failure, including only one of them,
                // triggers the auditpol set command.
                if (AuditPolicy.GetSystemPolicy(logonLogoffGuid).AuditingInformation != (AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Success | AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Failure))
                {
                    // The subcategory is given to auditpol by its display name, which is looked up
                    // from the same GUID.
                    string subCategoryName = AuditPolicy.GetSubCategoryDisplayName(logonLogoffGuid);
                    script_result = RunAuditCommand("/set /subcategory:\"" + subCategoryName + "\" /failure:enable /success:enable");
                    // RunAuditCommand reports failures through an "error" key instead of throwing,
                    // so the outcome is checked here.
                    if (script_result.ContainsKey("error"))
                    {
                        log.Add(string.Format("CheckAndEnableLogonAuditingPolicy: other logon logoff events auditing script executed with error: {0}.", script_result["error"]));
                    }
                }
            }
            catch (Exception e)
            {
                log.AddException(e);
                log.Add("CheckAndEnableLogonAuditingPolicy: error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }
        }

        /// <summary>Runs the Auditpol with the specified argument</summary>
        private JObject RunAuditCommand(string command)
        {
            // Holds either a "result" key with the trimmed output or an "error" key with the
            // message; callers check which key is present.
            JObject result = new JObject();

            try
            {
                // An empty command is rejected before any process starts.
                if (PathHelper.IsNOE(command))
                {
                    log.Add("RunAuditCommand: command is null or empty!");
                    result.Add("error", "command is null or empty!");
                    return result;
                }

                log.Add("RunAuditCommand: command to run: \"" + command + "\"");

                Process proc = new Process();

                // Standard output can only be redirected with UseShellExecute set to false, and
                // the redirect is what lets the output be read below.
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    //arguments list: enter the command 'auditpol /options' to list them
                    FileName = @"Auditpol",
                    Arguments = command,
                    Verb = "runas",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                proc.StartInfo = startInfo;
                proc.Start();

                // The output is read to the end before waiting for the process to exit. Otherwise
                // a full output pipe could leave both sides waiting on each other.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                result.Add("result", output.Trim());

                log.Add("RunAuditCommand: command ran successfully. Result: \"" + output + "\"");

            }
            catch (Exception e)
            {
                result.Add("error", e.Message);
                log.AddException(e);
                log.Add("RunAuditCommand: error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }

            return result;
        }

        /// <summary>Uses PowerShell to get active user name</summary>
        private string GetActiveUserName()
        {
            // Stays null when the script fails, reports errors or returns nothing; RunAsync treats
            // null as no user signed in.
            string active_username = null;

            try
            {
                using PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace);

                // The script block runs through Invoke-Command in a new runspace and reads the
                // UserName property of Win32_ComputerSystem.
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create("(Get-CimInstance -ClassName Win32_ComputerSystem).Username"));

                List<PSObject> output = ps.Invoke().ToList();
                // When any error is recorded, the output is ignored even if some was returned, and
                // null is returned.
                if (ps.HadErrors)
                {
                    log.Add("GetActiveUserName: Script executed with errors:");

                    foreach (ErrorRecord error_record in ps.Streams.Error.ToList())
                    {
                        log.Add("GetActiveUserName: script error: " + error_record.Exception.Message);
                    }
                }
                else
                {
                    if (output.Count > 0)
                    {
                        // All returned objects are joined without separators and trimmed. One
                        // result yields the bare user name.
                        StringBuilder sb = new StringBuilder();

                        foreach (PSObject result in output)
                        {
                            sb.Append(result.ToString());
                        }

                        active_username = sb.ToString().Trim();
                    }
                }
            }
            catch (Exception e)
            {
                log.AddException(e);
                log.Add("GetActiveUserName: error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }

            return active_username;
        }

        /// <summary>Calculates the last system start time from the system uptime</summary>
        private DateTime GetSystemUpTime()
        {
            // For example, a tick count of 3,600,000 ms gives a start time one hour before now.
            return DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64());
        }

        /// <summary>Reads the saved computer state from settings</summary>
        private ComputerState GetSavedComputerState()
        {
            // Stays null when the file is missing or deserializing throws; RunAsync then treats
            // the run as a first run.
            ComputerState computer_state = null;

            try
            {
                if (File.Exists(settings_path))
                {
                    computer_state = JsonConvert.DeserializeObject<ComputerState>(File.ReadAllText(settings_path));
                }
            }
            catch (Exception e)
            {
                log.AddException(e);
                log.Add("GetSavedComputerState -> Error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }

            return computer_state;
        }

        /// <summary>Saves the PC computer state into settings</summary>
        private void SaveComputerState(ComputerState computer_state)
        {
            try
            {
                // LogTime is stamped here, on every save. The predicted-shutdown check reads it on
                // the next run to measure how long ago this run saved.
                computer_state.LogTime = DateTime.Now;
                Directory.CreateDirectory(Path.GetDirectoryName(settings_path));

                // The whole file is replaced each time; only the latest state is kept.
                File.WriteAllText(settings_path, JsonConvert.SerializeObject(computer_state, Formatting.Indented));
            }
            catch (Exception e)
            {
                log.AddException(e);
                log.Add("SaveComputerState -> Error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Records the latest time of each tracked event from the last 48 hours (172800000 ms) of
        /// the Security and System logs. The start time computed from uptime is stored too. A field
        /// with no matching event keeps its default value, and RunAsync's comparisons rely on that
        /// default being older than any real time.
        /// </summary>
        private SystemActivityDates GetSystemActivityDates(DateTime last_start_time)
        {
            var security_historical_data = new SystemActivityDates();

            try
            {
                security_historical_data.LastStartTime = last_start_time;

                // 4647 – User initiated logoff
                // 4800 – The workstation was locked.
                // 4801 – The workstation was unlocked.
                // 4802 – The screen saver was invoked.
                // 4803 – The screen saver was dismissed.
                string query_filter = "*[System[TimeCreated[timediff(@SystemTime) <= 172800000 ]]] and *[System[(EventID=4647 or EventID=4800 or EventID=4801 or EventID=4802 or EventID=4803)]]";

                // Each record is read as nested JSON. EventID is read directly under System, and
                // the time comes from TimeCreated's SystemTime attribute.
                foreach (var record in EventLogReader.QueryEvents("Security", query_filter, 1000))
                {
                    try
                    {
                        var event_id = record["System"]?["EventID"]?.ToString();
                        // Times are converted to local time so they can be compared with the
                        // DateTime.Now values stored in the saved state. A missing or malformed
                        // time makes Parse throw, which skips only this record.
                        var event_time = DateTime.Parse(record["System"]?["TimeCreated"]?["@SystemTime"]?.ToString()).ToLocalTime();

                        switch (event_id)
                        {
                            case "4647":
                                // Only a newer or equal time replaces the stored one, so the
                                // latest event wins whatever order the records come in.
                                if (event_time >= security_historical_data.LastUserInitiatedLogoutTime)
                                {
                                    security_historical_data.LastUserInitiatedLogoutTime = event_time;
                                }
                                break;
                            case "4800":
                                if (event_time >= security_historical_data.LastComputerLockedTime)
                                {
                                    security_historical_data.LastComputerLockedTime = event_time;
                                }
                                break;
                            case "4801":
                                if (event_time >= security_historical_data.LastComputerUnlockedTime)
                                {
                                    security_historical_data.LastComputerUnlockedTime = event_time;
                                }
                                break;
                            case "4802":
                                if (event_time >= security_historical_data.LastScreenSaverInvokedTime)
                                {
                                    security_historical_data.LastScreenSaverInvokedTime = event_time;
                                }
                                break;
                            case "4803":
                                if (event_time >= security_historical_data.LastScreenSaverDismissedTime)
                                {
                                    security_historical_data.LastScreenSaverDismissedTime = event_time;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.AddException(e);
                        log.Add("GetSystemActivityDates -> Error on getting login/logout dates: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                    }
                }
                //--

                // 6006 - These events indicate that the Event Log service was stopped. This is an indication that the computer was shut down cleanly.
                // 6008 - These events indicate that the computer was shut down unexpectedly.
                // 1074 - Logs when a program or a user initiates a shutdown or a restart.
                query_filter = "*[System[TimeCreated[timediff(@SystemTime) <= 172800000 ]]] and *[System[(EventID=6006 or EventID=6008 or EventID=1074)]]";

                // A failure in the Security loop doesn't stop this query; each query's records are
                // handled in their own try blocks.
                foreach (var record in EventLogReader.QueryEvents("System", query_filter, 1000))
                {
                    try
                    {
                        // Here EventID is read from its "#text" child. A record whose ID is found
                        // in neither shape matches no case and is ignored.
                        var event_id = record["System"]?["EventID"]?["#text"]?.ToString();

                        var event_time = DateTime.Parse(record["System"]?["TimeCreated"]?["@SystemTime"]?.ToString()).ToLocalTime();

                        switch (event_id)
                        {
                            case "6006":
                                if (event_time >= security_historical_data.LastShutdownTime)
                                {
                                    security_historical_data.LastShutdownTime = event_time;
                                }
                                break;
                            case "6008":
                                if (event_time >= security_historical_data.LastUnexpectedShutdownTime)
                                {
                                    security_historical_data.LastUnexpectedShutdownTime = event_time;
                                }
                                break;
                            case "1074":
                                if (event_time >= security_historical_data.LastShutdownByUserOrProcessTime)
                                {
                                    security_historical_data.LastShutdownByUserOrProcessTime = event_time;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.AddException(e);
                        log.Add("GetSystemActivityDates -> Error on getting shutdown dates: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                    }
                }
                //--


            }
            catch (Exception e)
            {
                // A failure outside the per-record handlers still returns whatever dates were
                // gathered before it.
                log.AddException(e);
                log.Add("GetSystemActivityDates -> Error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }

            return security_historical_data;
        }

        /// <summary>
        /// Builds one entry from the current config and the given state, posts it when running from
        /// the agent, and appends it to the results file. Failures are logged and never thrown, so
        /// RunAsync goes on to the next state. All fields are copied before the first await, so the
        /// caller can reuse the same ComputerState for its next entry.
        /// </summary>
        private async Task SendData(ComputerState computer_state)
        {
            log.Add("SendData -> Sending collected data...");

            try
            {
                JObject data = new JObject();

                //Injection of information required by the API
                data.Add("asset_guid", this.asset_guid);
                data.Add("hostname", this.hostname);
                data.Add("ip_address", this.ip_address);
                //--

                data.Add("username", computer_state.Username);
                // The enum name has its underscores turned into spaces, so Machine_Locked is sent
                // as "Machine Locked".
                data.Add("activity_type", computer_state.State.ToString().Replace("_", " "));
                // Converted to UTC with milliseconds and a literal Z. For example, local
                // 14:30:05.123 at UTC+2 is written with 12:30:05.123Z.
                data.Add("activity_time", computer_state.StateChangeTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

                // Entries are posted only when from_agent is true. Either way, they still reach
                // the results file below.
                if (from_agent)
                {
                    try
                    {
                        // Build final POST parameters which consist of collected data and POST command
                        var json = new JObject();
                        // The API request wraps the entry with a command name in a "cmd" field.
                        json.Add("cmd", "send_data_windows_login_activity_tracking_results");
                        // POST the data from 'entry' param set above to the API and wait for the result
                        json.Add("entry", data);
                        // A failed POST is logged here; the entry is still saved to the file
                        // afterwards.
                        await ForensicsCollector.APIClient.POST(api_url, json);
                        log.Add("SendData -> Sent entry: " + data.ToString(Newtonsoft.Json.Formatting.None));
                    }
                    catch (Exception e)
                    {
                        log.AddException(e);
                        log.Add("SendData -> Error on sending data: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                    }

                    log.Add("SendData -> Data sending completed");
                }
                else
                {
                    log.Add("SendData -> Data sending completed");
                }

                // save collected data in file
                if (!PathHelper.IsNOE(results_path))
                {
                    log.Add("SendData -> Saving entry...");
                    // create output file
                    try
                    {
                        // Directory.Create also creates any missing parent directories and does
                        // nothing if the directory already exists.
                        FileInfo results_fileinfo = new FileInfo(results_path);
                        results_fileinfo.Directory.Create();
                        // The file is written again on every send, so after a run it holds every
                        // entry the run sent.
                        saved_entries.Add(data);
                        File.WriteAllText(results_path, saved_entries.ToString(Formatting.Indented));
                        log.Add("SendData -> Saved entry.");
                    }
                    catch (Exception e)
                    {
                        log.AddException(e);
                        log.Add("SendData -> Error on saving entry: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                    }
                }
                else
                {
                    log.Add("SendData -> Setting results_path not found. Data saving skipped.");
                }
                //--
            }
            catch (Exception e)
            {
                // Catches failures while building the entry itself, such as a null computer_state.
                log.Add("SendData -> SendData error:");
                log.Add(e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }
        }
    }
}
