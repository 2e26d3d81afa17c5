/*
 * Reports how long ago Windows last searched for and installed updates on this machine. RunAsync
 * takes a JSON config, holds a named mutex so only one run proceeds at a time, and queries two
 * PowerShell sources in turn: the Windows Update COM object for search and installation dates, and
 * the newest hotfix's install date. The later installation date wins, both dates become day
 * counts, and a JSON entry with hashed identifiers is built. The entry is posted to results_url
 * when from_agent is set and written to results_path when one is given.
 */
namespace WindowsUpdateTracking
{
    using System;
    using System.Linq;
    using System.Management.Automation;
    using Newtonsoft.Json.Linq;
    using EndPointDataCollector;
    using EndPointDataCollector.Helpers;
    using ForensicsCollector;
    using System.Threading;
    using System.Threading.Tasks;

    class WindowsLastUpdateTracker : CollectorBase
    {
        /// <summary>
        /// Assigned at the start of each RunAsync call and used for every message of that run.
        /// </summary>
        private Log log;
        /// <summary>
        /// Passes the config on to RunAsync with the logger that JobLog returns for it; the task
        /// completes with RunAsync's result.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

        public async Task<Object> RunAsync(JObject jo, Log logger)
        {
            log = logger;

            log.Add("Windows last update tracking analysis started");
            // Becomes true only once the mutex is acquired, and this is what the method returns at
            // the end; the early exits return their own values instead.
            bool ret = false;

            const string mutexId = "forensics_windows_last_update_tracking";
            using (var m = new HeldMutex(mutexId))
            {
                // Waits up to 1000 ms; if another holder keeps the mutex longer, the run stops and
                // returns false without collecting anything.
                if (!m.WaitOne(1000, false))
                {
                    log.Add("Canceled. Another instance of windows last update tracking is running.");
                    return false;
                }

                // The zero delay is already complete, so this await does not yield.
                await Task.Delay(0);
                ret = true;

                string results_url = jo["results_url"]?.ToString();
                // Both results_url and asset_guid are required even when nothing will be posted; a
                // missing one ends the run with 0.
                if (String.IsNullOrEmpty(results_url))
                {
                    log.Add("results_url is empty or null. Terminating.");
                    return 0;
                }

                string device_guid = jo["asset_guid"]?.ToString();
                if (String.IsNullOrEmpty(device_guid))
                {
                    log.Add("device_guid is empty or null. Terminating.");
                    return 0;
                }

                string hostname = jo["hostname"]?.ToString();
                string ip_address = jo["ip_address"]?.ToString();

                string results_path = jo["results_path"]?.ToString();

                // Only the text "true", in any case and ignoring surrounding spaces, enables
                // posting; a missing key leaves it false.
                bool from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim() == "true";

                // Applied to each script separately, so the two queries can wait up to 20 seconds
                // in total.
                int ps_timeout = 10000; // 10 seconds


                // ### Script 1
                JObject last_installation_json = null;
                try
                {
                    // The AutoUpdate Results object carries LastSearchSuccessDate and
                    // LastInstallationSuccessDate, which are read after both scripts have run.
                    string ps_command = "(New-Object -com \"Microsoft.Update.AutoUpdate\"). Results |  ConvertTo-Json";

                    log.Add($"Running script 1 to get Windows last update status: \"{ps_command}\".");

                    PowerShell ps_runner = PowerShell.Create(RunspaceMode.NewRunspace);
                    ps_runner.AddScript(ps_command);

                    var res = ps_runner.BeginInvoke();
                    // On timeout EndInvoke is not called, the runner is disposed and
                    // last_installation_json stays null.
                    if (res.AsyncWaitHandle.WaitOne(ps_timeout))
                    {
                        var o = ps_runner.EndInvoke(res)?.Cast<PSObject>()?.ToList();
                        if (o != null && o.Count > 0)
                        {
                            // Only the first output object is parsed; text that is not a JSON
                            // object is ignored and leaves the variable null.
                            try { last_installation_json = JObject.Parse(o[0].ToString()); } catch { }
                        }
                        o?.Clear(); o = null;
                    }
                    else
                    {
                        log.Add($"Unable to complete running powershell script 1 within {ps_timeout} milliseconds");
                    }
                    ps_runner.Dispose();
                    ps_runner = null;
                }
                catch (Exception e)
                {
                    log.AddException(e);
                    log.Add("Error on running script 1: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                }


                // ### Script 2
                JObject last_installation_json_2 = null;
                try
                {
                    // Sorting newest first and keeping one item yields the latest hotfix, reduced
                    // to its InstalledOn property.
                    string ps_command = "Get-HotFix | Sort-Object InstalledOn -Descending | Select-Object -First 1 | Select-Object InstalledOn | ConvertTo-Json";

                    log.Add($"Running script 2 to get Windows last update status: \"{ps_command}\".");

                    PowerShell ps_runner = PowerShell.Create(RunspaceMode.NewRunspace);
                    ps_runner.AddScript(ps_command);

                    var res = ps_runner.BeginInvoke();
                    if (res.AsyncWaitHandle.WaitOne(ps_timeout))
                    {
                        var o = ps_runner.EndInvoke(res)?.Cast<PSObject>()?.ToList();
                        if (o != null && o.Count > 0)
                        {
                            try { last_installation_json_2 = JObject.Parse(o[0].ToString()); } catch { }
                        }
                        o?.Clear(); o = null;
                    }
                    else
                    {
                        log.Add($"Unable to complete running powershell script 2 within {ps_timeout} milliseconds");
                    }
                    ps_runner.Dispose();
                    ps_runner = null;
                }
                catch (Exception e)
                {
                    log.AddException(e);
                    log.Add("Error on running script 2: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                }


                // MinValue stands for an unknown date: a field that is missing or fails to parse
                // leaves its date here.
                DateTime dtS = DateTime.MinValue;
                DateTime dtI = DateTime.MinValue;

                if (last_installation_json != null)
                {
                    DateTime.TryParse(last_installation_json["LastSearchSuccessDate"]?.ToString(), out dtS);
                    DateTime.TryParse(last_installation_json["LastInstallationSuccessDate"]?.ToString(), out dtI);
                }
                if (last_installation_json_2 != null)
                {
                    // Windows PowerShell's ConvertTo-Json writes a DateTime as an object, so the
                    // date string is read from its "value" property; PowerShell 7 writes it plain.
                    JToken installedOn = last_installation_json_2["InstalledOn"];
                    DateTime.TryParse((installedOn is JObject ? installedOn["value"] : installedOn)?.ToString(), out DateTime dt);
                    // Keeps whichever installation date is later; if the newest hotfix was
                    // installed three days after the COM date, the hotfix date is used. An
                    // unparsed dt is MinValue and never replaces dtI.
                    if (dt > dtI) dtI = dt;
                }

                JObject o_data = null;

                int lastSearch;
                // Whole days elapsed, truncated; an unknown date at MinValue yields the days since
                // year 1, and a date in the future yields a negative count.
                try { lastSearch = (int)(DateTime.Now - dtS).Days; }
                catch { lastSearch = -1; }
                int lastInstall;
                try { lastInstall = (int)(DateTime.Now - dtI).Days; }
                catch { lastInstall = -1; }

                o_data = new JObject();
                o_data.Add("asset_guid", device_guid);
                o_data.Add("hostname", hostname);
                o_data.Add("ip_address", ip_address);
                o_data.Add("last_search_success_date", dtS.ToJSONTime());
                // Only the reported installation date is shifted two minutes forward; the day
                // difference above uses the unshifted dtI.
                o_data.Add("last_installation_success_date", dtI.AddMinutes(2).ToJSONTime());
                o_data.Add("last_search_success_date_difference_days", lastSearch);
                o_data.Add("last_installation_success_date_difference_days", lastInstall);
                // Depends only on the device guid, so it stays the same for a device across runs.
                o_data.Add("entry_guid", EntryHasher.GetString2SHA2HashString(device_guid ?? ""));
                // Joins entry_guid, the serialized installation date and the search-day count with
                // "¦¦" before hashing, so this value changes whenever either of the last two
                // changes.
                o_data.Add("modified_entry_guid", EntryHasher.GetString2SHA2HashString($"{o_data["entry_guid"]}¦¦{o_data["last_installation_success_date"]}¦¦{o_data["last_search_success_date_difference_days"]}"));

                log.Add($"Collected data.");

                if (o_data != null)
                {
                    log.Add($"Sending data...");

                    // When the run is not from the agent nothing is posted, though the log still
                    // reports sending as completed.
                    if (from_agent)
                    {
                        try
                        {
                            JObject post_data = new JObject();
                            post_data.Add("cmd", "send_data_windows_last_update_tracking_results");
                            post_data.Add("entry", o_data);
                            // A failed POST is logged and the run goes on to save the file.
                            await APIClient.POST(results_url, post_data);
                            log.Add($"Sent data.");
                        }
                        catch (Exception e)
                        {
                            log.AddException(e);
                            log.Add("Error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                        }
                        log.Add("Data sending completed");
                    }
                    else
                    {
                        log.Add("Data sending completed");
                    }


                    // Saving is independent of from_agent: any non-empty results_path gets the
                    // entry.
                    if (!String.IsNullOrEmpty(results_path))
                    {
                        log.Add($"saving entries...");

                        try
                        {
                            System.IO.FileInfo fi = new System.IO.FileInfo(results_path);
                            // Creates the parent directory first so WriteAllText does not fail on
                            // a missing folder; an existing file is overwritten.
                            fi.Directory.Create();

                            System.IO.File.WriteAllText(results_path, o_data.ToString(Newtonsoft.Json.Formatting.Indented));

                            log.Add($"Saved entry");
                        }
                        catch (Exception e)
                        {
                            log.AddException(e);
                            log.Add("Error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                        }
                    }
                    else
                    {
                        log.Add("Setting results_path not found. Data saving skipped.");
                    }

                }
            }

            log.Add("Windows last update tracking analysis finished");
            // True whenever the mutex was acquired, even if the scripts, the POST or the file
            // write failed.
            return ret;
        }
    }
}
