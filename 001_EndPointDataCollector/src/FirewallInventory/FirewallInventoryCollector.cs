/*
 * Reads the firewall products registered in the Windows Security Center WMI namespace and turns
 * each named product into an inventory entry. Each entry carries running, update and health flags
 * decoded from the product's productState. A named mutex lets only one run per inventory name
 * proceed. Accepted entries are deduplicated by a hash of machine and display name and serialized
 * to JSON. The JSON is then optionally written to a results file and posted to a results URL, and
 * each stage catches and logs its own failures so later stages still run.
 */
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using ForensicsCollector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace FirewallInventory
{
    class FirewallInventoryCollector : AnalysisTaskBase
    {
        /// <summary>
        /// Assigned at the start of every CollectAsync call and used for the rest of that run.
        /// </summary>
        private Log log;

        // The SecurityCenter2 class the job reads and the inventory name it reports: the other
        // SecurityCenter2 inventories differ from this one only in these.
        protected virtual string ProductClass => "FirewallProduct";
        protected virtual string InventoryName => "security_center_firewall";

        /// <summary>
        /// The job entry point hands the config to CollectAsync together with a logger built from
        /// that same config by JobLog.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        public async Task<object> CollectAsync(JObject jo, Log logger)
        {
            log = logger;
            log.Add("inventory_" + InventoryName + " started");
            var entries = new List<InventorySecurityCenterFirewallEntry>();
            // Holds the entry_guid of every entry already accepted, so a later product that hashes
            // the same is dropped.
            var added_entries = new List<String>();

            // The mutex name includes the inventory name, so different inventories can run side by
            // side. The using releases the mutex when the method returns.
            using var autoEvent = new HeldMutex("forensics_inventory_" + InventoryName);
            // Waiting only one millisecond means a held mutex cancels this run instead of queueing
            // it. The cancelled run returns false, where a completed run returns true.
            if (!autoEvent.WaitOne(TimeSpan.FromMilliseconds(1)))
            {
                log.Add("canceled. another instance of inventory_" + InventoryName + " running.");
                return false;
            }

            log.Add("started collecting");
            bool result = await Task.FromResult(true);
            List<ManagementObject> searchResults = null;
            try
            {
                var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "select * from " + ProductClass);
                searchResults = searcher.Get().Cast<ManagementObject>().ToList();

            }
            catch (Exception e)
            {
                log.AddException(e);
                log.Add("error: " + e.Message + ((e.InnerException != null) ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }
            // A failed query is logged and replaced by an empty list, so the run still goes on to
            // write an empty result file.
            if (searchResults == null) searchResults = new List<ManagementObject>();

            foreach (var product in searchResults)
            {
                if (product != null)
                {
                    InventorySecurityCenterFirewallEntry entry = new InventorySecurityCenterFirewallEntry();
                    entry.device = Environment.MachineName;
                    entry.hostname = Environment.MachineName;
                    entry.display_name = WmiHelper.ValueOfPropertyName(product, "displayName");
                    // Products without a displayName are skipped entirely, because the display
                    // name is part of the deduplication key.
                    if (!entry.display_name.IsEmptyOrNull())
                    {
                        entry.instance_guid = WmiHelper.ValueOfPropertyName(product, "instanceGuid");
                        entry.product_path = WmiHelper.ValueOfPropertyName(product, "pathToSignedProductExe");
                        entry.reporting_path = WmiHelper.ValueOfPropertyName(product, "pathToSignedReportingExe");
                        entry.state = WmiHelper.ValueOfPropertyName(product, "productState");
                        entry.timestamp = WmiHelper.ValueOfPropertyName(product, "timestamp");
                        string state = null;
                        try
                        {
                            // A non-numeric productState is logged and leaves state null, which
                            // keeps the three flags at 0 without dropping the entry; a missing one
                            // reads as 0.
                            state = Convert.ToInt32(entry.state).ToString("X5");
                        }
                        catch (Exception e)
                        {
                            log.AddException(e);
                            log.Add("error: " + e.Message + ((e.InnerException != null) ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                        }
                        entry.running_state = 0;
                        entry.health_status = 0;
                        entry.update_state = 0;
                        if (!state.IsEmptyOrNull())
                        {
                            entry.running_state = 0;
                            // productState is formatted as uppercase hex padded to five digits, so
                            // for a value such as 397568 (hex 61100) the characters at index 1-2
                            // ("11") hold the running state; "10" or "11" count as running. A
                            // smaller value such as 0 becomes "00000" and keeps the same places.
                            if (state.Substring(1, 2) == "10" || state.Substring(1, 2) == "11")
                            {
                                entry.running_state = 1;
                            }

                            entry.update_state = 0;
                            // Characters at index 3-4 hold the update state, and "00" counts as up
                            // to date. For 397568 ("61100") they are "00", so update_state becomes
                            // 1. Together with running_state 1, health_status is then 1 as well.
                            if (state.Substring(3, 2) == "00")
                            {
                                entry.update_state = 1;
                            }

                            entry.health_status = 0;
                            // Health is reported only when the product is both running and up to
                            // date; either flag at 0 leaves it at 0.
                            if (entry.running_state == 1 && entry.update_state == 1)
                            {
                                entry.health_status = 1;
                            }
                        }

                        var entry_combined_description = Environment.MachineName + "_" + entry.display_name;
                        // The key is lowercased before hashing, so display names differing only in
                        // case on the same machine collapse into one entry.
                        entry.entry_guid = EntryHashing.HashString(entry_combined_description.ToLower());
                        entry.device_guid = jo["device_guid"].ToString();
                        // An entry is kept only when the job config supplies a non-empty
                        // device_guid and its hash has not been seen yet.
                        if (!entry.device_guid.IsEmptyOrNull() && !(added_entries.Contains(entry.entry_guid)))
                        {
                            added_entries.Add(entry.entry_guid);
                            entries.Add(entry);
                        }
                    }
                }
            }
            log.Add(string.Format("collected entries: {0}", entries.Count));

            // The indented JSON is used twice: base64-encoded from UTF-8 into the metadata
            // "value", and parsed back for the results file.
            var data = JsonConvert.SerializeObject(entries, Newtonsoft.Json.Formatting.Indented);
            var json = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));

            var metadata = new JObject();
            metadata.Add("value", json);
            metadata.Add("device_id", jo["device_guid"].ToString());

            metadata.Add("host", jo?["host"]);
            metadata.Add("inventory", InventoryName);
            metadata.Add("broker_callback_url", jo.ItemOfPropertyName("broker_callback_url"));
            var results_path = jo.ItemOfPropertyName("results_path");
            var results_url = jo.ItemOfPropertyName("results_url");

            // Any previous results file is removed first, and deletion errors are ignored. A
            // failed write below therefore leaves no file instead of an older one.
            if (System.IO.File.Exists(results_path))
            {
                try
                {
                    System.IO.File.Delete(results_path);
                }
                catch { }
            }

            if (!results_path.IsEmptyOrNull())
            {
                log.Add("saving results");
                try
                {
                    // Environment variables in the configured path are expanded, and the parent
                    // directory is created before writing.
                    var full_results_path = Environment.ExpandEnvironmentVariables(results_path);
                    new System.IO.FileInfo(full_results_path).Directory.Create();
                    var res = new JObject();

                    try
                    {
                        // The entries are stored as a JSON array rather than a string. If parsing
                        // fails, the file still gets written without an "entries" key.
                        res.Add("entries", JArray.Parse(data));
                    }
                    catch (Exception e)
                    {
                        log.AddException(e);
                        log.Add("error: " + e.Message + ((e.InnerException != null) ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                    }

                    // When from_agent is "true" (case-insensitive, trimmed), the file holds the
                    // metadata envelope with the base64 value instead of the plain entries.
                    if (jo.ItemOfPropertyName("from_agent")?.ToString()?.ToLower()?.Trim() == "true")
                    {
                        res = metadata;
                    }
                    System.IO.File.WriteAllText(full_results_path, res.ToString(Formatting.Indented));
                }
                catch (Exception e)
                {
                    log.AddException(e);
                    log.Add("error: " + e.Message + ((e.InnerException != null) ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                }
            }

            // Data is posted only when at least one entry was collected, whereas the results file
            // is written even with zero entries.
            if (!results_url.IsEmptyOrNull() && entries.Count > 0)
            {
                log.Add("sending data");
                try
                {
                    await ForensicsCollector.APIClient.POST(results_url, metadata);
                }
                catch (Exception e)
                {
                    log.AddException(e);
                    log.Add("error: " + e.Message + ((e.InnerException != null) ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
                }
            }
            log.Add("inventory_" + InventoryName + " finished");

            // This is true whenever the mutex was obtained, regardless of any errors logged along
            // the way.
            return result;
        }
    }
}
