/*
 * Gathers the IP-enabled network adapter configurations from WMI on the local machine and turns
 * each one into an InventoryNetworkAdaptersEntry keyed by asset, interface index and MAC address.
 * The entries are serialized to JSON and wrapped, Base64-encoded, in a result envelope with the
 * device id and host. That output can be written to a local results file, posted to a results URL,
 * or both. The "from_agent" setting decides two things: which shape is saved, and how the data is
 * sent. A named mutex stops two runs from overlapping.
 */
using ForensicsCollector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using System.IO;

namespace NetworkAdapterInventory
{
    internal class NetworkAdapterInventoryCollector : C9XPNvSbpkg3FraSHf6.xhfsiESFSOVO9jt8tm4
    {
        /// <summary>
        /// Forwards the call to Collect, passing the logger that JobLog returns for this config;
        /// the configPath argument is not used here.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Collect(config, JobLog(config));

        /// <summary>
        /// Holds the logger that Collect sets on entry, so it lives only as long as the current
        /// run.
        /// </summary>
        private Log log;

        /// <summary>
        /// Returns the boxed value false when another run holds the mutex, and true otherwise, even
        /// if every WMI read, save or send failed; those failures are only logged.
        /// </summary>
        public async Task<object> Collect(JObject jo, Log logger)
        {
            log = logger;
            log.Add("inventory_network_adapters started");
            // Task.FromResult completes at once, so this await does not yield and more is always
            // true.
            bool more = await Task.FromResult(true);
            List<InventoryNetworkAdaptersEntry> entries = new List<InventoryNetworkAdaptersEntry>();
            List<string> entriesGuids = new List<string>();

            string mutexId = @"forensics_inventory_network_adapters";
            // The using declaration releases the mutex when the method exits, including the early
            // return below.
            using var mutex = new HeldMutex(mutexId);
            // The timeout is 1, so a busy lock makes this run quit almost at once rather than
            // queue behind the other run.
            if (!mutex.WaitOne(1))
            {
                log.Add("Canceled. Another instance of inventory_network_adapters running.");

                return false;
            }

            // A missing or unparseable value leaves fromAgent false; "True" and "false" parse
            // case-insensitively.
            bool.TryParse(jo["from_agent"]?.ToString(), out bool fromAgent);

            log.Add("started collecting");
            List<ManagementObject> moc = new List<ManagementObject>();
            // Only configurations with IPEnabled=true are selected, so adapters with no IP binding
            // never produce an entry.
            ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", "select * from Win32_NetworkAdapterConfiguration where IPEnabled=true");

            try
            {
                // If the query throws, the error is logged and moc stays the empty list, so the
                // run continues and reports zero entries.
                moc = mos.Get().Cast<ManagementObject>().ToList();
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            if (moc == null)
            {
                moc = new List<ManagementObject>();
            }
            foreach (ManagementObject mo in moc)
            {
                InventoryNetworkAdaptersEntry entry = new InventoryNetworkAdaptersEntry();

                entry.device = Environment.MachineName;
                entry.hostname = Environment.MachineName;

                entry.ipaddress = null;
                try
                {
                    // IPAddress is an array property; a null or empty array leaves ipaddress null,
                    // and two values a and b become "a, b".
                    string[] ips = (string[])WmiPropertyReader.GetValue(mo, "IPAddress");
                    if (ips != null && ips.Count() > 0)
                    {
                        entry.ipaddress = string.Join(", ", ips);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                entry.defaultipgateway = null;
                try
                {
                    // DefaultIPGateway follows the same rule: null stays null, and several values
                    // are joined with ", ".
                    string[] dipg = (string[])WmiPropertyReader.GetValue(mo, "DefaultIPGateway");
                    if (dipg != null && dipg.Count() > 0)
                    {
                        entry.defaultipgateway = string.Join(", ", dipg);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                entry.dnsdomain = WmiPropertyReader.GetString(mo, "DNSDomain");

                entry.dnsdomainsuffix = null;
                try
                {
                    string[] dnssso = (string[])WmiPropertyReader.GetValue(mo, "DNSDomainSuffixSearchOrder");
                    if (dnssso != null && dnssso.Count() > 0)
                    {
                        entry.dnsdomainsuffix = string.Join(", ", dnssso);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                entry.dhcpserver = WmiPropertyReader.GetString(mo, "DHCPServer");
                entry.adapterid = WmiPropertyReader.GetString(mo, "InterfaceIndex");

                // Stays false unless DHCPEnabled reads as text that bool.TryParse accepts.
                entry.dhcpenabled = false;
                string dhcpena = WmiPropertyReader.GetString(mo, "DHCPEnabled");
                bool dhcpen = false;
                if (dhcpena != null && bool.TryParse(dhcpena, out dhcpen))
                {
                    entry.dhcpenabled = dhcpen;
                }
                entry.macaddress = WmiPropertyReader.GetString(mo, "MACAddress");

                entry.description = WmiPropertyReader.GetString(mo, "Description");

                // Hard-coded false; nothing reads the adapter for this value.
                entry.promiscuousmode = false;

                // The config must contain asset_guid; the indexer returns null when the key is
                // absent, and calling ToString on it throws.
                entry.device_guid = jo["asset_guid"].ToString();
                // The identity hash uses asset guid, interface index and MAC joined with "¦¦". The
                // same adapter on the same asset therefore gets the same entry_guid on every run.
                entry.entry_guid = HashHelper.ComputeHash(string.Format("{0}", jo["asset_guid"] + "¦¦" + entry.adapterid + "¦¦" + entry.macaddress));
                // Extends entry_guid with the DNS domain, suffix list, DHCP flag, DHCP server and
                // promiscuous flag. This hash changes when those settings change, but not when the
                // IP addresses or gateways change.
                entry.modified_entry_guid = HashHelper.ComputeHash(entry.entry_guid + "¦¦" + entry.dnsdomain + "¦¦" + entry.dnsdomainsuffix + string.Format("¦¦{0}", entry.dhcpenabled) + "¦¦" + entry.dhcpserver + string.Format("¦¦{0}", entry.promiscuousmode));

                // Skips entries with a blank device_guid, and keeps only the first entry for each
                // entry_guid. For example, two configurations with the same index and MAC yield
                // one entry.
                if (!StringHelper.IsNullOrWhiteSpace(entry.device_guid) && !entriesGuids.Contains(entry.entry_guid))
                {
                    entriesGuids.Add(entry.entry_guid);
                    entries.Add(entry);
                }
            }

            log.Add($"Collected entries: {entries.Count}");

            string serialized = JsonConvert.SerializeObject(entries, Formatting.None);
            // The compact JSON array is UTF-8 encoded and then Base64-encoded, so the envelope
            // carries it as a single string value.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(serialized));

            JObject collectionResult = new JObject();
            collectionResult.Add("value", encoded);
            collectionResult.Add("device_id", jo["asset_guid"].ToString());
            collectionResult.Add("host", jo["ip_address"]?.ToString());
            collectionResult.Add("inventory", "network_adapters");
            collectionResult.Add("broker_callback_url", ConfigReader.GetString(jo, "broker_callback_url"));

            //save file
            string collectionResultPath = ConfigReader.GetString(jo, "results_path");
            string dataUrl = ConfigReader.GetString(jo, "results_url");

            // Any earlier result file is removed before a new one is written; a failed delete is
            // ignored.
            if (File.Exists(collectionResultPath))
            {
                try
                {
                    File.Delete(collectionResultPath);
                }
                catch { }
            }
            if (!StringHelper.IsNullOrWhiteSpace(collectionResultPath))
            {
                log.Add("Saving results");
                try
                {
                    string filePath = Environment.ExpandEnvironmentVariables(collectionResultPath);
                    // Creates the parent directory chain if it does not exist yet.
                    new FileInfo(filePath).Directory.Create();

                    JObject entriesJson = new JObject();
                    try
                    {
                        // Re-parses the serialized array so the file can hold structured entries.
                        // If parsing fails, entriesJson is still written, as an empty object.
                        entriesJson.Add("entries", JArray.Parse(serialized));
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add("Saving error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                    var dataToBeSaved = entriesJson;
                    // Agent runs save the full envelope with the Base64 value; other runs save
                    // {"entries": [...]} in readable form.
                    if (fromAgent)
                    {
                        dataToBeSaved = collectionResult;
                    }
                    File.WriteAllText(filePath, dataToBeSaved.ToString(Formatting.Indented));
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("Saving error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }

            if (!StringHelper.IsNullOrWhiteSpace(dataUrl))
            {
                // Nothing is sent when no entries were collected, even though a results file may
                // still have been written.
                if (entries.Count > 0)
                {
                    log.Add("Sending data");
                    try
                    {
                        if (!fromAgent)
                        {
                            // Posts the envelope directly to results_url; a null answer logs
                            // nothing.
                            JToken answer = await APIClient.POST(dataUrl, collectionResult);
                            if (answer != null)
                            {
                                log.Add($"Data was sent including entries: {entries.Count}");
                            }
                        }
                        else
                        {
                            // Agent runs wrap the envelope under "content", with the command name
                            // "send_data_win_inventory".
                            JObject mydata = new JObject();
                            mydata.Add("cmd", "send_data_win_inventory");
                            mydata.Add("content", collectionResult);
                            APIClient client = new APIClient(dataUrl);
                            ApiResult answer = client.Call(mydata);
                            if (!answer.Success)
                            {
                                log.Add($"Data sending error:");
                                // Logs Result, falls back to Raw, and logs an empty line if both
                                // are null.
                                log.Add(answer.Result ?? answer.Raw ?? "");
                            }
                            else
                            {
                                log.Add($"Data was sent including entries: {entries.Count}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add("Data sending error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                {
                    log.Add($"There is no logs found to be sent. Data sending skipped.");
                }
            }
            else
            {
                log.Add($"Setting results_url not found. Data sending skipped");
            }

            log.Add("inventory_network_adapters finished");
            // Reached on every path past the mutex check, so the return is true regardless of how
            // many entries were saved or sent.
            return more;
        }
    }
}
