/*
 * Reads the enabled network adapters and their configurations through WMI and, depending on the
 * input, restores saved DNS settings, forces blocking DNS servers onto every adapter, or checks
 * each adapter's external IPv4 address, DNS servers and interface type against the policy, logging
 * and optionally blocking. Collect runs the steps in order, and the helpers share the logger,
 * input, policy, DNS backup dictionary and external address through fields. DNS lists are kept in
 * adapters_backup.json and the hosts file in hosts_backup.txt so that unblocking can put both
 * back. Collected entries are then posted to results_url and written to results_path when those
 * are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using EndPointDataCollector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetworkAdapterTracking
{
    /// <summary>
    /// Derives from C9XPNvSbpkg3FraSHf6.xhfsiESFSOVO9jt8tm4, whose VjkYVBqIJs entry point is
    /// overridden below. The fields are set during Collect and read by the private helpers, so the
    /// helpers only see meaningful values during or after a Collect call.
    /// </summary>
    internal class NetworkAdapterTrackingCollector : C9XPNvSbpkg3FraSHf6.xhfsiESFSOVO9jt8tm4
    {
        /// <summary>
        /// Set at the start of Collect. Every helper writes its errors here, and JoinValues
        /// receives this same log as a parameter.
        /// </summary>
        Log logger;

        // Input data of the collector
        JObject agentData;
        /// <summary>
        /// Taken from data.policy.config. It must be set before the adapter list is built, because
        /// IsSensitiveAdapter reads sensitive_interface_types from it while each adapter is
        /// assembled.
        /// </summary>
        JObject policyConfig; // Policy config

        /// <summary>
        /// Keyed by the value of PdHpOTFXbv() on each adapter, and each value is a JObject holding
        /// a DNSServerSearchOrder array. Entries are loaded from adapters_backup.json, added only
        /// for adapters not seen before, removed by UnblockAdapter after a restore, and written
        /// back by SaveAdapterBackup.
        /// </summary>
        Dictionary<String, JObject> adapterBackups; // Backup of the dns settings of each adapter

        /// <summary>
        /// Set only on the monitoring path. backend_set_device_blocked is only changed inside that
        /// branch, so the forced block and unblock paths report false.
        /// </summary>
        bool monitoringChecksRun = false;

        // Detected ip addresses
        IPAddress externalIpAddress; // external ip address

        /// <summary>
        /// Entry point override: hands the configuration to Collect together with the log that
        /// JobLog returns for that configuration.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Collect(config, JobLog(config));

        /// <summary>
        /// Runs the whole job and returns a boxed bool. It returns false when WaitOne fails, when
        /// the policy config is missing, or when no enabled adapter with a configuration is found,
        /// and true otherwise, even when later steps only logged errors. The three early returns
        /// also skip the OS serial lookup, sending and saving, and the finally block still disposes
        /// the mutex.
        /// </summary>
        public async Task<object> Collect(JObject data, Log logger)
        {
            // Never changed below, so every run that passes the early returns reports true.
            bool result = true;

            this.logger = logger;
            this.agentData = data;

            this.logger.Add("NetworkAdapterTrackingCollector started");

            // Main data gathering

            JObject data_gathering_results = new JObject();
            // Default result: the flag stays false and the logs stay empty unless the monitoring
            // branch fills them.
            data_gathering_results["backend_set_device_blocked"] = false;
            data_gathering_results["logs"] = new JArray();

            // Reset for each run and then filled from adapters_backup.json, so no entries carry
            // over in memory from an earlier call on the same instance.
            this.adapterBackups = new Dictionary<string, JObject>();

            // These three strings serve both as the reason field of each log entry and as the keys
            // in adapter.logs, so an adapter holds at most one entry per reason.
            string differentExternalIpReason = "Different External IP";
            string differentDnsReason = "Different DNS";
            string sensitiveAdapterReason = "Sensitive Adaptor Type";

            bool fromAgent = false;
            // A missing or unparsable from_agent leaves fromAgent false. When sending, false
            // selects the payload with broker_callback_url instead of the one with the cmd field.
            bool.TryParse(data?["from_agent"]?.ToString()?.ToLower()?.Trim(), out fromAgent);
            // Used only to derive the external IP lookup address. The send step reads results_url
            // from data again.
            string resultsUrl = data?["results_url"]?.ToString();
            // Declared outside the try so the finally block can dispose it on every exit,
            // including the early returns.
            HeldMutex mutex = null;

            try
            {
                // check is_external_ip_address_check_enabled
                var externalIpCheckEnabled = false;
                // Same parsing as from_agent: only a value that parses as true turns the external
                // IP lookup on, and anything else leaves it off.
                bool.TryParse(data?["is_external_ip_address_check_enabled"]?.ToString()?.ToLower()?.Trim(), out externalIpCheckEnabled);

                // Main data gathering
                {
                    // check mutex
                    string mutexName = "forensics_network_adapter_activity_analysis";
                    mutex = new HeldMutex(mutexName);
                    // A false result from WaitOne(1) ends the run with false before any adapter is
                    // read or changed.
                    if (!mutex.WaitOne(1))
                    {
                        this.logger.Add("canceled. another instance of NetworkAdapterTrackingCollector running.");
                        return false;
                    }

                    // A missing policy or config gives null and an early return. A config that is
                    // present but not a JSON object makes the cast throw, which lands in the outer
                    // catch. That skips all checks but not the serial lookup, sending or saving.
                    this.policyConfig = (JObject)data?["policy"]?["config"];

                    if (this.policyConfig == null)
                    {
                        this.logger.Add("cannot find policy config");
                        this.logger.Add("finished");
                        return false;
                    }

                    var blockingDnsServers = ConfigReader.I6xKopW1b3(this.policyConfig["dns_servers_when_blocked"]);
                    List<IPAddress> blockingDnsAddresses = new List<IPAddress>();
                    foreach (var ip in blockingDnsServers)
                    {
                        string ipStr = ip?.ToString()?.Trim();
                        IPAddress ipAddress = null;
                        if (IPAddress.TryParse(ipStr, out ipAddress) && ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            if (!blockingDnsAddresses.Contains(ipAddress))
                            {
                                blockingDnsAddresses.Add(ipAddress);
                            }
                        }
                    }

                    // Every blocking step checks this first. With no usable IPv4 blocking server
                    // the adapters are left untouched and only a log line is written.
                    bool canBlock = blockingDnsAddresses.Count > 0;

                    // The raw ManagementObjects are kept next to their JSON copies. The JSON is
                    // used for matching and logging, while the objects themselves are handed to
                    // each NetworkAdapter below.
                    List<ManagementObject> adapterObjects = new List<ManagementObject>();
                    List<JObject> adapterResults = new List<JObject>();
                    try
                    {
                        {
                            // Each WMI property becomes a JSON property of the same name; null
                            // values stay JSON null and the others go through JToken.FromObject.
                            // If the query fails part way, the error is logged and the adapters
                            // read so far are still used.
                            ManagementObjectSearcher adapterSearcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_NetworkAdapter");
                            foreach (ManagementObject queryObj in adapterSearcher.Get())
                            {
                                adapterObjects.Add(queryObj);
                                JObject adapter_result = new JObject();
                                foreach (var v in queryObj.Properties)
                                {
                                    object value = v.Value;
                                    JToken jsonValue = null;
                                    if (value != null)
                                    {
                                        jsonValue = JToken.FromObject(value);
                                    }

                                    adapter_result.Add(v.Name, jsonValue);
                                }
                                adapterResults.Add(adapter_result);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the exception object and then a text line with the message, the
                        // inner message when there is one, and the stack trace. Every catch in
                        // this class repeats the same pattern.
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    List<ManagementObject> configObjects = new List<ManagementObject>();
                    List<JObject> configResults = new List<JObject>();
                    try
                    {
                        {
                            // Same conversion for Win32_NetworkAdapterConfiguration. A failure
                            // here can leave configResults empty, which later ends the run through
                            // the no-adapters return.
                            ManagementObjectSearcher configSearcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_NetworkAdapterConfiguration");
                            foreach (ManagementObject queryObj in configSearcher.Get())
                            {
                                configObjects.Add(queryObj);
                                JObject adapter_configurations = new JObject();
                                foreach (var v in queryObj.Properties)
                                {
                                    {
                                        object value = v.Value;
                                        JToken jsonValue = null;
                                        if (value != null)
                                        {
                                            jsonValue = JToken.FromObject(value);
                                        }

                                        adapter_configurations.Add(v.Name, jsonValue);
                                    }
                                }
                                configResults.Add(adapter_configurations);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // combine the network configuration and network adapter result
                    List<NetworkAdapter> adapters = new List<NetworkAdapter>();
                    // Pairs each configuration with the adapter that has the same InterfaceIndex,
                    // compared as strings; a configuration with InterfaceIndex 12 joins the
                    // adapter whose InterfaceIndex is also 12. Configurations without a matching
                    // adapter are dropped, and so are adapters whose NetEnabled text is not true
                    // in any letter case.
                    foreach (var config in configResults)
                    {
                        JObject adapterResult = adapterResults.FirstOrDefault(x => x["InterfaceIndex"]?.ToString() == config["InterfaceIndex"]?.ToString());
                        if (adapterResult != null)
                        {
                            if (adapterResult["NetEnabled"]?.ToString()?.ToLower() == "true")
                            {
                                NetworkAdapter adapter_v4 = new NetworkAdapter();
                                adapter_v4.c0jg5XRov9(adapterResult);
                                adapter_v4.config = config;
                                // The ManagementObjects are found with the same InterfaceIndex
                                // string comparison. With no match, FirstOrDefault passes null.
                                adapter_v4.UbXpxgegP6(configObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == config["InterfaceIndex"]?.ToString()));
                                adapter_v4.W26gzDZpKX(adapterObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == adapterResult["InterfaceIndex"]?.ToString()));
                                adapter_v4.hnhgywstSB(config.ToString(Formatting.Indented));
                                adapter_v4.NmKgayoMXK(adapterResult.ToString(Formatting.Indented));
                                // Trim only strips braces and hyphens at the ends, so
                                // "{AB12-CD34}" becomes "ab12-cd34" with the inner hyphen kept. A
                                // missing GUID passes null.
                                adapter_v4.XcbpRvgeuo(adapterResult["GUID"]?.ToString()?.Trim(new char[] { '{', '}', '-' })?.ToLower());
                                // Evaluated here once per adapter, against the policy that was
                                // already loaded above.
                                adapter_v4.goXpDASKos(IsSensitiveAdapter(adapter_v4));
                                adapter_v4.J2JpKJdLOX(this.agentData);
                                adapters.Add(adapter_v4);
                            }
                        }
                    }

                    // Also reached when both WMI queries failed, since their errors were only
                    // logged.
                    if (adapters.Count < 1)
                    {
                        this.logger.Add("cannot find network adapters with configuration");
                        this.logger.Add("finished");
                        return false;
                    }

                    // load current backup
                    try
                    {
                        // Existing entries are loaded first. The DNS list recorded the first time
                        // an adapter was seen is therefore kept rather than replaced by its
                        // current, possibly blocking, list.
                        var backupPath = System.Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\adapters_backup.json");
                        if (File.Exists(backupPath))
                        {
                            var json_str = File.ReadAllText(backupPath);
                            JObject current_backup = null;
                            // Unparsable JSON is ignored, and the run continues as if no backup
                            // file existed.
                            try
                            {
                                current_backup = JObject.Parse(json_str);
                            }
                            catch { }

                            if (current_backup != null)
                            {
                                foreach (var prop in current_backup.Properties())
                                {
                                    // A property whose value is not a JSON object makes the cast
                                    // throw. The load then ends in the catch below, and the
                                    // entries read so far are kept.
                                    this.adapterBackups[prop.Name.ToString()] = (JObject)prop.Value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // update backup with new config and new found adapter(s)
                    try
                    {
                        foreach (var adapter in adapters)
                        {
                            // Only adapters without a backup get one, so a recorded DNS list is
                            // never overwritten while its entry exists.
                            if (!this.adapterBackups.ContainsKey(adapter.PdHpOTFXbv()))
                            {
                                JObject backup = new JObject();

                                JArray arr = new JArray();
                                // A DNSServerSearchOrder that is not a JSON array, such as JSON
                                // null, is recorded as an empty array, so a later restore sends an
                                // empty list to SetDNSServerSearchOrder.
                                var dnsToken = adapter.config["DNSServerSearchOrder"];
                                if (dnsToken.Type == JTokenType.Array)
                                {
                                    arr = (JArray)dnsToken;
                                }

                                backup.Add("DNSServerSearchOrder", arr);

                                this.adapterBackups.Add(adapter.PdHpOTFXbv(), backup);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // save backup      
                    SaveAdapterBackup();

                    // hosts backup
                    BackupHosts();

                    // Cleared before detection so that a failed or disabled lookup falls back to
                    // data.host in the results that are sent and saved.
                    this.externalIpAddress = null;

                    // detect external ip (if setting value add)
                    if (externalIpCheckEnabled)
                    {
                        try
                        {
                            this.logger.Add("detecting external ip");

                            // server urls
                            var uri = new Uri(resultsUrl);

                            // send
                            var response = ForensicsCollector.APIClient.DownloadString(uri.Scheme + "://" + uri.Authority + "/public/api/myip")?.Trim();
                            this.externalIpAddress = null;
                            // A response that does not parse leaves the address null. One that
                            // parses as IPv6 is cleared by the next check, so only IPv4 external
                            // addresses are used.
                            IPAddress.TryParse(response, out this.externalIpAddress);

                            if (this.externalIpAddress == null || this.externalIpAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                this.externalIpAddress = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }

                    // force unblock (permitted_devices)
                    if (data["force_unblock"]?.ToString()?.Trim()?.ToLower() == "true")
                    {
                        // Takes precedence over force_block: when both are true, only the unblock
                        // runs. Each adapter is restored from adapterBackups, then the hosts file
                        // is put back and the reduced backup is saved.
                        try
                        {
                            this.logger.Add("executing forced unblocking (from permitted_devices)");
                            foreach (var adapter in adapters)
                            {
                                // UnblockAdapter catches its own errors, so one failing adapter
                                // does not stop the others.
                                UnblockAdapter(adapter);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }

                        // Runs even when unblocking threw. After restoring, it deletes
                        // hosts_backup.txt, so the next run's BackupHosts takes a fresh copy of
                        // the restored hosts file.
                        RestoreHosts();
                        // Saves the dictionary after UnblockAdapter removed the restored adapters,
                        // so their entries leave the file and the next run records their DNS lists
                        // anew.
                        SaveAdapterBackup();
                    }
                    else
                    {
                        // check blocked (blocked_devices)
                        if (data["force_block"]?.ToString()?.Trim()?.ToLower() == "true")
                        {
                            // block (blocked_devices)   
                            try
                            {
                                // Blocks every adapter with the blocking DNS list regardless of
                                // what the monitoring checks would find. Those checks do not run
                                // on this path, so no log entries are produced.
                                this.logger.Add("executing forced blocking (from blocked_devices)");

                                if (canBlock)
                                {
                                    foreach (var adapter in adapters)
                                    {
                                        // BlockAdapter skips any adapter that already reports
                                        // qnjpgZtGR3().
                                        BlockAdapter(adapter, blockingDnsAddresses.Select(x => x.ToString()).ToArray());
                                    }
                                }
                                else
                                {
                                    this.logger.Add("cannot block by setting dns list. dns list does not contain valid ipv4 address");
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                            }

                            // check other details
                            try
                            {
                                // On this path the exclusions are written unconditionally after
                                // blocking. On the monitoring path the same step runs only when an
                                // adapter reports qnjpgZtGR3().
                                List<String> dns_servers_to_exclude_from_monitoring = new List<string>();
                                foreach (var domain in ConfigReader.I6xKopW1b3(this.policyConfig["dns_server_exclusions"]))
                                {
                                    string domain_str = domain?.ToString();
                                    // Entries rejected by StringHelper.UJGKyxWIiv are skipped. The
                                    // rest are passed on as written, with no check of their
                                    // format.
                                    if (!StringHelper.UJGKyxWIiv(domain_str)) dns_servers_to_exclude_from_monitoring.Add(domain_str);
                                }

                                // With no usable exclusions the hosts file is not touched at all.
                                if (dns_servers_to_exclude_from_monitoring.Count > 0)
                                {
                                    WriteHostsExclusions(dns_servers_to_exclude_from_monitoring);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                            }
                        }
                        else
                        {
                            // Marks that the monitoring checks ran, which is one of the two
                            // conditions for reporting the device as blocked further down.
                            this.monitoringChecksRun = true;

                            // external ip address
                            try
                            {
                                // Without a detected IPv4 external address this check is skipped.
                                // The lookup itself is only attempted when
                                // is_external_ip_address_check_enabled is true.
                                if (this.externalIpAddress != null)
                                {
                                    this.logger.Add("detected external ipv4 address: " + this.externalIpAddress.ToString());

                                    var permittedExternalIps = ConfigReader.I6xKopW1b3(this.policyConfig["permitted_external_ips"]);
                                    // An empty permitted_external_ips list skips the check instead
                                    // of treating every address as foreign.
                                    if (permittedExternalIps.Count > 0)
                                    {
                                        // Each permitted entry is matched against the detected
                                        // address through IsPermittedExternalIp. The address
                                        // counts as different only when no entry matches.
                                        if (!permittedExternalIps.Any(IsPermittedExternalIp))
                                        {
                                            this.logger.Add("different external ip detected");

                                            // Logging and blocking are separate policy switches.
                                            // With monitor_external_ip off the adapters can still
                                            // be blocked, and with block_by_other_external_ip off
                                            // they are only logged.
                                            if (this.policyConfig["monitor_external_ip"]?.ToString()?.ToLower() == "true")
                                            {
                                                // The external address is detected once for the
                                                // host, so every enabled adapter gets an entry with
                                                // the same reason.
                                                foreach (var adapter in adapters)
                                                {
                                                    JObject log = CreateLogEntry(adapter, differentExternalIpReason);
                                                    if (log != null)
                                                    {
                                                        // Assigning by reason replaces any earlier entry
                                                        // instead of adding one.
                                                        adapter.logs[differentExternalIpReason] = log;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                this.logger.Add("external ip monitoring disabled");
                                            }

                                            if (this.policyConfig["block_by_other_external_ip"]?.ToString()?.ToLower() == "true")
                                            {
                                                if (canBlock)
                                                {
                                                    foreach (var adapter in adapters)
                                                    {
                                                        // In this case every adapter is blocked, not only
                                                        // one.
                                                        BlockAdapter(adapter, blockingDnsAddresses.Select(x => x.ToString()).ToArray());
                                                    }
                                                }
                                                else
                                                {
                                                    this.logger.Add("cannot block by setting dns list. blocking dns list does not contain valid ipv4 address");
                                                }
                                            }
                                            else
                                            {
                                                this.logger.Add("blocking by external ip disabled");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // When the permitted list is empty but monitoring is on,
                                        // an extra line points this out before the skip is logged.
                                        if (this.policyConfig["monitor_external_ip"]?.ToString()?.ToLower() == "true")
                                        {
                                            this.logger.Add("cannot find permitted ipv4 addresses in policy but monitor_external_ip = true");
                                        }

                                        this.logger.Add("external ip monitoring skipped");
                                    }
                                }
                                else
                                {
                                    this.logger.Add("external ip address (v4) not detected");
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                            }

                            // detect other dns
                            try
                            {
                                // A missing or non-array permitted_dns_servers counts as empty,
                                // which skips the DNS check below.
                                JArray permittedDnsServers = this.policyConfig["permitted_dns_servers"] as JArray;
                                if (permittedDnsServers == null) permittedDnsServers = new JArray();

                                // convert to split if contains "/" and get valid range v4 only
                                List<String> permittedDnsRanges = new List<string>();
                                foreach (var p in permittedDnsServers)
                                {
                                    var t = p?.ToString()?.Trim();
                                    if (t.Contains("/"))
                                    {
                                        string[] spl = t.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                                        if (spl != null && spl.Length > 1)
                                        {
                                            int iCIDR_Bits = 0;
                                            string ip_str = spl[0];
                                            string cidr_str = spl[1];
                                            IPAddress ip = null;
                                            if (IPAddress.TryParse(ip_str, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && int.TryParse(cidr_str, out iCIDR_Bits) && iCIDR_Bits > 0 && iCIDR_Bits <= 32)
                                            {
                                                if (!permittedDnsRanges.Contains(t))
                                                {
                                                    permittedDnsRanges.Add(t);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        IPAddress ip = null;
                                        if (IPAddress.TryParse(t, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                        {
                                            if (!permittedDnsRanges.Contains(t))
                                            {
                                                permittedDnsRanges.Add(t);
                                            }
                                        }
                                    }
                                }

                                // Each adapter is checked on its own, inside its own try, so an
                                // error on one adapter does not skip the others.
                                if (permittedDnsRanges.Count > 0)
                                {
                                    foreach (var adapter in adapters)
                                    {
                                        try
                                        {
                                            // The DNS list comes from the configuration captured
                                            // at the start of the run. A block applied earlier in
                                            // this run therefore does not change what is checked
                                            // here.
                                            JArray dnsArray = ConfigReader.I6xKopW1b3(adapter.config["DNSServerSearchOrder"]);

                                            // convert dns array to List of JObject
                                            List<IPAddress> dns_list = new List<IPAddress>();
                                            // Non-IPv4 and duplicate DNS entries are ignored. An
                                            // adapter with no IPv4 DNS servers yields an empty
                                            // list and is never flagged.
                                            foreach (var a in dnsArray)
                                            {
                                                IPAddress dns_ip = null;
                                                string dns = a?.ToString()?.Trim();
                                                if (!StringHelper.UJGKyxWIiv(dns) && IPAddress.TryParse(dns, out dns_ip) && dns_ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                {
                                                    if (!dns_list.Contains(dns_ip))
                                                    {
                                                        dns_list.Add(dns_ip);
                                                    }
                                                }
                                            }

                                            bool notPermittedDnsFound = false;
                                            // The adapter is flagged as soon as one server has no
                                            // range for which IpAddressMatcher.a2beKTwyNa returns
                                            // true. Servers after it are not checked.
                                            foreach (var dns_address in dns_list)
                                            {
                                                if (!permittedDnsRanges.Any(range => IpAddressMatcher.a2beKTwyNa(dns_address, range.Trim())))
                                                {
                                                    notPermittedDnsFound = true;
                                                    break;
                                                }
                                            }

                                            if (notPermittedDnsFound)
                                            {
                                                this.logger.Add("not permitted dns detected. adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\"");

                                                // As with the external IP check, logging and
                                                // blocking are controlled by separate switches.
                                                if (this.policyConfig["monitor_dns_server_ip_address"]?.ToString()?.ToLower() == "true")
                                                {
                                                    JObject log = CreateLogEntry(adapter, differentDnsReason);
                                                    if (log != null)
                                                    {
                                                        adapter.logs[differentDnsReason] = log;
                                                    }
                                                }
                                                else
                                                {
                                                    this.logger.Add("dns ip address monitoring disabled");
                                                }

                                                if (this.policyConfig["block_by_other_dns_server"]?.ToString()?.ToLower() == "true")
                                                {
                                                    if (canBlock)
                                                    {
                                                        // Unlike the external IP case, only the adapter with
                                                        // the unpermitted DNS server is blocked.
                                                        BlockAdapter(adapter, blockingDnsAddresses.Select(x => x.ToString()).ToArray());
                                                    }
                                                    else
                                                    {
                                                        this.logger.Add("cannot block by setting dns list. dns list does not contain valid ipv4 address");
                                                    }
                                                }
                                                else
                                                {
                                                    this.logger.Add("blocking by external ip disabled");
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            this.logger.AddException(ex);
                                            this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                                        }
                                    }
                                }
                                else
                                {
                                    this.logger.Add("permitted dns list is empty or does not contain valid values (ipv4)");
                                    this.logger.Add("dns ip address monitoring skipped");
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                            }

                            // check activity for sensitive device types
                            try
                            {
                                // Read once for all adapters. An adapter is logged when
                                // S8bpcEstGt() returns true and this switch is on, and this check
                                // never blocks anything.
                                bool logSensitive = this.policyConfig["log_activity_for_sensitive_interface_types"]?.ToString()?.ToLower() == "true";
                                foreach (var adapter in adapters)
                                {
                                    try
                                    {
                                        if (adapter.S8bpcEstGt() && logSensitive)
                                        {
                                            JObject log = CreateLogEntry(adapter, sensitiveAdapterReason);
                                            if (log != null)
                                            {
                                                adapter.logs[sensitiveAdapterReason] = log;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.logger.AddException(ex);
                                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                            }

                            // Hosts exclusions are written only after all the checks above, and
                            // only when at least one adapter reports qnjpgZtGR3().
                            if (adapters.Any(x => x.qnjpgZtGR3()))
                            {
                                List<String> dns_servers_to_exclude_from_monitoring = new List<string>();
                                foreach (var domain in ConfigReader.I6xKopW1b3(this.policyConfig["dns_server_exclusions"]))
                                {
                                    string domain_str = domain?.ToString();
                                    if (!StringHelper.UJGKyxWIiv(domain_str)) dns_servers_to_exclude_from_monitoring.Add(domain_str);
                                }

                                if (dns_servers_to_exclude_from_monitoring.Count > 0)
                                {
                                    WriteHostsExclusions(dns_servers_to_exclude_from_monitoring);
                                }
                            }

                            // This line is only reached on the monitoring path, where
                            // monitoringChecksRun was already set to true, so the adapter state
                            // decides the flag.
                            var deviceBlocked = adapters.Any(x => x.qnjpgZtGR3()) && this.monitoringChecksRun;
                            if (deviceBlocked)
                            {
                                data_gathering_results["backend_set_device_blocked"] = deviceBlocked;
                            }

                            // Flattens every adapter's entries, at most one per reason each, into
                            // the list that is later sent and saved.
                            JArray allLogs = new JArray();
                            foreach (var adapter in adapters)
                            {
                                foreach (var log in adapter.logs)
                                {
                                    allLogs.Add(log.Value);
                                }
                            }
                            data_gathering_results["logs"] = allLogs;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the inner catches end the checks here. The OS serial lookup,
                // sending and saving below still run with whatever results exist.
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            finally
            {
                // The mutex is disposed before the serial lookup, sending and saving, so those
                // steps run outside it.
                mutex?.Dispose();
            }

            // get serialnumber
            string osSerial = null;
            try
            {
                // "Win32_OperatingSystem=@" is the WMI path of the single operating system
                // instance. A failure leaves osSerial null, and null is then sent and saved.
                ManagementObject operatingSystem = new ManagementObject(@"Win32_OperatingSystem=@");
                osSerial = (string)operatingSystem["SerialNumber"];
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // results
            JArray entries = ConfigReader.I6xKopW1b3(data_gathering_results["logs"]);

            // sending
            try
            {
                string results_url = data["results_url"]?.ToString();
                // When StringHelper.UJGKyxWIiv rejects results_url, nothing is sent and saving
                // still follows.
                if (!StringHelper.UJGKyxWIiv(results_url))
                {
                    this.logger.Add("sending data");
                    // The two payloads differ only in that the agent form carries a cmd field and
                    // the other carries broker_callback_url. Both send the same entries, host
                    // details and blocked flag.
                    if (fromAgent)
                    {
                        JObject results = new JObject();
                        results.Add("cmd", "send_data_network_adapters_tracking_results");
                        results.Add("entries", entries);
                        results.Add("host", data["host"]);
                        results.Add("hostname", data["hostname"]?.ToString() ?? Environment.MachineName);
                        results.Add("backend_set_device_blocked", data_gathering_results["backend_set_device_blocked"]);
                        results.Add("device_guid", data["device_guid"]);
                        // The detected IPv4 external address is sent as text. Without one, the raw
                        // host value from the input is sent instead.
                        results.Add("external_ip", (this.externalIpAddress != null ? (JToken)this.externalIpAddress.ToString() : data["host"]));
                        results.Add("mac_address", data["mac_address"]);
                        results.Add("os_serial", osSerial);
                        // Success is only logged when POST returns a non-null result. A null
                        // result writes no log line, and an exception lands in the catch below.
                        var last_result = await ForensicsCollector.APIClient.POST(results_url, results);
                        if (last_result != null)
                        {
                            this.logger.Add(string.Format("data was sent including entries: {0}", entries.Count));
                        }
                    }
                    else
                    {
                        JObject results = new JObject();
                        results.Add("entries", entries);
                        results.Add("host", data["host"]);
                        results.Add("hostname", data["hostname"]?.ToString() ?? Environment.MachineName);
                        results.Add("backend_set_device_blocked", data_gathering_results["backend_set_device_blocked"]);
                        results.Add("device_guid", data["device_guid"]);
                        results.Add("external_ip", (this.externalIpAddress != null ? (JToken)this.externalIpAddress.ToString() : data["host"]));
                        results.Add("mac_address", data["mac_address"]);
                        results.Add("os_serial", osSerial);
                        results.Add("broker_callback_url", data["broker_callback_url"]);
                        var last_result = await ForensicsCollector.APIClient.POST(results_url, results);
                        if (last_result != null)
                        {
                            this.logger.Add(string.Format("data was sent including entries: {0}", entries.Count));
                        }
                    }
                }
                else
                {
                    this.logger.Add("setting results_url not found. data sending skipped");
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            //save
            try
            {
                // Saving is independent of sending: it runs even when the send failed or was
                // skipped. It writes the same fields without cmd or broker_callback_url.
                string json_output_file = data["results_path"]?.ToString();
                if (!StringHelper.UJGKyxWIiv(json_output_file))
                {
                    this.logger.Add("saving entries...");
                    try
                    {
                        // The target folder is created first, so a results_path inside a folder
                        // that does not exist yet still works. The file is overwritten on every
                        // run.
                        System.IO.FileInfo outputFileInfo = new System.IO.FileInfo(json_output_file);
                        outputFileInfo.Directory.Create();

                        JObject results = new JObject();
                        results.Add("entries", entries);
                        results.Add("host", data["host"]);
                        results.Add("hostname", data["hostname"]?.ToString() ?? System.Environment.MachineName);
                        results.Add("backend_set_device_blocked", data_gathering_results["backend_set_device_blocked"]);
                        results.Add("device_guid", data["device_guid"]);
                        results.Add("external_ip", (this.externalIpAddress != null ? (JToken)this.externalIpAddress.ToString() : data["host"]));
                        results.Add("mac_address", data["mac_address"]);
                        results.Add("os_serial", osSerial);
                        File.WriteAllText(json_output_file, results.ToString(Formatting.Indented));
                        this.logger.Add(string.Format("data saved including entries: {0}", entries.Count));
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                {
                    this.logger.Add("setting results_path not found. data saving skipped");
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            this.logger.Add("finished");

            return result;
        }

        /// <summary>
        /// Restores the DNS list saved for the adapter through SetDNSServerSearchOrder and then
        /// removes its backup entry. The caller must save adapterBackups afterwards for the removal
        /// to reach the file. An adapter without a backup entry only gets a log line.
        /// </summary>
        private void UnblockAdapter(NetworkAdapter adapter)
        {
            try
            {
                this.logger.Add("trying to unblock adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\"");

                // now unblock
                {
                    // The parameter object is taken from the WMI object that NKNpeLmvya() returns,
                    // and the method is invoked on that same object.
                    ManagementBaseObject newDNSValue = adapter.NKNpeLmvya().GetMethodParameters("SetDNSServerSearchOrder");
                    List<string> dns_list = new List<string>();
                    {
                        if (adapterBackups.ContainsKey(adapter.PdHpOTFXbv()))
                        {
                            var data = adapterBackups[adapter.PdHpOTFXbv()];
                            if (data != null)
                            {
                                foreach (var dns in ConfigReader.I6xKopW1b3(data["DNSServerSearchOrder"]))
                                {
                                    dns_list.Add(dns.ToString());
                                }

                                // An entry recorded with an empty array restores an empty list.
                                newDNSValue["DNSServerSearchOrder"] = dns_list.ToArray();
                                adapter.NKNpeLmvya().InvokeMethod("SetDNSServerSearchOrder", newDNSValue, null);

                                this.logger.Add("adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\" was unblocked");
                                // Removed only after InvokeMethod returns without throwing, so a
                                // failed restore keeps the entry for a later attempt.
                                this.adapterBackups.Remove(adapter.PdHpOTFXbv());
                            }
                        }
                        else
                        {
                            this.logger.Add("cannot find backup settings for adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\"");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies the hosts file to hosts_backup.txt only when no copy exists yet. The first saved
        /// content therefore survives later runs that add exclusion lines, until RestoreHosts
        /// deletes the copy.
        /// </summary>
        private void BackupHosts()
        {
            try
            {
                var hostsBackupPath = System.Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\hosts_backup.txt");
                if (!File.Exists(hostsBackupPath))
                {
                    var hosts_data = File.ReadAllText(System.Environment.ExpandEnvironmentVariables(@"%windir%\System32\drivers\etc\hosts"));
                    File.WriteAllText(hostsBackupPath, hosts_data);
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes hosts_backup.txt back over the hosts file and then deletes the copy. With no
        /// copy, the hosts file is left as it is. A failed delete is logged on its own and does not
        /// undo the restore.
        /// </summary>
        private void RestoreHosts()
        {
            try
            {
                var hostsBackupPath = System.Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\hosts_backup.txt");
                if (File.Exists(hostsBackupPath))
                {
                    var hosts_file = System.Environment.ExpandEnvironmentVariables(@"%windir%\System32\drivers\etc\hosts");
                    var hosts_data = File.ReadAllText(hostsBackupPath);
                    File.WriteAllText(hosts_file, hosts_data);

                    // delete after restore
                    try
                    {
                        File.Delete(hostsBackupPath);
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces the hosts file with the backed-up content, followed by a blank line and then
        /// one line for each given entry, written as given.
        /// </summary>
        private void WriteHostsExclusions(List<string> dns_servers_to_exclude_from_monitoring)
        {
            try
            {
                // The new hosts content is built from the backup, not from the current hosts file.
                // Repeated runs therefore replace earlier exclusion lines instead of stacking them
                // again. Without a backup the hosts file is left as it is, since writing would
                // drop its content.
                var hostsBackupPath = System.Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\hosts_backup.txt");

                string backup_data = "";
                if (File.Exists(hostsBackupPath))
                {
                    backup_data = File.ReadAllText(hostsBackupPath);
                }
                else
                {
                    return;
                }

                StringBuilder new_hosts = new StringBuilder();
                // AppendLine ends the backup text with a line break, and the empty AppendLine adds
                // a blank line. A backup "a" with exclusions ["b", "c"] gives the lines a, empty,
                // b, c.
                new_hosts.AppendLine(backup_data);
                new_hosts.AppendLine();
                foreach (var o in dns_servers_to_exclude_from_monitoring)
                {
                    new_hosts.AppendLine(o);
                }

                var hosts_file = System.Environment.ExpandEnvironmentVariables(@"%windir%\System32\drivers\etc\hosts");
                File.WriteAllText(hosts_file, new_hosts.ToString());
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Serializes the whole dictionary and overwrites adapters_backup.json. An empty dictionary
        /// writes {}, so entries removed in memory also disappear from the file.
        /// </summary>
        private void SaveAdapterBackup()
        {
            // save adapter backup
            try
            {
                this.logger.Add("saving network adapters backup");
                string backupPath = System.Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\adapters_backup.json");
                JObject backup = new JObject();
                foreach (var adapterBackup in this.adapterBackups)
                {
                    backup.Add(adapterBackup.Key, adapterBackup.Value);
                }
                File.WriteAllText(backupPath, backup.ToString(Formatting.Indented));
                this.logger.Add("network adapters backup saved");
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets the given servers as the adapter's DNS search order through WMI and then calls
        /// VW8ppW8qAW(true) on the adapter. An adapter for which qnjpgZtGR3() is already true is
        /// skipped and only logged.
        /// </summary>
        private void BlockAdapter(NetworkAdapter adapter, string[] dns_list_to_be_set)
        {
            try
            {
                this.logger.Add("trying to block adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\"");

                // let's block it first
                {
                    if (!adapter.qnjpgZtGR3())
                    {
                        ManagementBaseObject newDNSValue = adapter.NKNpeLmvya().GetMethodParameters("SetDNSServerSearchOrder");
                        newDNSValue["DNSServerSearchOrder"] = dns_list_to_be_set;
                        adapter.NKNpeLmvya().InvokeMethod("SetDNSServerSearchOrder", newDNSValue, null);
                        // Only reached when the WMI call did not throw.
                        adapter.VW8ppW8qAW(true);

                        this.logger.Add("adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\" was blocked");
                    }
                    else
                    {
                        this.logger.Add("adapter: \"" + adapter.oUogbicrTF()["Name"]?.ToString() + "\" already blocked");
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Checks the adapter against each sensitive_interface_types rule, written as property,
        /// operator and value, and returns true on the first match. Property names and values are
        /// compared without regard to case, and surrounding quotes are stripped from the value.
        /// Errors are logged, and the result found up to that point is returned.
        /// </summary>
        private bool IsSensitiveAdapter(NetworkAdapter data)
        {
            bool isSensitive = false;
            try
            {
                foreach (var sensitive_interface_type in ConfigReader.I6xKopW1b3(this.policyConfig["sensitive_interface_types"]))
                {
                    string sensitive_interface_type_str = sensitive_interface_type?.ToString()?.Trim();
                    if (!StringHelper.UJGKyxWIiv(sensitive_interface_type_str))
                    {
                        // The two-character operators are tested before plain "=", because each of
                        // them also contains "=". "*=" means contains: "Name*=wireless" matches an
                        // adapter named "USB Wireless Adapter".
                        if (sensitive_interface_type_str.Contains("*="))
                        {
                            // RemoveEmptyEntries means a rule with nothing after the operator,
                            // such as "Name*=", yields one part and is skipped.
                            string[] kvp = sensitive_interface_type_str.Split(new string[] { "*=" }, StringSplitOptions.RemoveEmptyEntries);
                            if (kvp != null && kvp.Length > 1)
                            {
                                string v1 = kvp[0].Trim().ToLower();
                                string v2 = kvp[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
                                // The property is found by a case-insensitive name match in the
                                // adapter data, and its value is lowercased before comparing.
                                var v1obj = data.oUogbicrTF().Properties().FirstOrDefault(prop => prop.Name.ToLower() == v1);
                                var v1value = data.oUogbicrTF()[v1obj.Name]?.ToString()?.ToLower();
                                if (!StringHelper.UJGKyxWIiv(v1value))
                                {
                                    if (v1value.Contains(v2))
                                    {
                                        isSensitive = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (sensitive_interface_type_str.Contains("^="))
                        {
                            // "^=" matches a value that starts with the text, so
                            // "ServiceName^='net'" matches "netadapter" once the quotes are
                            // stripped.
                            string[] kvp = sensitive_interface_type_str.Split(new string[] { "^=" }, StringSplitOptions.RemoveEmptyEntries);
                            if (kvp != null && kvp.Length > 1)
                            {
                                string v1 = kvp[0].Trim().ToLower();
                                string v2 = kvp[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
                                var v1obj = data.oUogbicrTF().Properties().FirstOrDefault(prop => prop.Name.ToLower() == v1);
                                var v1value = data.oUogbicrTF()[v1obj.Name]?.ToString()?.ToLower();
                                if (!StringHelper.UJGKyxWIiv(v1value))
                                {
                                    if (v1value.StartsWith(v2))
                                    {
                                        isSensitive = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (sensitive_interface_type_str.Contains("$="))
                        {
                            // "$=" matches a value that ends with the text, so
                            // "Description$=\"virtual adapter\"" matches "Hyper Virtual Adapter".
                            string[] kvp = sensitive_interface_type_str.Split(new string[] { "$=" }, StringSplitOptions.RemoveEmptyEntries);
                            if (kvp != null && kvp.Length > 1)
                            {
                                string v1 = kvp[0].Trim().ToLower();
                                string v2 = kvp[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
                                var v1obj = data.oUogbicrTF().Properties().FirstOrDefault(prop => prop.Name.ToLower() == v1);
                                var v1value = data.oUogbicrTF()[v1obj.Name]?.ToString()?.ToLower();
                                if (!StringHelper.UJGKyxWIiv(v1value))
                                {
                                    if (v1value.EndsWith(v2))
                                    {
                                        isSensitive = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (sensitive_interface_type_str.Contains("="))
                        {
                            // Plain "=" needs the whole value to match. A value that itself
                            // contains "=" is cut there, so "Name=a=b" is compared against "a".
                            string[] kvp = sensitive_interface_type_str.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                            if (kvp != null && kvp.Length > 1)
                            {
                                string v1 = kvp[0].Trim().ToLower();
                                string v2 = kvp[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
                                var v1obj = data.oUogbicrTF().Properties().FirstOrDefault(prop => prop.Name.ToLower() == v1);
                                var v1value = data.oUogbicrTF()[v1obj.Name]?.ToString()?.ToLower();
                                if (!StringHelper.UJGKyxWIiv(v1value))
                                {
                                    if (v1value == v2)
                                    {
                                        isSensitive = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return isSensitive;
        }

        /// <summary>
        /// Builds one log entry from the adapter's WMI data, its configuration, the input data and
        /// the reason. If any step throws, it logs the error and returns null, and callers store
        /// only non-null entries.
        /// </summary>
        private JObject CreateLogEntry(NetworkAdapter adapter, string reason)
        {
            JObject entry = null;
            try
            {
                JObject log = new JObject();

                // adapter info
                log.Add("hostname", this.agentData["hostname"]?.ToString() ?? System.Environment.MachineName);
                log.Add("caption", adapter.oUogbicrTF()["Caption"]);
                log.Add("description", adapter.oUogbicrTF()["Description"]);
                log.Add("mac_address", adapter.oUogbicrTF()["MACAddress"]);
                log.Add("manufacturer", adapter.oUogbicrTF()["Manufacturer"]);
                log.Add("name", adapter.oUogbicrTF()["Name"]);
                // Booleans are derived by text comparison, so a missing PhysicalAdapter gives
                // false rather than null.
                log.Add("physical_adaptor", adapter.oUogbicrTF()["PhysicalAdapter"]?.ToString()?.Trim()?.ToLower() == "true");
                log.Add("pnpdeviceid", adapter.oUogbicrTF()["PNPDeviceID"]);
                log.Add("product_name", adapter.oUogbicrTF()["ProductName"]);
                log.Add("service_name", adapter.oUogbicrTF()["ServiceName"]);
                log.Add("speed", adapter.oUogbicrTF()["Speed"]);

                // adapter config info
                log.Add("dhcp_enabled", adapter.config["DHCPEnabled"]?.ToString()?.Trim()?.ToLower() == "true");
                log.Add("dhcp_server", adapter.config["DHCPServer"]);
                log.Add("dns_domain", adapter.config["DNSDomain"]);

                // additional
                log.Add("device_guid", this.agentData["device_guid"]);
                // Multi-valued configuration fields are flattened by JoinValues into
                // comma-separated text, or into null when nothing is left.
                var ipAddresses = ConfigReader.I6xKopW1b3(adapter.config["IPAddress"]);
                log.Add("ip_address", JoinValues(ipAddresses, this.logger));

                var dnsServers = ConfigReader.I6xKopW1b3(adapter.config["DNSServerSearchOrder"]);
                log.Add("dns_server", JoinValues(dnsServers, this.logger));

                var gateways = ConfigReader.I6xKopW1b3(adapter.config["DefaultIPGateway"]);
                log.Add("default_gateway", JoinValues(gateways, this.logger));

                // additional
                log.Add("reason", reason);
                // The key joins the hostname, the identifying adapter values, the joined IP
                // addresses and the reason with underscores, and missing values become empty text.
                // The same adapter values and reason always give the same key, and different
                // reasons give different keys. entry_guid is whatever HashHelper.U8qKOlk3vk
                // returns for it.
                string entryKey = (this.agentData["hostname"]?.ToString() ?? System.Environment.MachineName) + "_" + adapter.oUogbicrTF()["Caption"]?.ToString() + "_" + adapter.oUogbicrTF()["Description"]?.ToString() + "_" + adapter.oUogbicrTF()["MACAddress"]?.ToString() + "_" + adapter.oUogbicrTF()["Manufacturer"]?.ToString() + "_" + adapter.oUogbicrTF()["Name"]?.ToString() + "_" + adapter.oUogbicrTF()["PNPDeviceID"]?.ToString() + "_" + adapter.oUogbicrTF()["DHCPEnabled"]?.ToString() + "_" + adapter.oUogbicrTF()["DHCPServer"]?.ToString() + "_" + adapter.oUogbicrTF()["DNSDomain"]?.ToString() + "_" + JoinValues(ipAddresses, this.logger) + "_" + reason;
                log.Add("entry_guid", HashHelper.U8qKOlk3vk(entryKey));

                entry = log;
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return entry;
        }

        private string JoinValues(JArray list, Log logger)
        {
            List<string> values = new List<string>();
            try
            {
                foreach (var item in list)
                {
                    string v = item?.ToString()?.Trim();
                    if (!StringHelper.UJGKyxWIiv(v)) values.Add(v);
                }
            }
            catch (Exception ex)
            {
                logger.AddException(ex);
                logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            // Returns null rather than empty text when no value remains.
            return values.Count > 0 ? string.Join(", ", values.ToArray()) : null;
        }

        /// <summary>
        /// Used by the Any call over permitted_external_ips. It reads the externalIpAddress field,
        /// so it only gives meaningful results after detection has set that field.
        /// </summary>
        private bool IsPermittedExternalIp(JToken range)
        {
            return IpAddressMatcher.a2beKTwyNa(this.externalIpAddress, range?.ToString()?.Trim());
        }
    }
}
