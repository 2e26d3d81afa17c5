/*
 * Builds an inventory of installed applications from the machine's registry uninstall keys and
 * delivers it as JSON to a file, an HTTP endpoint, or both. CollectAsync first takes a named mutex
 * so that only one run proceeds. It then walks both uninstall key paths and turns each subkey with
 * a display name into an entry, keyed by a hash of the machine name and key path. The entries are
 * serialized once and reused for the file output and, base64-encoded, inside a callback object
 * that also carries the device and routing fields from the config. Errors while saving or sending
 * are logged and do not end the run.
 */
using EndPointDataCollector.Collectors;
using ForensicsCollector;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace InstalledAppsInventory
{
    class AppsInstalledCollector : CollectorBase
    {
        /// <summary>
        /// Forwards the config to CollectAsync with a logger obtained from JobLog(config);
        /// configPath is not passed on.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        /// <summary>
        /// Set at the start of each CollectAsync call, so every later log line in that call goes to
        /// the sink it was given.
        /// </summary>
        ILogSink logger;

        public async Task<object> CollectAsync(JObject data, ILogSink logger)
        {
            this.logger = logger;
            this.logger.Add("inventory_apps_installed started");
            List<InventoryAppsInstalledEntry> entries = new List<InventoryAppsInstalledEntry>();
            List<string> list_entry_guid = new List<string>();

            bool success = false;

            // singleton execution
            string mutex_name = @"forensics_inventory_apps_installed";
            // Held until the method returns, so the lock covers collection, file save and upload;
            // WaitOne(1) gives up almost at once rather than queueing behind a running instance.
            using var running_mutex = new HeldMutex(mutex_name);
            if (!running_mutex.WaitOne(1))
            {
                this.logger.Add("canceled. another instance of inventory_apps_installed running.");
                // The only path that returns false; once the lock is held the method returns true
                // even if saving or sending fails.
                return false;
            }

            this.logger.Add("started collecting");

            bool useRegistry = await Task.FromResult(true);
            success = useRegistry;

            string[] uninstallKeyPaths = {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (string uninstallKeyPath in uninstallKeyPaths)
            {
                // The second path is where 64-bit Windows keeps uninstall entries of 32-bit
                // applications; a path that does not exist opens as null and is skipped.
                using (RegistryKey keys = Registry.LocalMachine.OpenSubKey(uninstallKeyPath))
                {
                    if (keys == null)
                        continue;
                    foreach (var keyName in keys.GetSubKeyNames())
                    {
                        using (RegistryKey app = keys.OpenSubKey(keyName))
                        {
                            if (app == null)
                                continue;
                            var displayName = app.GetValue("DisplayName")?.ToString();
                            // Subkeys without a DisplayName value produce no entry; the
                            // null-conditional turns a missing value into null for the IsEmpty
                            // check.
                            if (!StringUtils.IsEmpty(displayName))
                            {
                                var k = uninstallKeyPath + @"\" + keyName;
                                var entry = new InventoryAppsInstalledEntry();
                                entry.device = Environment.MachineName;
                                entry.displayname = app.GetValue("DisplayName")?.ToString();
                                entry.publisher = app.GetValue("Publisher")?.ToString();
                                entry.displayversion = app.GetValue("DisplayVersion")?.ToString();
                                entry.versionmajor = app.GetValue("VersionMajor")?.ToString();
                                entry.versionminor = app.GetValue("VersionMinor")?.ToString();
                                var entry_guid_text = Environment.MachineName.ToLower() + "_" + k.ToLower();
                                entry.entry_guid = Hashing.ComputeHash(entry_guid_text);
                                entry.device_guid = data["device_guid"].ToString();
                                // skip if Device GUID is empty/missing
                                if (StringUtils.IsEmpty(entry.device_guid))
                                    continue;

                                // check for duplicate
                                if (list_entry_guid.Contains(entry.entry_guid))
                                    continue;
                                list_entry_guid.Add(entry.entry_guid);
                                entries.Add(entry);
                            }
                        }
                    }
                }
            }
            this.logger.Add($"collected entries: {entries.Count}");
            // Serialized once: this compact JSON is both parsed back for the file and
            // base64-encoded for the callback.
            var json_results = JsonConvert.SerializeObject(entries, Newtonsoft.Json.Formatting.None);
            var b64Results = Convert.ToBase64String(Encoding.UTF8.GetBytes(json_results));
            JObject callback = new JObject();
            callback.Add("value", b64Results);
            callback.Add("device_id", data["device_guid"].ToString());
            callback.Add("host", data?["host"]);
            callback.Add("inventory", "apps_installed");
            callback.Add("broker_callback_url", JsonFields.GetString(data, "broker_callback_url"));
            var path = JsonFields.GetString(data, "results_path");
            var url = JsonFields.GetString(data, "results_url");

            if (!StringUtils.IsEmpty(path))
            {
                this.logger.Add("saving results");
                try
                {
                    path = Environment.ExpandEnvironmentVariables(path);
                    // The folder of the expanded path is created before writing; any failure here
                    // is caught below, logged, and the upload still runs.
                    new System.IO.FileInfo(path).Directory.Create();
                    JObject obj = new JObject();
                    try
                    {
                        obj.Add("entries", JArray.Parse(json_results));
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogException(ex);
                        this.logger.Add("error: " + ex.Message);
                    }

                    // When from_agent is "true" (any case, surrounding spaces trimmed), the file
                    // gets the callback object with the base64 payload instead of the plain
                    // entries array.
                    if (JsonFields.GetString(data, "from_agent")?.ToString()?.ToLower()?.Trim() == "true") obj = callback;
                    System.IO.File.WriteAllText(path, obj.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception ex)
                {
                    this.logger.LogException(ex);
                    this.logger.Add("error: " + ex.Message);
                }
            }
            
            // The file is written even with zero entries, but nothing is posted unless a URL is
            // set and at least one entry was collected.
            if (!StringUtils.IsEmpty(url) && entries.Count > 0)
            {
                this.logger.Add("sending data");
                try
                {
                    await APIClient.POST(url, callback);
                }
                catch (Exception ex)
                {
                    this.logger.LogException(ex);
                    this.logger.Add("error: " + ex.Message);
                }

            }
            this.logger.Add("inventory_apps_installed finished");

            return success;
        }
    }
}
