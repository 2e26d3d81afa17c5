/*
 * Runs one Microsoft Defender health pass under a named lock, then reports what it found. Collect
 * binds the JSON config to MicrosoftDefenderSettings and reads the last run times. It then gathers
 * Defender data, optionally updates signatures, runs quick or full scans when the settings allow
 * given those times, runs custom commands, configures modules and sends the data. Next it runs the
 * MDE client analyzer when due and sends that data too. Each send posts one entry to the results
 * URL and, when a results path is set, rewrites the file with every entry in savedEntries. The two
 * stages catch their own errors, so a failure in the first still lets the analyzer stage run.
 */
using EndPointDataCollector;
using EndPointDataCollector.Collectors.MicrosoftDefenderHealth;
using ForensicsCollector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Qf21daywBCjEPBbhTcv
{
    class MicrosoftDefenderHealthDataCollector : CollectorBase
    {
        /// <summary>
        /// Assigned only inside Collect, and both send methods read it, so Collect must bind it
        /// before either send is called.
        /// </summary>
        MicrosoftDefenderSettings setting;
        // The entries this pass saved: the results file holds them all.
        JArray savedEntries = new JArray();

        /// <summary>
        /// Only the config object is passed on; configPath is not used.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Collect(config);

        /// <summary>
        /// Returns true once the lock is taken and the pass runs, false if the config cannot be
        /// bound or the lock is not won, and boxed 0 when the results URL or asset id is empty;
        /// errors inside the lock are logged rather than thrown.
        /// </summary>
        public async Task<object> Collect(Newtonsoft.Json.Linq.JObject jo)
        {
            // Stays false unless the lock is taken, and is what the final return gives back even
            // after a caught error.
            bool flag = false;
            Logger.LogFileWriter("Endpoint security software data collection started...");
            try
            {
                // The using block disposes the lock holder on every return path, including the
                // early ones.
                using (HeldMutex mutex = new HeldMutex("endpoint_security_software"))
                {
                    // Tries the named lock with a timeout of 1000; if it is not won, the else
                    // branch logs and returns false without collecting anything.
                    if (mutex.WaitOne(1000, false))
                    {
                        Logger.LogFileWriter("Collection started");
                        // flag becomes true here, before the settings are checked, so any error
                        // caught in the stages below still leaves the method returning true.
                        flag = await Task.FromResult<bool>(true);
                        try
                        {
                            // A config that cannot be mapped to the settings type throws here and
                            // ends the pass with false.
                            setting = jo.ToObject<MicrosoftDefenderSettings>();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogFileWriter($"Microsoft Defender configuration is invalid: {ex.Message}{"\n\tStack Trace:\n"}{ex.StackTrace}");
                            return false;
                        }

                        // AssetId is checked through its string form, so a null or empty string
                        // stops the pass before any data is gathered.
                        if (setting.ResultsUrl is null || setting.AssetId.ToString().IsNullOrEmpty())
                        {
                            Logger.LogFileWriter("Results url or asset guid is empty or null. Terminating.");
                            return 0;
                        }

                        // Read once, so every check below compares against times from before this
                        // pass; each Save call records its run only after that run returns.
                        var lastExecutions = MicrosoftDefenderModulesExecutionTime.GetLastExecutions();

                        try
                        {
                            MicrosoftDefenderData defenderData = new MicrosoftDefenderData();
                            // Collected first; the steps below act on this same object, which is
                            // then sent as a whole.
                            defenderData.CollectData();

                            if (setting.EnableSignatureUpdate) defenderData.EnableSignatureUpdate();

                            // The scan time is saved only after PerformScan returns, so a scan
                            // that throws goes unrecorded and the rest of this stage, including
                            // the send, is skipped.
                            if (setting.CanPerformQuickScan(lastExecutions.QuickScanLastExecution))
                            {
                                defenderData.PerformScan(quick: true);
                                lastExecutions.SaveQuickScanLastExecution();
                            }

                            if (setting.CanPerformFullScan(lastExecutions.FullScanLastExecution))
                            {
                                defenderData.PerformScan(quick: false);
                                lastExecutions.SaveFullScanLastExecution();
                            }

                            // CustomCommand runs before InitializationScript, both through
                            // RunCustomCommand; each is skipped when null or empty.
                            if (!setting.CustomCommand.IsNullOrEmpty()) defenderData.RunCustomCommand(setting.CustomCommand);

                            if (!setting.InitializationScript.IsNullOrEmpty()) defenderData.RunCustomCommand(setting.InitializationScript);

                            // Enabling all modules wins: mandatory then optional modules are
                            // configured and the mandatory-only flag is ignored.
                            if (setting.EnableAllModulesIfNotRunning)
                            {
                                defenderData.ConfigureMandatoryModules();
                                defenderData.ConfigureOptinalModules();
                            }
                            else if (setting.EnableMandatoryModulesIfNotRunning)
                            {
                                defenderData.ConfigureMandatoryModules();
                            }

                            // Sent even when no scan ran; an exception from any earlier step in
                            // this block skips the send, but the analyzer stage below still runs.
                            await SendMicrosoftDefenderHealthResults(defenderData);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogFileWriter($"MicrosoftDefenderHealthAnalysis -> Error on collecting Microsoft Defender data:{ex.Message+(ex.InnerException != null ? "\n\tinner message: "+ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                        }

                        try
                        {
                            // Built before the due check, so when the analyzer is not due
                            // CollectData is skipped but the object is still sent.
                            MDEClientAnalyzerData analyzerData = new MDEClientAnalyzerData(setting);
                            if (setting.CanPerformMDEClientAnalyzer(lastExecutions.MDEClientAnalyzerLastExecution))
                            {
                                analyzerData.CollectData();
                                lastExecutions.SaveMDEAnalysisLastExecution();
                            }

                            await SendMDEClientAnalyzerResults(analyzerData);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogFileWriter($"MicrosoftDefenderHealthAnalysis -> Error on running MDE Client Analyzer:{ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                        }
                    }
                    else
                    {
                        Logger.LogFileWriter("Canceled. Another instance of security software data colleciton running.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors thrown outside the two stage handlers end here; the method then falls
                // through and returns flag.
                Logger.LogFileWriter($"MicrosoftDefenderHealthAnalysis collection error:{ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
            }

            Logger.LogFileWriter("Endpoint software security data collection finished.");
            return flag;
        }

        /// <summary>
        /// Posts the health entry, then saves it to disk; returns null when the URL or path is
        /// missing and 0 otherwise, logging any error instead of throwing.
        /// </summary>
        async Task<Object> SendMicrosoftDefenderHealthResults(MicrosoftDefenderData data)
        {
            try
            {
                if (setting.ResultsUrl is null)
                {
                    Logger.LogFileWriter("SendMicrosoftDefenderHealthResults -> Url is null or empty. Data sending skipped.");
                    return null;
                }

                // The data object's serialized members become the entry; JObject.Add throws if one
                // of the four added names already exists, which the outer catch logs.
                var entryData = JObject.FromObject(data);
                entryData.Add("asset_guid", setting.AssetId);
                entryData.Add("hostname", setting.HostName);
                entryData.Add("ip_address", setting.IPAddress.ToString());
                // entry_guid comes only from the asset id, so every entry this asset sends, the
                // analyzer one included, carries the same value.
                entryData.Add("entry_guid", setting.AssetId.ToString().GenerateMD5HashAsGuid());

                try
                {
                    // The payload names a remote method and wraps the entry in a one-element
                    // argument array.
                    var response = await APIClient.POST(setting.ResultsUrl.ToString(),
                    JObject.FromObject(new
                    {
                        realtime_method_name = "send_data_asset_data_microsoft_defender_results",
                        realtime_method_args = new JArray { entryData },
                    }));

                    // A null response, a missing success field or text that does not parse as a
                    // boolean all leave flag false and take the error branch.
                    Boolean.TryParse(response?["success"]?.ToString(), out var flag);

                    if (!flag)
                    {
                        Logger.LogFileWriter($"SendMicrosoftDefenderHealthResults -> Error occured while sending defender entry: {response?["result"]}");
                    }
                    else
                    {
                        Logger.LogFileWriter("SendMicrosoftDefenderHealthResults -> Sent defender entry.");
                    }
                }
                catch(Exception ex)
                {
                    Logger.LogFileWriter($"SendMicrosoftDefenderHealthResults: error: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                }

                // Saving still happens after a failed POST, since POST errors are caught above;
                // only an empty path skips it.
                if (setting.ResultsPath.IsNullOrEmpty())
                {
                    Logger.LogFileWriter("SendMicrosoftDefenderHealthResults -> Result path is null or empty. Data saving skipped.");
                    return null;
                }

                Logger.LogFileWriter("SendMicrosoftDefenderHealthResults -> Saving entries...");
                var storeAt = new FileInfo(setting.ResultsPath);
                // Creates the parent folder so the write below does not fail on a fresh machine;
                // the analyzer send writes to the same path, adding its entry to this one.
                storeAt.Directory.Create();
                // savedEntries belongs to the instance, so the written array also holds entries
                // saved by earlier calls on the same instance.
                savedEntries.Add(entryData);
                // WriteAllText replaces the whole file each time, which is why the full array is
                // written rather than just the new entry.
                File.WriteAllText(setting.ResultsPath, JsonConvert.SerializeObject(savedEntries, Formatting.Indented));
                Logger.LogFileWriter("SendMicrosoftDefenderHealthResults -> Saved defender entry.");
            }
            catch (Exception ex)
            {
                Logger.LogFileWriter($"SendMicrosoftDefenderHealthResults: Error: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
            }

            return 0;
        }

        /// <summary>
        /// Same flow as the health send, with a different remote method name and an extra null
        /// check on the analyzer data.
        /// </summary>
        async Task<Object> SendMDEClientAnalyzerResults(MDEClientAnalyzerData analyzerData)
        {
            try
            {
                if (setting.ResultsUrl is null)
                {
                    Logger.LogFileWriter("SendMDEClientAnalyzerResults -> Url is null or empty. Data sending skipped.");
                    return null;
                }
                
                if(analyzerData == null)
                {
                    Logger.LogFileWriter("SendMDEClientAnalyzerResults -> Analyzer data is null. Data sending skipped.");
                    return null;
                }

                var entryData = JObject.FromObject(analyzerData);
                entryData.Add("asset_guid", setting.AssetId);
                entryData.Add("hostname", setting.HostName);
                entryData.Add("ip_address", setting.IPAddress.ToString());
                entryData.Add("entry_guid", setting.AssetId.ToString().GenerateMD5HashAsGuid());

                try
                {
                    var response = await APIClient.POST(setting.ResultsUrl.ToString(),
                    JObject.FromObject(new
                    {
                        realtime_method_name = "send_data_asset_data_microsoft_defender_mde_results",
                        realtime_method_args = new JArray { entryData },
                    }));

                    Boolean.TryParse(response?["success"]?.ToString(), out var flag);

                    if (!flag)
                    {
                        Logger.LogFileWriter($"SendMDEClientAnalyzerResults -> Error occured while sending analyzer entry: {response?["result"]}");
                    }
                    else
                    {
                        Logger.LogFileWriter("SendMDEClientAnalyzerResults -> Sent analyzer entry.");
                    }
                }
                catch(Exception ex)
                {
                    Logger.LogFileWriter($"SendMDEClientAnalyzerResults: error: {ex.Message+(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                }

                // As in the health send, a failed POST does not stop the save.
                if (setting.ResultsPath.IsNullOrEmpty())
                {
                    Logger.LogFileWriter("SendMDEClientAnalyzerResults -> Result path is null or empty. Data saving skipped.");
                    return null;
                }

                Logger.LogFileWriter("SendMDEClientAnalyzerResults -> Saving entries...");
                var storeAt = new FileInfo(setting.ResultsPath);
                storeAt.Directory.Create();
                // Both sends use the same results path, so the health entry saved earlier in the
                // same pass is written again beside this one.
                savedEntries.Add(entryData);
                // If both saves ran in one pass, the file ends as a two-element array: health
                // entry first, then analyzer entry.
                File.WriteAllText(setting.ResultsPath, JsonConvert.SerializeObject(savedEntries, Formatting.Indented));
                Logger.LogFileWriter("SendMDEClientAnalyzerResults -> Saved analyzer entry.");
            }
            catch (Exception ex)
            {
                Logger.LogFileWriter($"SendMDEClientAnalyzerResults: Error: {ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
            }

            // Returns 0 both on success and after a logged error; only the early skips return
            // null.
            return 0;
        }
    }
}
