/*
 * Collects how long ago Windows last searched for and installed updates on this machine, and
 * reports it as one JSON entry. RunAsync takes a lock, checks results_url and asset_guid in the
 * settings, then runs two PowerShell queries in turn: the Windows Update auto-update results and
 * the newest installed hotfix. Each query has its own timeout and catch, so one failing still
 * leaves the other's data usable. The later of the two installation dates is kept and day gaps to
 * now are computed. The entry is posted to results_url when from_agent is true and written to
 * results_path when that is set.
 */
using AKtyUxDiFfwlcKsJIku;
using AmsBeQhgEobvZONpWVy;
using nRHd5WTVYdyHmZKqDNc;
using EndPointDataCollector;
using EndPointDataCollector.Helpers;
using ForensicsCollector;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsLastUpdateTracking
{
    internal class WindowsLastUpdateTracker : TrackingTaskBase
    {
        /// <summary>
        /// Set again on each RunAsync call and used by every later log line in that run.
        /// </summary>
        private EndPointDataCollector.Log logger;

        public async Task<object> RunAsync(JObject settings, EndPointDataCollector.Log log)
        {
            logger = log;
            logger.Add("Windows last update tracking analysis started");
            bool result = false;
            string mutexName = "forensics_windows_last_update_tracking";
            // The named mutex is visible to other processes, so two copies of this task cannot run
            // at once even when they are in separate processes. It is let go in the finally
            // block below.
            HeldMutex mutex = new HeldMutex(mutexName);
            try
            {
                // Waits up to 1000 ms for the lock. Returning here still runs the finally block,
                // but it skips the "finished" log at the end of the method.
                if (!mutex.WaitOne(1000, false))
                {
                    logger.Add("Canceled. Another instance of windows last update tracking is running.");
                    return false;
                }
                // Completes at once, so result is true from here on, even if both queries or the
                // send fail later.
                bool started = await Task.FromResult(true);
                result = started;
                string resultsUrl = settings["results_url"]?.ToString();
                if (StringChecks.Uwih96JwTv(resultsUrl))
                {
                    logger.Add("results_url is empty or null. Terminating.");
                    // Returns integer 0, while the lock-failure path returns false and the normal
                    // path returns true. Callers get different boxed types through object.
                    // results_url is required here even when from_agent is false and nothing is
                    // posted.
                    return 0;
                }
                string assetGuid = settings["asset_guid"]?.ToString();
                if (StringChecks.Uwih96JwTv(assetGuid))
                {
                    // The message says device_guid, but the setting read is asset_guid.
                    logger.Add("device_guid is empty or null. Terminating.");
                    return 0;
                }
                string hostname = settings["hostname"]?.ToString();
                string ipAddress = settings["ip_address"]?.ToString();
                string resultsPath = settings["results_path"]?.ToString();
                // Lowercases and then trims, so " TRUE " counts as true. A missing key or any
                // other text leaves fromAgent false.
                bool fromAgent = settings["from_agent"]?.ToString()?.ToLower()?.Trim() == "true";
                // Applies to each script separately, so the two queries can take about 20 seconds
                // in total.
                int timeoutMs = 10000;
                JObject autoUpdateResults = null;
                try
                {
                    string script1 = "(New-Object -com \"Microsoft.Update.AutoUpdate\"). Results |  ConvertTo-Json";
                    logger.Add("Running script 1 to get Windows last update status: \"" + script1 + "\".");
                    // Each script gets its own new runspace, which is disposed after its result is
                    // read or its wait times out.
                    System.Management.Automation.PowerShell powerShell1 = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace);
                    powerShell1.AddScript(script1);
                    var asyncResult1 = powerShell1.BeginInvoke();
                    // On timeout EndInvoke is never called. The pipeline is only logged about and
                    // disposed, and autoUpdateResults stays null.
                    if (asyncResult1.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        var output1 = powerShell1.EndInvoke(asyncResult1).Cast<System.Management.Automation.PSObject>().ToList();
                        if (output1 != null && output1.Count > 0)
                        {
                            try
                            {
                                // Only the first output object is parsed. Parse errors are
                                // swallowed and leave the result null, so the dates fall back to
                                // DateTime.MinValue further down.
                                autoUpdateResults = JObject.Parse(output1[0].ToString());
                            }
                            catch { }
                        }
                        output1.Clear();
                        output1 = null;
                    }
                    else
                    {
                        logger.Add($"Unable to complete running powershell script 1 within {timeoutMs} milliseconds");
                    }
                    powerShell1.Dispose();
                    powerShell1 = null;
                }
                catch (Exception ex)
                {
                    logger.AddException(ex);
                    logger.Add("Error on running script 1: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
                JObject hotFixResult = null;
                try
                {
                    // Sorts every hotfix by InstalledOn, newest first, keeps one, and outputs just
                    // that date as JSON.
                    string script2 = "Get-HotFix | Sort-Object InstalledOn -Descending | Select-Object -First 1 | Select-Object InstalledOn | ConvertTo-Json";
                    logger.Add("Running script 2 to get Windows last update status: \"" + script2 + "\".");
                    System.Management.Automation.PowerShell powerShell2 = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace);
                    powerShell2.AddScript(script2);
                    var asyncResult2 = powerShell2.BeginInvoke();
                    if (asyncResult2.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        var output2 = powerShell2.EndInvoke(asyncResult2).Cast<System.Management.Automation.PSObject>().ToList();
                        if (output2 != null && output2.Count > 0)
                        {
                            try
                            {
                                hotFixResult = JObject.Parse(output2[0].ToString());
                            }
                            catch { }
                        }
                        output2.Clear();
                        output2 = null;
                    }
                    else
                    {
                        logger.Add($"Unable to complete running powershell script 2 within {timeoutMs} milliseconds");
                    }
                    powerShell2.Dispose();
                    powerShell2 = null;
                }
                catch (Exception ex)
                {
                    logger.AddException(ex);
                    logger.Add("Error on running script 2: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
                DateTime lastSearchSuccessDate = DateTime.MinValue;
                DateTime lastInstallationSuccessDate = DateTime.MinValue;
                if (autoUpdateResults != null)
                {
                    // TryParse sets the out value to DateTime.MinValue when the field is missing
                    // or unparsable.
                    DateTime.TryParse(autoUpdateResults["LastSearchSuccessDate"]?.ToString(), out lastSearchSuccessDate);
                    DateTime.TryParse(autoUpdateResults["LastInstallationSuccessDate"]?.ToString(), out lastInstallationSuccessDate);
                }
                if (hotFixResult != null)
                {
                    DateTime hotFixInstalledOn;
                    DateTime.TryParse(hotFixResult["InstalledOn"]?["value"]?.ToString(), out hotFixInstalledOn);
                    // Keeps the later of the two installation dates. For example, an auto-update
                    // date of 1 March and a hotfix date of 10 March leave 10 March.
                    if (hotFixInstalledOn > lastInstallationSuccessDate)
                    {
                        lastInstallationSuccessDate = hotFixInstalledOn;
                    }
                }
                JObject entry = null;
                int searchDifferenceDays = -1;
                try
                {
                    // Days is truncated, so a gap of 36 hours gives 1. A date left at
                    // DateTime.MinValue does not throw here; it gives a count in the hundreds of
                    // thousands rather than -1.
                    searchDifferenceDays = (DateTime.Now - lastSearchSuccessDate).Days;
                }
                catch { }
                int installationDifferenceDays = -1;
                try
                {
                    installationDifferenceDays = (DateTime.Now - lastInstallationSuccessDate).Days;
                }
                catch { }
                entry = new JObject();
                entry.Add("asset_guid", assetGuid);
                entry.Add("hostname", hostname);
                entry.Add("ip_address", ipAddress);
                entry.Add("last_search_success_date", lastSearchSuccessDate.ToJSONTime());
                // Only the installation date is shifted by two minutes before serialization; the
                // search date is sent unchanged.
                entry.Add("last_installation_success_date", lastInstallationSuccessDate.AddMinutes(2).ToJSONTime());
                entry.Add("last_search_success_date_difference_days", searchDifferenceDays);
                entry.Add("last_installation_success_date_difference_days", installationDifferenceDays);
                // Takes assetGuid alone as input.
                entry.Add("entry_guid", HashEncoder.oRETEVeqj3((assetGuid ?? "")));
                // Built from values already stored in entry: the serialized, shifted installation
                // date and the search-difference day count, joined with "¦¦". It therefore changes
                // whenever either of those changes, such as when the day count goes up.
                entry.Add("modified_entry_guid", HashEncoder.oRETEVeqj3(string.Format("{0}¦¦{1}¦¦{2}", entry["entry_guid"], entry["last_installation_success_date"], entry["last_search_success_date_difference_days"])));
                logger.Add("Collected data.");
                if (entry != null)
                {
                    logger.Add("Sending data...");
                    if (fromAgent)
                    {
                        try
                        {
                            JObject request = new JObject();
                            request.Add("cmd", "send_data_windows_last_update_tracking_results");
                            request.Add("entry", entry);
                            // If the post fails, the error is logged and the file save below still
                            // runs.
                            await APIClient.POST(resultsUrl, request);
                            logger.Add("Sent data.");
                        }
                        catch (Exception ex)
                        {
                            logger.AddException(ex);
                            logger.Add("Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                        logger.Add("Data sending completed");
                    }
                    else
                    {
                        // When fromAgent is false nothing is posted, but the same completion
                        // message is logged.
                        logger.Add("Data sending completed");
                    }
                    if (!StringChecks.Uwih96JwTv(resultsPath))
                    {
                        logger.Add("saving entries...");
                        try
                        {
                            FileInfo fileInfo = new FileInfo(resultsPath);
                            // Creates any missing parent folders. An existing folder is left as
                            // is, and WriteAllText overwrites an existing file.
                            fileInfo.Directory.Create();
                            System.IO.File.WriteAllText(resultsPath, entry.ToString(Newtonsoft.Json.Formatting.Indented));
                            logger.Add("Saved entry");
                        }
                        catch (Exception ex)
                        {
                            logger.AddException(ex);
                            logger.Add("Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else
                    {
                        logger.Add("Setting results_path not found. Data saving skipped.");
                    }
                    resultsPath = null;
                    entry = null;
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns and any
                // uncaught exception.
                mutex?.Dispose();
            }
            mutex = null;
            logger.Add("Windows last update tracking analysis finished");
            // Reached only when the try block finished without returning early; result is true
            // here.
            return result;
        }
    }
}
