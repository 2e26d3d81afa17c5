/*
 * Lists the applications registered under the 64-bit and 32-bit Uninstall registry keys of HKLM
 * and reports them. The override entry point passes the job config to CollectAsync, which holds a
 * named mutex for the run and turns each subkey with a display name into an entry keyed by a hash
 * of the asset GUID and key path. If an earlier results file exists, its entries and the new ones
 * go to asset tracking for change analysis, and the file is deleted. The new entries are then
 * saved to results_path and sent to results_url, either by a direct POST or wrapped as an agent
 * command when "from_agent" is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using ForensicsCollector;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppsInstalledInventory
{
    class InventoryAppsInstalledCollector : CollectorBase
    {
        /// <summary>
        /// Passes the config and a log from JobLog on to CollectAsync.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));


        /// <summary>
        /// Set at the start of each CollectAsync run and used for every message that follows,
        /// including the one passed to asset tracking.
        /// </summary>
        Log logger;

        public async Task<object> CollectAsync(JObject jo, Log logger)
        {

            this.logger = logger;

            this.logger.Add("inventory_apps_installed started");

            List<InventoryAppsInstalledEntry> entries = new List<InventoryAppsInstalledEntry>();

            var mutexName = "forensics_inventory_apps_installed";
            // The mutex is held until the run ends; a second call meanwhile returns false at once
            // instead of collecting.
            using var mutex = new HeldMutex(mutexName);
            // Waits at most one millisecond for the mutex before treating the run as a duplicate.
            if (!mutex.WaitOne(1))
            {
                this.logger.Add("Canceled. Another instance of inventory_apps_installed running.");
                // The boxed false marks a canceled run, while a run that gets past the mutex
                // returns true.
                return false;
            }

            // A missing or non-boolean "from_agent" leaves isFromAgent false, which selects the
            // direct POST and the save format with only "entries".
            bool.TryParse(jo["from_agent"]?.ToString(), out bool isFromAgent);

            JArray activityTrackingExcludedValues = new JArray();

            try
            {
                // The "as" cast gives null when the key is missing or holds something other than
                // an array, so the next line falls back to an empty list for AssetTrackingEvents.
                activityTrackingExcludedValues = jo["activity_tracking_excluded_values"] as JArray;
                if (activityTrackingExcludedValues == null)
                    activityTrackingExcludedValues = new JArray();
            }
            catch
            {

            }

            this.logger.Add("Started collecting");

            bool parsed = await Task.FromResult(true);

            List<string> usedKeys = new List<string>();

            // Both views are read because 32-bit programs on 64-bit Windows register under
            // WOW6432Node.
            foreach (var baseKey in new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            })
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    baseKey);
                // A base key that cannot be opened, such as WOW6432Node on 32-bit Windows, is
                // skipped.
                if (key == null) continue;
                try
                {
                    foreach (String keyName in key.GetSubKeyNames())
                    {
                        RegistryKey subkey = key.OpenSubKey(keyName);
                        try
                        {
                            // Only subkeys with a non-blank DisplayName become entries.
                            if (!StringHelper.TextHelpers.IsNullOrWhiteSpace(subkey.GetValue("DisplayName")?.ToString()))
                            {
                                String fullKeyPath = baseKey + @"\" + keyName;

                                InventoryAppsInstalledEntry entry = new InventoryAppsInstalledEntry();
                                entry.device = Environment.MachineName;
                                entry.hostname = Environment.MachineName;
                                entry.displayname = subkey.GetValue("DisplayName")?.ToString();
                                entry.publisher = subkey.GetValue("Publisher")?.ToString();
                                entry.displayversion = subkey.GetValue("DisplayVersion")?.ToString()?.Trim();
                                // Slots 0 through 3 are read next, so SplitVersion has to return
                                // at least four elements.
                                int?[] versions_splitted = VersionParser.SplitVersion(entry.displayversion);
                                entry.version_level1 = versions_splitted[0];
                                entry.version_level2 = versions_splitted[1];
                                entry.version_level3 = versions_splitted[2];
                                entry.version_level4 = versions_splitted[3];
                                entry.versionmajor = subkey.GetValue("VersionMajor")?.ToString()?.Trim();
                                entry.versionminor = subkey.GetValue("VersionMinor")?.ToString()?.Trim();
                                entry.entry_guid = HashHelper.GenerateSHA1Guid(String.Format("{0}¦¦{1}", jo["asset_guid"], fullKeyPath.ToLower()));
                                // The same key path gives the same value only while
                                // DisplayVersion, VersionMajor and VersionMinor are also
                                // unchanged, so a version change alters this GUID but not
                                // entry_guid.
                                entry.modified_entry_guid = HashHelper.GenerateSHA1Guid(entry.entry_guid +
                                    "¦¦" + entry.displayversion +
                                    "¦¦" + entry.versionmajor +
                                    "¦¦" + entry.versionminor);
                                entry.device_guid = jo["asset_guid"].ToString();
                                // Entries with a blank device GUID are dropped, and usedKeys keeps
                                // any entry_guid from being added twice.
                                if (!StringHelper.TextHelpers.IsNullOrWhiteSpace(entry.device_guid) && (!usedKeys.Contains(entry.entry_guid)))
                                {
                                    usedKeys.Add(entry.entry_guid);
                                    entries.Add(entry);
                                }
                            }
                        }
                        finally
                        {
                            if (subkey != null) subkey.Dispose();
                        }
                    }
                }
                finally
                {
                    if (key != null) key.Dispose();
                }
            }

            this.logger.Add(String.Format("Collected entries: {0}", entries.Count));

            // A missing "results_path" becomes "", which fails File.Exists and the blank check
            // below, so no comparison and no save happen.
            string resultsPath = Environment.ExpandEnvironmentVariables(ConfigReader.TryGetValueAsString(jo, "results_path") ?? "");
            string resultsUrl = ConfigReader.TryGetValueAsString(jo, "results_url");
            string jsonResults = JsonConvert.SerializeObject(entries, Newtonsoft.Json.Formatting.None);

            if (File.Exists(resultsPath))
            {
                JArray oldResultsJArray = new JArray();
                try
                {
                    JObject oldStateJSON = JObject.Parse(File.ReadAllText(resultsPath));
                    // The previous run stores its entries as a Base64 string of UTF-8 JSON under
                    // "value", so it has to be decoded in that order before it can be compared; a
                    // run not from the agent stored the plain "entries" array instead.
                    oldResultsJArray = oldStateJSON["value"] == null ? (JArray)oldStateJSON["entries"] : JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(oldStateJSON["value"]?.ToString())));
                }
                catch (Exception ex)
                {
                    this.logger.AddException(ex);
                    this.logger.Add("Error occurred while parsing old app info results: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
                // If parsing threw, this is still the empty array from above, so the analysis runs
                // against no old entries. It is null, and the analysis is skipped, only when the
                // file has neither "value" nor "entries".
                if (oldResultsJArray != null)
                {
                    JObject additionalJO = new JObject();
                    additionalJO.Add("asset_guid", ConfigReader.TryGetValueAsString(jo, "asset_guid"));
                    additionalJO.Add("hostname", ConfigReader.TryGetValueAsString(jo, "hostname"));
                    additionalJO.Add("ip_address", ConfigReader.TryGetValueAsString(jo, "ip_address"));
                    additionalJO.Add("results_url", resultsUrl);
                    // Tracking output goes to a fixed file name in the same folder as the results
                    // file.
                    additionalJO.Add("results_path", Path.Combine(Directory.GetParent(resultsPath).FullName, @"Inventory_Apps_Installed_Tracking.txt"));
                    additionalJO.Add("agent", true);

                    JArray activityTrackingExcludedValuesJSON = null;
                    try
                    {
                        // Holds the current run's entries parsed back from jsonResults. If parsing
                        // fails, it stays null and is passed to the analysis as is.
                        activityTrackingExcludedValuesJSON = JArray.Parse(jsonResults);
                    }
                    catch
                    {

                    }
                    AssetTracking.AssetTrackingEvents appinsinst = new AssetTracking.AssetTrackingEvents(this.logger, additionalJO, activityTrackingExcludedValues);
                    // Compares the previous run's entries (first) with the current ones (second)
                    // in the Application category.
                    await appinsinst.AnalyzeChangeAsync(InventoryModel.InventoryCategory.Application, oldResultsJArray, activityTrackingExcludedValuesJSON);
                }
                try
                {
                    // The old file is removed whether or not the analysis ran, and a failed delete
                    // is ignored. The new results are written to the same path below.
                    File.Delete(resultsPath);
                }
                catch
                {

                }
            }

            // Encodes the UTF-8 bytes of the JSON; for example, an empty list "[]" becomes "W10=".
            string resultsEncoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonResults));

            JObject results = new JObject();
            results.Add("value", resultsEncoded);
            results.Add("device_id", jo["asset_guid"].ToString());
            // A missing "ip_address" key leaves host null; a missing "asset_guid" throws above.
            results.Add("host", jo["ip_address"]?.ToString());
            results.Add("inventory", "apps_installed");
            results.Add("broker_callback_url", ConfigReader.TryGetValueAsString(jo, "broker_callback_url"));

            if (!StringHelper.TextHelpers.IsNullOrWhiteSpace(resultsPath))
            {
                this.logger.Add("Saving results");
                try
                {
                    string expandedPath = Environment.ExpandEnvironmentVariables(resultsPath);
                    // Creates the target folder first so that WriteAllText does not fail on a
                    // missing directory.
                    new System.IO.FileInfo(expandedPath).Directory.Create();

                    JObject resultsForSaving = new JObject();
                    try
                    {
                        resultsForSaving.Add("entries", JArray.Parse(jsonResults));
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("Saving error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                    // When called from the agent, the full results object with the Base64 "value"
                    // is saved; otherwise only the readable "entries" array is written. The parsing
                    // of old results reads either.
                    if (isFromAgent)
                    {
                        resultsForSaving = results;
                    }

                    // If "entries" could not be added, an empty object is written in the non-agent
                    // case.
                    File.WriteAllText(expandedPath, resultsForSaving.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception ex)
                {
                    this.logger.AddException(ex);
                    this.logger.Add("Saving error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }

            if (!StringHelper.TextHelpers.IsNullOrWhiteSpace(resultsUrl))
            {
                // Nothing is sent when the scan found no entries, even if a URL is configured.
                if (entries.Count > 0)
                {
                    this.logger.Add("Sending data");
                    try
                    {
                        if (!isFromAgent)
                        {
                            // The results object goes out unwrapped; a null response only
                            // suppresses the success message.
                            var res = await APIClient.POST(resultsUrl, results);
                            if (res != null)
                            {
                                this.logger.Add(String.Format("Data was sent including entries: {0}", entries.Count));
                            }
                        }
                        else
                        {
                            // In agent mode the same results object travels as "content" of a
                            // "send_data_win_inventory" command, sent through a synchronous Call.
                            JObject agentRequestObject = new JObject();
                            agentRequestObject.Add("cmd", "send_data_win_inventory");
                            agentRequestObject.Add("content", results);
                            ApiResult apiResult = new APIClient(resultsUrl).Call(agentRequestObject);
                            if (!apiResult.Success)
                            {
                                this.logger.Add("Data sending error:");
                                // Logs the result text, falling back to the raw response and then
                                // to an empty string.
                                this.logger.Add(apiResult.Result ?? apiResult.Raw ?? "");
                            }
                            else
                            {
                                this.logger.Add(String.Format("Data was sent including entries: {0}", entries.Count));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("Data sending error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                {
                    this.logger.Add("There is no logs found to be sent. Data sending skipped.");
                }
            }
            else
            {
                this.logger.Add("Setting results_url not found. Data sending skipped");
            }

            this.logger.Add("inventory_apps_installed finished");
            // parsed was set to true before scanning and is never changed, so every run that
            // passes the mutex returns true.
            return parsed;
        }

    }
}
