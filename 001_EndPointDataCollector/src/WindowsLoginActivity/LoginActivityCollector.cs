/*
 * Records user login, logoff, lock, screen saver and shutdown transitions on a Windows machine by
 * comparing activity read from the event logs with the state saved on the previous run.
 * CollectLoginActivityAsync takes a named mutex, copies the request values into fields, makes sure
 * the audited subcategory is on, loads the saved ComputerState and scans the Security and System
 * logs for the latest time of each event kind. It then picks which transitions happened and passes
 * each to SendData, which posts it unless the request came from the agent and appends it to the
 * results file. The final state is written back to the state file, so each run depends on the one
 * before it.
 */
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using EndPointDataCollector.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsLoginActivity
{
    /// <summary>
    /// Each instance keeps the request fields and the list of saved entries for one run, so one
    /// instance should serve one collection.
    /// </summary>
    class LoginActivityCollector : AnalysisTaskBase
    {
        /// <summary>
        /// Returns the milliseconds since the system started; GetComputerAwakeStartTime turns this
        /// into a boot time.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetTickCount64")]
        public static extern ulong GetTickCount64();

        /// <summary>
        /// Set at the start of CollectLoginActivityAsync; every other method logs through it, so
        /// they must not run before that method.
        /// </summary>
        Log log;
        //input properties
        string assetGuid;
        /// <summary>
        /// Target of the POST in SendData; only used when fromAgent is false.
        /// </summary>
        string resultsUrl;
        /// <summary>
        /// When StringChecks.cmah8SYcGP is false for this value, SendData rewrites this file with
        /// every entry sent so far.
        /// </summary>
        string resultsPath;
        /// <summary>
        /// hostname and ipAddress are copied into every entry as given in the request; username is
        /// the user for the current run and is compared with the saved one.
        /// </summary>
        string hostname;
        string username;
        string ipAddress;
        /// <summary>
        /// Stays false when from_agent is missing or not a valid bool, since TryParse sets its out
        /// value to false on failure.
        /// </summary>
        bool fromAgent;

        /// <summary>
        /// Holds the JSON of the last ComputerState; it survives between runs and is the only link
        /// between one run and the next.
        /// </summary>
        string stateFilePath;
        // The entries this run sent: the results file holds them all.
        JArray savedEntries = new JArray();


        /// <summary>
        /// Returns false when the mutex is not acquired within one second, 0 when
        /// StringChecks.cmah8SYcGP is true for asset_guid, and true after a full run.
        /// </summary>
        public async Task<object> CollectLoginActivityAsync(JObject request, Log logger)
        {
            log = logger;
            log.Add("User login activity collector started");

            bool collectionSuccessful = false;
            string mutexName = "forensics_user_login_activity";
            // The 1000 ms wait keeps two runs from reading and writing the same state file at
            // once; the finally block disposes the mutex on every path after this point.
            HeldMutex mutex = new HeldMutex(mutexName);
            try
            {
                if (!mutex.WaitOne(1000, false))
                {
                    log.Add("Canceled. Another instance of user login activity collector is running.");
                    return false;
                }
                // Set before the request checks, so the success flag is already true by the time
                // any later early return happens.
                collectionSuccessful = await Task.FromResult(true);

                // The request values are read into fields here because SendData, called several
                // times below, builds every entry from them.
                assetGuid = request["asset_guid"]?.ToString();
                if (StringChecks.cmah8SYcGP(assetGuid))
                {
                    log.Add("asset_guid is empty or null. Terminating.");
                    return 0;
                }

                resultsUrl = request["results_url"]?.ToString();
                resultsPath = request["results_path"]?.ToString();

                hostname = request["hostname"]?.ToString();
                username = request["username"]?.ToString();
                ipAddress = request["ip_address"]?.ToString();
                bool.TryParse(request["from_agent"]?.ToString(), out fromAgent);

                // Gives the static helper the same log as this run.
                ObjectAccessHelper.log = log;

                // get/create login/logout data
                CheckAndEnableLogonAuditingPolicy();
                // Null on the first run or when the state file cannot be read or parsed, which
                // sends control to the first-run branch below.
                ComputerState last_computer_state = GetSavedComputerState();
                DateTime computerAwakeTimespan = GetComputerAwakeStartTime();
                // The boot time becomes LastStartTime, which the shutdown branch uses for the new
                // System_Start and User_Login entries.
                SystemActivityDates last_system_activity_dates = GetSystemActivityDates(computerAwakeTimespan);
                // Built fresh and reused as the carrier for every entry sent below; the
                // SystemActivityDates read now are saved with it.
                var system_activity_dates = new ComputerState();
                system_activity_dates.SystemActivityDates = last_system_activity_dates;

                // On a first run nothing is sent; only the inferred state is saved, so the next
                // run has something to compare against.
                if (last_computer_state == null) // no previous computer state saved, treat as a start and use current activity info to determine what state the machine is in
                {

                    // A missing event leaves its time at DateTime.MinValue, so with no screen
                    // saver events at all both times are equal and the screen saver counts as
                    // inactive; screen saver wins over lock when both hold.
                    bool screenSaverActive = last_system_activity_dates.LastScreenSaverInvokedTime > last_system_activity_dates.LastScreenSaverDismissedTime;
                    bool machineLocked = last_system_activity_dates.LastComputerLockedTime > last_system_activity_dates.LastComputerUnlockedTime;
                    system_activity_dates.Username = username;
                    if (screenSaverActive)
                    {
                        system_activity_dates.State = ComputerStateType.Screen_Saver_Active;
                    }
                    else if (machineLocked)
                    {
                        system_activity_dates.State = ComputerStateType.Machine_Locked;
                    }
                    else
                    {
                        system_activity_dates.State = ComputerStateType.User_Active;
                    }
                    // The first-run state starts now, not at the time of the event that caused it.
                    system_activity_dates.StateChangeTime = DateTime.Now;
                }
                else // there is previous state saved and we need to compare it with current activity info
                {
                    // True when both names pass the StringChecks.cmah8SYcGP test and differ, for
                    // example saved userA and current userB, and also whenever that test is true
                    // for either name, so a missing name always counts as a user change.
                    bool userChanged = (!(StringChecks.cmah8SYcGP(username)) && !(StringChecks.cmah8SYcGP(last_computer_state.Username)) && !(last_computer_state.Username.Equals(username))) || (StringChecks.cmah8SYcGP(username) || StringChecks.cmah8SYcGP(last_computer_state.Username)); //in case a user logged off/on with lightning speed or there was an unexpected shutdown and user never logon off in a better way

                    // Both checks compare the newest event time with the time the saved state
                    // began, so events older than the saved state are ignored.
                    bool shutdownSinceLastState = last_system_activity_dates.LastShutdownTime > last_computer_state.StateChangeTime;
                    bool userLoggedOutSinceLastState = last_system_activity_dates.LastUserInitiatedLogoutTime > last_computer_state.StateChangeTime;

                    bool screenSaverActive = last_system_activity_dates.LastScreenSaverInvokedTime > last_system_activity_dates.LastScreenSaverDismissedTime;
                    bool machineLocked = last_system_activity_dates.LastComputerLockedTime > last_system_activity_dates.LastComputerUnlockedTime;
                    bool state_recorded = false;

                    // The branches are tried in order and only the first match runs: shutdown,
                    // then logout or user change, then lock, then screen saver, then a stale
                    // active state, then a return to active.
                    if (shutdownSinceLastState)
                    {
                        // system was shutdown or rebooted since the last state
                        system_activity_dates.Username = last_computer_state.Username;
                        system_activity_dates.State = ComputerStateType.System_Shutdown;
                        system_activity_dates.StateChangeTime = last_system_activity_dates.LastShutdownTime;

                        // SendData turns the object into JSON before it returns, so reusing the
                        // same object for the next entry does not change what was sent.
                        await SendData(system_activity_dates);

                        // record logoff
                        system_activity_dates.Username = last_computer_state.Username;
                        system_activity_dates.State = ComputerStateType.User_Logoff;
                        // Uses the user-initiated logout time when one was found; otherwise the
                        // logoff is dated at the shutdown itself.
                        system_activity_dates.StateChangeTime = last_system_activity_dates.LastUserInitiatedLogoutTime > DateTime.MinValue ? last_system_activity_dates.LastUserInitiatedLogoutTime : last_system_activity_dates.LastShutdownTime;
                        await SendData(system_activity_dates);

                        //now record startup
                        system_activity_dates.Username = username;
                        // The startup and the new login are both dated at the boot time from
                        // GetTickCount64, and they carry the current user instead of the saved
                        // one.
                        system_activity_dates.State = ComputerStateType.System_Start;
                        system_activity_dates.StateChangeTime = last_system_activity_dates.LastStartTime;
                        await SendData(system_activity_dates);

                        //and logon
                        system_activity_dates.Username = username;
                        system_activity_dates.State = ComputerStateType.User_Login;
                        system_activity_dates.StateChangeTime = last_system_activity_dates.LastStartTime;
                        await SendData(system_activity_dates);

                        state_recorded = true;

                    }
                    else if ((userLoggedOutSinceLastState) || (userChanged)) //if user logged off and logged on again before the computer's next shutdown
                    {
                        //this was not a reboot, a user must have logged out and logged back in
                        system_activity_dates.Username = last_computer_state.Username;
                        system_activity_dates.State = ComputerStateType.User_Logoff;
                        // Falls back in order: user-initiated logout time, then shutdown time,
                        // then now, taking the first that is later than DateTime.MinValue.
                        system_activity_dates.StateChangeTime = last_system_activity_dates.LastUserInitiatedLogoutTime > DateTime.MinValue ? last_system_activity_dates.LastUserInitiatedLogoutTime : last_system_activity_dates.LastShutdownTime > DateTime.MinValue ? last_system_activity_dates.LastShutdownTime : DateTime.Now;
                        await SendData(system_activity_dates);

                        //logon
                        system_activity_dates.Username = username;
                        system_activity_dates.State = ComputerStateType.User_Login;
                        // The new login is dated at now, since no login event time is used here.
                        system_activity_dates.StateChangeTime = DateTime.Now;
                        await SendData(system_activity_dates);

                        state_recorded = true;

                    }
                    else if (machineLocked)
                    {
                        // Only a change into the locked state is sent; a machine still locked
                        // since the last run sends nothing and keeps its saved state below.
                        if (last_computer_state.State != ComputerStateType.Machine_Locked)
                        {
                            system_activity_dates.Username = username;
                            system_activity_dates.State = ComputerStateType.Machine_Locked;
                            system_activity_dates.StateChangeTime = DateTime.Now;
                            await SendData(system_activity_dates);

                            state_recorded = true;
                        }
                    }
                    else if (screenSaverActive)
                    {
                        // Like the lock branch, the screen saver entry is sent only on the change
                        // into that state.
                        if (last_computer_state.State != ComputerStateType.Screen_Saver_Active)
                        {
                            system_activity_dates.Username = username;
                            system_activity_dates.State = ComputerStateType.Screen_Saver_Active;
                            system_activity_dates.StateChangeTime = DateTime.Now;
                            await SendData(system_activity_dates);

                            state_recorded = true;
                        }
                    }
                    else if (last_computer_state.State == ComputerStateType.User_Active && last_system_activity_dates.LastShutdownTime < DateTime.Now.AddMinutes(-12) && last_system_activity_dates.LastUnexpectedShutdownTime < DateTime.Now.AddMinutes(-12) && last_computer_state.LogTime < DateTime.Now.AddMinutes(-10)) //if the saved state is outdated and no shutdown was logged, it is predicted that the computer was shutdown after state was recorded
                    {
                        // Reached when the saved state is User_Active, no clean or unexpected
                        // shutdown is newer than 12 minutes and the state was saved more than 10
                        // minutes ago. Missing shutdown events (DateTime.MinValue) pass the
                        // 12-minute tests. For example, a run at 10:30 with LogTime 10:15 is 15
                        // minutes old and sends a Predicted_Shutdown dated 10:15.
                        system_activity_dates.Username = username;
                        system_activity_dates.State = ComputerStateType.Predicted_Shutdown;
                        system_activity_dates.StateChangeTime = last_computer_state.LogTime;
                        await SendData(system_activity_dates);

                        state_recorded = true;

                    }
                    else if (last_computer_state.State != ComputerStateType.User_Active)
                    {
                        // Covers a return to active from locked, screen saver, shutdown or any
                        // other saved state that none of the branches above matched.
                        system_activity_dates.Username = username;
                        system_activity_dates.State = ComputerStateType.User_Active;
                        system_activity_dates.StateChangeTime = DateTime.Now;
                        await SendData(system_activity_dates);

                        state_recorded = true;

                    }


                    //no change
                    if (!state_recorded)
                    {
                        // Copies the saved values so the stored StateChangeTime keeps the moment
                        // the state began; only LogTime moves forward when it is saved.
                        system_activity_dates.Username = last_computer_state.Username;
                        system_activity_dates.State = last_computer_state.State;
                        system_activity_dates.StateChangeTime = last_computer_state.StateChangeTime;
                    }
                }

                // Saves whatever the object holds last; after the shutdown branch that is the
                // User_Login entry dated at the boot time.
                SaveComputerState(system_activity_dates);

                // clear temp vars
                last_computer_state = null;
                last_system_activity_dates = null;
                system_activity_dates = null;
            }
            finally
            {
                // Runs on the early returns above too, so the mutex is disposed whenever it was
                // created.
                mutex.Dispose();
            }


            log.Add("User login activity collector finished");

            // Reached only after the try block finishes without an early return; an exception
            // thrown inside it propagates after the finally block instead.
            return collectionSuccessful;
        }

        /// <summary>
        /// Any failure here is logged and swallowed, so collection goes on even when the audit
        /// setting cannot be read or changed.
        /// </summary>
        private void CheckAndEnableLogonAuditingPolicy()
        {
            try
            {
                JObject commandResult = new JObject();
                string guid = "0CCE921C-69AE-11D9-BED3-505054503030"; //other login/logoff events

                AuditPolicyEntry result = AuditPolicy.GetSystemPolicy(guid);
                
                // Anything other than exactly Success combined with Failure, including success
                // only or no auditing, leads to the auditpol call below.
                if(result.AuditingInformation != (AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Success | AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE.Failure))
                {
                    string subcategory = AuditPolicy.GetSubCategoryDisplayName(guid);
                    // The subcategory is passed by its display name, fetched for the same GUID,
                    // and quoted because the name can contain spaces.
                    commandResult = RunAuditCommand($"/set /subcategory:\"{subcategory}\" /failure:disable /success:enable");
                    if (commandResult.ContainsKey("error"))
                    {
                        log.Add($"CheckAndEnableLogonAuditingPolicy: other logon logoff events auditing script executed with error: {commandResult["error"]}.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.AddException(ex);
                log.Add("CheckAndEnableLogonAuditingPolicy: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Never throws; the result is a JObject holding either "result" with the trimmed output or
        /// "error" with a message, and callers test for "error".
        /// </summary>
        private JObject RunAuditCommand(string command)
        {
            JObject jObject = new JObject();
            try
            {
                if (StringChecks.cmah8SYcGP(command))
                {
                    log.Add("RunAuditCommand: command is null or empty!");
                    jObject.Add("error", "command is null or empty!");
                    return jObject;
                }

                log.Add("RunAuditCommand: command to run: \"" + command + "\"");
                // Only standard output is redirected, so error text written by auditpol does not
                // reach the result.
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "Auditpol",
                    Arguments = command,
                    Verb = "runas",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                process.StartInfo = startInfo;
                process.Start();

                // Output is read to the end before WaitForExit so the child cannot block on a full
                // output pipe while this process waits for it to exit.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();


                jObject.Add("result", result.Trim());
                log.Add("RunAuditCommand: command ran successfully. Result: \"" + result + "\"");
            }
            catch (Exception ex)
            {
                jObject.Add("error", ex.Message);
                log.AddException(ex);
                log.Add("RunAuditCommand: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return jObject;
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable, which the caller treats as a first
        /// run.
        /// </summary>
        private ComputerState GetSavedComputerState()
        {
            ComputerState computer_state = null;
            try
            {
                if (File.Exists(stateFilePath))
                {
                    computer_state = JsonConvert.DeserializeObject<ComputerState>(System.IO.File.ReadAllText(stateFilePath));
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("GetSavedComputerState -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return computer_state;
        }

        private void SaveComputerState(ComputerState computer_state)
        {
            try
            {
                // LogTime is stamped here on every save; the Predicted_Shutdown test on the next
                // run measures the state's age from it.
                computer_state.LogTime = DateTime.Now;
                // Overwrites the previous state completely; there is one state file per machine.
                System.IO.File.WriteAllText(stateFilePath, JsonConvert.SerializeObject(computer_state, Formatting.Indented));
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("SaveComputerState -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        private DateTime GetComputerAwakeStartTime()
        {
            // For example, an uptime of 3,600,000 ms gives a start time one hour before now, in
            // local time like the event times.
            return DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64());
        }

        /// <summary>
        /// Every time field starts at its default and is raised to the newest matching event, so a
        /// kind with no events stays at DateTime.MinValue and compares as older than any real time.
        /// </summary>
        private SystemActivityDates GetSystemActivityDates(DateTime computerAwakeTimespan)
        {
            SystemActivityDates system_activity_dates = new SystemActivityDates();
            try
            {
                system_activity_dates.LastStartTime = computerAwakeTimespan;

                string xpathquery = "*[System[(EventID=4624 or EventID=4634 or EventID=4647 or EventID=4800 or EventID=4801 or EventID=4802 or EventID=4803)]]";
                // The 1000 passed to EventLogQuery.NOotwj5Op2 is a fixed argument for both logs;
                // each item is handled in its own try so one bad record is logged and skipped.
                foreach (JToken item in EventLogQuery.NOotwj5Op2("Security", xpathquery, 1000))
                {
                    try
                    {
                        // In this loop EventID is read as a plain value, whereas the System loop
                        // reads its "#text" member, so the two loops expect differently shaped
                        // tokens.
                        string eventid = item["System"]?["EventID"]?.ToString();
                        // The event time is converted to local time so it compares directly with
                        // DateTime.Now and the saved state times.
                        DateTime eventtime = DateTime.Parse(item["System"]?["TimeCreated"]?["@SystemTime"]?.ToString()).ToLocalTime();
                        switch (eventid)
                        {
                            case "4624":
                                // The >= keeps the newest time whatever order the records arrive
                                // in.
                                if (eventtime >= system_activity_dates.LastLoginTime)
                                    system_activity_dates.LastLoginTime = eventtime;
                                break;
                            case "4634":
                                if (eventtime >= system_activity_dates.LastLogoutTime)
                                    system_activity_dates.LastLogoutTime = eventtime;
                                break;
                            case "4647":
                                if (eventtime >= system_activity_dates.LastUserInitiatedLogoutTime)
                                    system_activity_dates.LastUserInitiatedLogoutTime = eventtime;
                                break;
                            case "4800":
                                if (eventtime >= system_activity_dates.LastComputerLockedTime)
                                    system_activity_dates.LastComputerLockedTime = eventtime;
                                break;
                            case "4801":
                                if (eventtime >= system_activity_dates.LastComputerUnlockedTime)
                                    system_activity_dates.LastComputerUnlockedTime = eventtime;
                                break;
                            case "4802":
                                if (eventtime >= system_activity_dates.LastScreenSaverInvokedTime)
                                    system_activity_dates.LastScreenSaverInvokedTime = eventtime;
                                break;
                            case "4803":
                                if (eventtime >= system_activity_dates.LastScreenSaverDismissedTime)
                                    system_activity_dates.LastScreenSaverDismissedTime = eventtime;
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add("GetSystemActivityDates -> Error on getting login/logout dates: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }

                // The second scan fills the shutdown fields; only LastShutdownTime and
                // LastUnexpectedShutdownTime are used in the decisions above.
                xpathquery = "*[System[(EventID=6006 or EventID=6008 or EventID=1074)]]";
                foreach (JToken item in EventLogQuery.NOotwj5Op2("System", xpathquery, 1000))
                {
                    try
                    {
                        // A missing member gives null, which falls to the default case and is
                        // ignored.
                        string eventid = item["System"]?["EventID"]?["#text"]?.ToString();
                        DateTime eventtime = DateTime.Parse(item["System"]?["TimeCreated"]?["@SystemTime"]?.ToString()).ToLocalTime();
                        switch (eventid)
                        {
                            case "6006":
                                if (eventtime >= system_activity_dates.LastShutdownTime)
                                    system_activity_dates.LastShutdownTime = eventtime;
                                break;
                            case "6008":
                                if (eventtime >= system_activity_dates.LastUnexpectedShutdownTime)
                                    system_activity_dates.LastUnexpectedShutdownTime = eventtime;
                                break;
                            case "1074":
                                if (eventtime >= system_activity_dates.LastShutdownByUserOrProcessTime)
                                    system_activity_dates.LastShutdownByUserOrProcessTime = eventtime;
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add("GetSystemActivityDates -> Error on getting shutdown dates: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }

            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("GetSystemActivityDates -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return system_activity_dates;

        }

        /// <summary>
        /// Builds one entry from the request fields and the given state; errors in posting or
        /// saving are logged, not thrown, so the caller goes on to the next transition.
        /// </summary>
        private async Task SendData(ComputerState computer_state)
        {
            try
            {
                log.Add($"SendData -> Sending collected data...");

                JObject jsonObjDataToSend = new JObject();
                jsonObjDataToSend.Add("asset_guid", assetGuid);
                jsonObjDataToSend.Add("hostname", hostname);
                jsonObjDataToSend.Add("ip_address", ipAddress);
                jsonObjDataToSend.Add("username", computer_state.Username);
                // The enum name with underscores turned into spaces, for example
                // Screen_Saver_Active becomes "Screen Saver Active".
                jsonObjDataToSend.Add("activity_type", computer_state.State.ToString().Replace("_", " "));
                // Sent as UTC with milliseconds and a Z suffix, for example a 14:05:30.250 local
                // time at UTC+2 becomes "2000-01-01T12:05:30.250Z" for that date.
                jsonObjDataToSend.Add("activity_time", computer_state.StateChangeTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

                // When the request came from the agent, nothing is posted; the entry still goes to
                // the results file below.
                if (fromAgent)
                {
                    log.Add($"SendData -> Data sending completed");
                }
                else
                {
                    try
                    {
                        JObject dataToSend = new JObject();
                        dataToSend.Add("cmd", "send_data_windows_login_activity_tracking_results");
                        dataToSend.Add("entry", jsonObjDataToSend);


                        // A failed POST is caught just below, so the entry is still saved to the
                        // results file.
                        await ForensicsCollector.APIClient.POST(resultsUrl, dataToSend);

                        log.Add($"SendData -> Sent entry: {jsonObjDataToSend.ToString(Formatting.None)}");
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"SendData -> Error on sending data: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    log.Add($"SendData -> Data sending completed");
                }
                // The same StringChecks.cmah8SYcGP test used on asset_guid decides whether the
                // file is written.
                if (!StringChecks.cmah8SYcGP(resultsPath))
                {
                    log.Add($"SendData -> Saving entry...");
                    try
                    {
                        FileInfo fileInfo = new FileInfo(resultsPath);
                        fileInfo.Directory.Create(); // If the directory already exists, this method does nothing.
                        // savedEntries starts empty for each instance, so the file holds only this
                        // run's entries, in send order, and replaces what an earlier run wrote.
                        savedEntries.Add(jsonObjDataToSend);
                        // The whole array is rewritten on every call, so after three transitions
                        // the file holds all three entries, not only the last.
                        File.WriteAllText(resultsPath, savedEntries.ToString(Formatting.Indented));
                        log.Add($"SendData -> Saved entry.");
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"SendData -> Error on saving entry: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                {
                    log.Add($"SendData -> Setting results_path not found. Data saving skipped.");
                }
                jsonObjDataToSend = null;

            }
            catch (Exception ex)
            {
                log.Add($"SendData -> SendData error:");
                log.Add(ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        public LoginActivityCollector()
        {
            // Expanded once here, so every read and write in a run uses the same path under the
            // ProgramData folder.
            stateFilePath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\user_activity_state.json");
        }
    }
}
