/*
 * Builds an inventory of this machine's IP-enabled network adapters from WMI, then writes the
 * result to a file, sends it to a URL, or both. CollectAsync does all the work, with a named mutex
 * so that only one run goes at a time. Each adapter's properties are read one by one, and a
 * failure on one property is logged without ending the run. Entries are keyed by a hash of asset,
 * interface index and MAC, which also removes duplicates. A second hash covers the DNS and DHCP
 * settings, so a change in them can be seen. The serialized list is saved locally as plain JSON
 * and wrapped as base64 in a payload for upload.
 */
namespace NetworkAdapters
{
    using EndPointDataCollector;
    using EndPointDataCollector.Collectors;
    using ForensicsCollector;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    internal class NetworkAdapterInventory : CollectorBase
    {
        /// <summary>
        /// Entry point for the collector framework: passes the job config to CollectAsync as the
        /// request, with the logger JobLog builds from that same config.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        /// <summary>
        /// Set at the start of each CollectAsync call and used by every log line in that run, so it
        /// always refers to the logger of the latest call.
        /// </summary>
        private Log log;

        public async Task<object> CollectAsync(JObject request, Log logger)
        {
            this.log = logger;
            this.log.Add("inventory_network_adapters started");
            // Always true. It becomes the return value on every path that reaches the end of the
            // method.
            bool completed = await Task.FromResult<bool>(true);
            List<InventoryNetworkAdaptersEntry> entries = new List<InventoryNetworkAdaptersEntry>();
            List<string> entryGuids = new List<string>();
            string mutexName = "forensics_inventory_network_adapters";
            using HeldMutex mutex = new HeldMutex(mutexName);
            // If another holder has the named mutex, the run stops here and returns false instead
            // of true, before any WMI query or file work.
            if (!mutex.WaitOne(1))
            {
                this.log.Add("Canceled. Another instance of inventory_network_adapters running.");
                return false;
            }
            // fromAgent stays false when from_agent is missing or isn't a valid boolean string. It
            // decides both the layout of the saved file and how the data is sent.
            bool.TryParse(request["from_agent"]?.ToString(), out bool fromAgent);
            this.log.Add("started collecting");
            List<ManagementObject> adapters = new List<ManagementObject>();
            // The WQL filter keeps only adapter configurations with IP enabled, so adapters
            // without an IP binding never produce an entry.
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", "select * from Win32_NetworkAdapterConfiguration where IPEnabled=true");
            try
            {
                // If the query fails, the error is logged and the list stays empty. The run then
                // goes on with zero entries: the results file is still written, and sending is
                // skipped.
                adapters = managementObjectSearcher.Get().Cast<ManagementObject>().ToList<ManagementObject>();
            }
            catch (Exception ex2)
            {
                this.log.AddException(ex2);
                this.log.Add(string.Concat(new string[]
                {
                    "error: ",
                    ex2.Message,
                    (ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "",
                    "\n\tstack trace: ",
                    ex2.StackTrace
                }));
            }
            if (adapters == null)
            {
                adapters = new List<ManagementObject>();
            }
            using (List<ManagementObject>.Enumerator enumerator = adapters.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ManagementObject managementObject = enumerator.Current;
                    InventoryNetworkAdaptersEntry inventoryNetworkAdaptersEntry = new InventoryNetworkAdaptersEntry();
                    // Both fields hold the local machine name. The asset identity comes from the
                    // request's asset_guid further down.
                    inventoryNetworkAdaptersEntry.device = Environment.MachineName;
                    inventoryNetworkAdaptersEntry.hostname = Environment.MachineName;
                    inventoryNetworkAdaptersEntry.ipaddress = null;
                    try
                    {
                        string[] ipAddresses = (string[])WmiPropertyReader.sD2ux2hWPN(managementObject, "IPAddress");
                        if (ipAddresses != null && ipAddresses.Length != 0)
                        {
                            inventoryNetworkAdaptersEntry.ipaddress = string.Join(", ", ipAddresses);
                        }
                    }
                    catch (Exception ex3)
                    {
                        this.log.AddException(ex3);
                        this.log.Add(string.Concat(new string[]
                        {
                            "error: ",
                            ex3.Message,
                            (ex3.InnerException != null) ? ("\n\tinner message: " + ex3.InnerException.Message) : "",
                            "\n\tstack trace: ",
                            ex3.StackTrace
                        }));
                    }
                    inventoryNetworkAdaptersEntry.defaultipgateway = null;
                    try
                    {
                        // Same pattern as the IP list: gateways are joined with ", ", and a
                        // missing, empty or wrong-typed value leaves the field null.
                        string[] gateways = (string[])WmiPropertyReader.sD2ux2hWPN(managementObject, "DefaultIPGateway");
                        if (gateways != null && gateways.Length != 0)
                        {
                            inventoryNetworkAdaptersEntry.defaultipgateway = string.Join(", ", gateways);
                        }
                    }
                    catch (Exception ex4)
                    {
                        this.log.AddException(ex4);
                        this.log.Add(string.Concat(new string[]
                        {
                            "error: ",
                            ex4.Message,
                            (ex4.InnerException != null) ? ("\n\tinner message: " + ex4.InnerException.Message) : "",
                            "\n\tstack trace: ",
                            ex4.StackTrace
                        }));
                    }
                    inventoryNetworkAdaptersEntry.dnsdomain = WmiPropertyReader.XdJunAjsnE(managementObject, "DNSDomain");
                    inventoryNetworkAdaptersEntry.dnsdomainsuffix = null;
                    try
                    {
                        // The DNS suffix search order is flattened the same way, so the modified
                        // hash below sees one string rather than an array.
                        string[] suffixes = (string[])WmiPropertyReader.sD2ux2hWPN(managementObject, "DNSDomainSuffixSearchOrder");
                        if (suffixes != null && suffixes.Length != 0)
                        {
                            inventoryNetworkAdaptersEntry.dnsdomainsuffix = string.Join(", ", suffixes);
                        }
                    }
                    catch (Exception ex5)
                    {
                        this.log.AddException(ex5);
                        this.log.Add(string.Concat(new string[]
                        {
                            "error: ",
                            ex5.Message,
                            (ex5.InnerException != null) ? ("\n\tinner message: " + ex5.InnerException.Message) : "",
                            "\n\tstack trace: ",
                            ex5.StackTrace
                        }));
                    }
                    inventoryNetworkAdaptersEntry.dhcpserver = WmiPropertyReader.XdJunAjsnE(managementObject, "DHCPServer");
                    // The interface index is stored as text and is part of entry_guid, so it helps
                    // identify the adapter across runs.
                    inventoryNetworkAdaptersEntry.adapterid = WmiPropertyReader.XdJunAjsnE(managementObject, "InterfaceIndex");
                    inventoryNetworkAdaptersEntry.dhcpenabled = false;
                    // dhcpenabled stays false when the property is missing or its text doesn't
                    // parse as a boolean. Only a parsed value such as "True" sets it.
                    string dhcpEnabledText = WmiPropertyReader.XdJunAjsnE(managementObject, "DHCPEnabled");
                    bool dhcpEnabled = false;
                    if (dhcpEnabledText != null && bool.TryParse(dhcpEnabledText, out dhcpEnabled))
                    {
                        inventoryNetworkAdaptersEntry.dhcpenabled = dhcpEnabled;
                    }
                    inventoryNetworkAdaptersEntry.macaddress = WmiPropertyReader.XdJunAjsnE(managementObject, "MACAddress");
                    inventoryNetworkAdaptersEntry.description = WmiPropertyReader.XdJunAjsnE(managementObject, "Description");
                    // Never read from WMI. It is always false here, but it still goes into
                    // modified_entry_guid.
                    inventoryNetworkAdaptersEntry.promiscuousmode = false;
                    // The request must hold asset_guid; if it is missing, the indexer yields null
                    // and ToString throws outside any catch in this loop.
                    inventoryNetworkAdaptersEntry.device_guid = request["asset_guid"].ToString();
                    // The identity key joins asset, interface index and MAC with "¦¦" before
                    // hashing. For example, asset "A", index 7 and MAC "00:11:22:33:44:55" hash
                    // the string "A¦¦7¦¦00:11:22:33:44:55".
                    inventoryNetworkAdaptersEntry.entry_guid = HashHelper.lIwcDvp8RG(string.Format("{0}¦¦{1}¦¦{2}", request["asset_guid"], inventoryNetworkAdaptersEntry.adapterid, inventoryNetworkAdaptersEntry.macaddress));
                    // Chains entry_guid with the DNS domain, suffix list, DHCP flag, DHCP server
                    // and promiscuous flag. IP addresses and gateways are left out, so changing
                    // only those keeps this hash the same.
                    inventoryNetworkAdaptersEntry.modified_entry_guid = HashHelper.lIwcDvp8RG(inventoryNetworkAdaptersEntry.entry_guid + "¦¦" + inventoryNetworkAdaptersEntry.dnsdomain + "¦¦" + inventoryNetworkAdaptersEntry.dnsdomainsuffix + string.Format("¦¦{0}", inventoryNetworkAdaptersEntry.dhcpenabled) + "¦¦" + inventoryNetworkAdaptersEntry.dhcpserver + string.Format("¦¦{0}", inventoryNetworkAdaptersEntry.promiscuousmode));
                    // An adapter is kept only when zUSuML9y59 returns false for device_guid and
                    // its entry_guid hasn't been seen yet, so a second adapter with the same index
                    // and MAC is dropped.
                    if (!StringChecks.zUSuML9y59(inventoryNetworkAdaptersEntry.device_guid) && !entryGuids.Contains(inventoryNetworkAdaptersEntry.entry_guid))
                    {
                        entryGuids.Add(inventoryNetworkAdaptersEntry.entry_guid);
                        entries.Add(inventoryNetworkAdaptersEntry);
                    }
                }
            }
            this.log.Add(string.Format("Collected entries: {0}", entries.Count));
            // Serialized once. The same JSON feeds both the base64 payload and the saved file's
            // entries array.
            string json = JsonConvert.SerializeObject(entries, Formatting.None);
            // The payload carries the entries as base64 of the UTF-8 JSON, not as a nested array.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            JObject payload = new JObject();
            payload.Add("value", encoded);
            payload.Add("device_id", request["asset_guid"].ToString());
            // host is null when the request has no ip_address.
            payload.Add("host", request["ip_address"]?.ToString());
            payload.Add("inventory", "network_adapters");
            payload.Add("broker_callback_url", JsonArgs.VhAutJltvH(request, "broker_callback_url"));
            string resultsPath = JsonArgs.VhAutJltvH(request, "results_path");
            string resultsUrl = JsonArgs.VhAutJltvH(request, "results_url");
            // Any earlier results file is removed before anything else, and a failed delete is
            // ignored. File.Exists returns false for a null path, so a missing setting skips this
            // step.
            if (File.Exists(resultsPath))
            {
                try
                {
                    File.Delete(resultsPath);
                }
                catch
                {
                }
            }
            if (!StringChecks.zUSuML9y59(resultsPath))
            {
                this.log.Add("Saving results");
                try
                {
                    // Environment variables in the path are expanded, and the parent directory is
                    // created if it doesn't exist yet.
                    string resultsFile = Environment.ExpandEnvironmentVariables(resultsPath);
                    new FileInfo(resultsFile).Directory.Create();
                    JObject jObject = new JObject();
                    try
                    {
                        // If parsing fails, the error is logged and an empty object is still
                        // written below.
                        jObject.Add("entries", JArray.Parse(json));
                    }
                    catch (Exception ex6)
                    {
                        this.log.AddException(ex6);
                        this.log.Add(string.Concat(new string[]
                        {
                            "Saving error: ",
                            ex6.Message,
                            (ex6.InnerException != null) ? ("\n\tinner message: " + ex6.InnerException.Message) : "",
                            "\n\tstack trace: ",
                            ex6.StackTrace
                        }));
                    }
                    // Agent runs save the whole upload payload instead of the plain entries
                    // object.
                    if (fromAgent)
                    {
                        jObject = payload;
                    }
                    File.WriteAllText(resultsFile, jObject.ToString(Formatting.Indented, Array.Empty<JsonConverter>()));
                }
                catch (Exception ex7)
                {
                    this.log.AddException(ex7);
                    this.log.Add(string.Concat(new string[]
                    {
                        "Saving error: ",
                        ex7.Message,
                        (ex7.InnerException != null) ? ("\n\tinner message: " + ex7.InnerException.Message) : "",
                        "\n\tstack trace: ",
                        ex7.StackTrace
                    }));
                }
            }
            if (!StringChecks.zUSuML9y59(resultsUrl))
            {
                // Sending happens only when at least one entry was collected. The saved file, by
                // contrast, is written even with zero entries.
                if (entries.Count > 0)
                {
                    this.log.Add("Sending data");
                    try
                    {
                        if (!fromAgent)
                        {
                            // A null response counts as no confirmation: the success line isn't
                            // logged, and no error is logged either.
                            bool noResponse = ((JToken)await APIClient.POST(resultsUrl, payload)) == null;
                            if (!noResponse)
                            {
                                this.log.Add(string.Format("Data was sent including entries: {0}", entries.Count));
                            }
                        }
                        else
                        {
                            // For agent runs the payload is wrapped in a command object and sent
                            // through an APIClient instance rather than the static POST.
                            JObject command = new JObject();
                            command.Add("cmd", "send_data_win_inventory");
                            command.Add("content", payload);
                            ApiResult apiResult = new APIClient(resultsUrl).Call(command);
                            if (!apiResult.Success)
                            {
                                this.log.Add("Data sending error:");
                                Log errorLog = this.log;
                                // The error text prefers Result, then Raw, then an empty string,
                                // so the log line never gets null.
                                string errorText = apiResult.Result ?? apiResult.Raw;
                                if (errorText == null)
                                {
                                    errorText = "";
                                }
                                errorLog.Add(errorText);
                            }
                            else
                            {
                                this.log.Add(string.Format("Data was sent including entries: {0}", entries.Count));
                            }
                        }
                    }
                    catch (Exception ex8)
                    {
                        this.log.AddException(ex8);
                        this.log.Add(string.Concat(new string[]
                        {
                            "Data sending error: ",
                            ex8.Message,
                            (ex8.InnerException != null) ? ("\n\tinner message: " + ex8.InnerException.Message) : "",
                            "\n\tstack trace: ",
                            ex8.StackTrace
                        }));
                    }
                }
                else
                {
                    this.log.Add("There is no logs found to be sent. Data sending skipped.");
                }
            }
            else
            {
                this.log.Add("Setting results_url not found. Data sending skipped");
            }
            this.log.Add("inventory_network_adapters finished");
            // Boxed as object to fit the override's return type. The early mutex exit returns
            // false the same way.
            object result = completed;
            return result;
        }
    }
}
