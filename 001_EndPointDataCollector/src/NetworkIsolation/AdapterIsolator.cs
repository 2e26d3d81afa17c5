/*
 * Isolates a Windows host from the network and later undoes it, driven by JSON settings.
 * BlockNetwork reads the blocking settings and lists enabled adapters through WMI. It blocks when
 * the host's external IPv4 address falls outside every permitted network, or when an adapter uses
 * a DNS server that no permitted entry matches. Blocking can replace each adapter's DNS list,
 * write hosts entries, and swap the IPv4 default route for one through the local interface
 * address, with exception routes sent back through the real gateway. Every change is recorded in a
 * state file under %programdata%, which UnblockNetwork reads to restore DNS, hosts and routes
 * before deleting it. Both paths then report to the server through APIClient POSTs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace NetworkIsolation
{
    /// <summary>
    /// Keeps the log and two script buffers. The buffers are only ever appended to inside this
    /// class, so they accumulate across every route call made through one instance.
    /// </summary>
    class AdapterIsolator
    {
        /// <summary>
        /// Every method writes progress and caught exceptions here and dereferences it without a
        /// null check, so the constructor argument must be a usable log.
        /// </summary>
        private EndPointDataCollector.Log log = null;
        /// <summary>
        /// Receives one PowerShell script line per RemoveRoute call. It is a textual record of the
        /// removal; the removal itself runs through the PowerShell API.
        /// </summary>
        private StringBuilder removeRouteScripts = null;
        /// <summary>
        /// Receives one PowerShell script line per AddRoute call, recorded the same way as
        /// removeRouteScripts.
        /// </summary>
        private StringBuilder addRouteScripts = null;

        public AdapterIsolator( EndPointDataCollector.Log log)
        {
            this.removeRouteScripts = new StringBuilder();
            this.addRouteScripts = new StringBuilder();
            this.log = log;
        }

        /// <summary>
        /// Returns a message only when both methods are disabled, no enabled adapter is found, or
        /// an exception escapes the outer try. It returns null both when nothing needed blocking
        /// and after a completed block. jo supplies the settings and the results URL for the
        /// external IP check; jo2 supplies the server URL, device guid and remediation job id used
        /// once something changed.
        /// </summary>
        public async Task<string> BlockNetwork( JObject jo, JObject jo2)
        {
            string result = null;

            try
            {
                log.Add("NetworkBlocker blocking started");

                // Used only to build the myip address for the external IP check. A missing value
                // makes new Uri throw there, and that step's own catch absorbs it.
                var resultsUrl = jo?["results_url"]?.ToString();

                // Only the text "true", in any case and ignoring surrounding spaces, switches a
                // method on. A JSON boolean true prints as "True" and lowercases to match as well;
                // anything else, including a missing key, leaves the method off.
                var routingSetting = jo["blocking_settings"]?["block_settings"]?["routing_table_based_blocking"]?.ToString()?.ToLower()?.Trim();

                var routingBlocking = (routingSetting == "true");

                var dnsSetting = jo["blocking_settings"]?["block_settings"]?["dns_based_blocking"]?.ToString()?.ToLower()?.Trim();
                var dnsBlocking = (dnsSetting == "true");

                // A missing or non-array permitted_networks falls back to an empty array. With no
                // permitted networks, the external IP comparison below is skipped and cannot
                // trigger blocking.
                var permittedNetworksJson = jo["blocking_settings"]?["block_settings"]?["permitted_networks"] as JArray ?? new JArray();
                List<string> permittedNetworkEntries = permittedNetworksJson.Select(x => x?.ToString()).ToList();

                var dnsServerExclusionsJson = jo["blocking_settings"]?["block_settings"]?["dns_server_exclusions"] as JArray ?? new JArray();
                JArray exclusions = CollectionHelpers.JsonHelpers.V2qmfudtFo<JToken>(dnsServerExclusionsJson.ToList().Where(l => IsValidExclusionToken(l)).ToList());

                bool shouldBlock = false;

                IPAddress externalAddress = null;
                var externalCheckSetting = jo?["is_external_ip_address_check_enabled"]?.ToString()?.ToLower()?.Trim();
                // TryParse leaves the flag false for a missing or unparseable value, which turns
                // the external IP check off.
                bool.TryParse(externalCheckSetting, out bool externalCheckEnabled);

                var permittedNetworks = permittedNetworkEntries.Where(l => IsValidPermittedNetwork(l)).Select(l => l.Trim()).ToList();

                // Returns before any WMI query or change when neither method is on.
                if (!dnsBlocking && !routingBlocking)
                {
                    log.Add("NetworkBlocker all blocking methods disabled");
                    log.Add("NetworkBlocker blocking finished");
                    return "all blocking methods disabled";
                }

                var dnsServersWhenBlockedJson = jo["blocking_settings"]?["block_settings"]?["dns_servers_when_blocked"];

                // The JArray that ppomtPZqlp returns is walked below, and only IPv4 addresses are
                // taken from it.
                JArray dnsServersWhenBlockedArray = CollectionHelpers.JsonHelpers.ppomtPZqlp(dnsServersWhenBlockedJson);

                // Only distinct IPv4 addresses are kept; IPv6 or unparseable text is dropped
                // without logging. These become each adapter's DNS list under DNS blocking and get
                // /32 routes through the real gateway under routing blocking.
                List<IPAddress> dnsServersWhenBlocked = new List<IPAddress>();
                foreach (var token in dnsServersWhenBlockedArray)
                {
                    var value = token?.ToString()?.Trim();
                    IPAddress address = null;
                    var isIpv4 = IPAddress.TryParse(value, out address) && address.AddressFamily == AddressFamily.InterNetwork;
                    if (isIpv4)
                        if (!dnsServersWhenBlocked.Contains(address)) dnsServersWhenBlocked.Add(address);
                }

                var permittedDnsServersJson = jo["blocking_settings"]?["block_settings"]?["permitted_dns_servers"];

                JArray permittedDnsServersArray = CollectionHelpers.JsonHelpers.ppomtPZqlp(permittedDnsServersJson);

                // The same IPv4-only, de-duplicated filtering. This list serves both as the allow
                // list for adapter DNS servers and as extra /32 route exclusions.
                List<IPAddress> permittedDnsServers = new List<IPAddress>();
                foreach (var token in permittedDnsServersArray)
                {
                    var value = token?.ToString()?.Trim();
                    IPAddress address = null;
                    var isIpv4 = IPAddress.TryParse(value, out address) && address.AddressFamily == AddressFamily.InterNetwork;
                    if (isIpv4)
                        if (!permittedDnsServers.Contains(address)) permittedDnsServers.Add(address);
                }

                // Each Win32_NetworkAdapter instance is kept twice: the live ManagementObject for
                // later WMI calls, and a JObject copy of its properties for matching by
                // InterfaceIndex. A WMI failure is logged and leaves the lists partly or wholly
                // empty, which can end the run at the adapter-count check.
                List<ManagementObject> adapterObjects =  new List<ManagementObject>();
                List<JObject> adapterJsons = new List<JObject>();

                try
                {
                    ManagementScope scope = new ManagementScope("root\\CIMV2");
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    var found = searcher.Get();
                    foreach (ManagementObject adapterObject in found)
                    {
                        adapterObjects.Add(adapterObject);

                        var adapterJson = new JObject();
                        foreach (PropertyData property in adapterObject.Properties)
                        {
                            var propertyValue = property.Value;
                            JToken propertyToken = null;
                            // Null property values stay JSON null, so every property name still
                            // appears as a key in the copy.
                            if (propertyValue != null) propertyToken = JToken.FromObject(propertyValue);
                            adapterJson.Add(property.Name,propertyToken);
                        }
                        adapterJsons.Add(adapterJson);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                // The Win32_NetworkAdapterConfiguration instances, gathered the same way. Their
                // DNSServerSearchOrder and IPAddress values drive the DNS check, the DNS backup
                // and the default-route lookup.
                List<ManagementObject> configObjects = new List<ManagementObject>();
                List<JObject> configJsons = new List<JObject>();

                try
                {
                    ManagementScope scope = new ManagementScope("root\\CIMV2");
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    var found = searcher.Get();
                    foreach (ManagementObject configObject in found)
                    {
                        configObjects.Add(configObject);

                        var configJson = new JObject();
                        foreach (PropertyData property in configObject.Properties)
                        {
                            var propertyValue = property.Value;
                            JToken propertyToken = null;
                            if (propertyValue != null) propertyToken = JToken.FromObject(propertyValue);
                            configJson.Add(property.Name, propertyToken);
                        }
                        configJsons.Add(configJson);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                // Pairs each configuration with the adapter that has the same InterfaceIndex,
                // compared as strings. Only pairs whose adapter reports NetEnabled as true are
                // kept; a configuration with no matching adapter is skipped.
                List<gyEjJH7FxuXqgXurCMU.AdapterContext> adapters = new List<gyEjJH7FxuXqgXurCMU.AdapterContext>();
                foreach(JObject config in configJsons)
                {
                    var adapterJson = adapterJsons.FirstOrDefault(x => x["InterfaceIndex"]?.ToString() == config["InterfaceIndex"]?.ToString());
                    if (adapterJson != null)
                    {
                        if (adapterJson["NetEnabled"]?.ToString()?.ToLower() == "true")
                        {
                            var adapter = new gyEjJH7FxuXqgXurCMU.AdapterContext();
                            adapter.MFp7EFopZr(adapterJson);
                            adapter.config = config;
                            // The live WMI objects are looked up again by InterfaceIndex.
                            // SetDnsServers later calls WMI methods through the object passed
                            // here.
                            adapter.V6w70eIDdx(configObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == config["InterfaceIndex"]?.ToString()));
                            adapter.MBF7yoD6VQ(adapterObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == adapterJson["InterfaceIndex"]?.ToString()));
                            adapter.dED7AbFDlo(config.ToString(Formatting.Indented));
                            adapter.zNZ7rT0nNZ(adapterJson.ToString(Formatting.Indented));
                            // Trim removes braces and dashes only at the ends, so "{AB-CD}"
                            // becomes "ab-cd" with the inner dash kept.
                            adapter.yLONRn1Ydn(adapterJson["GUID"]?.ToString()?.Trim(new char[] { '{', '}', '-' })?.ToLower());
                            adapter.XrF7Ml2SSA(false);
                            adapter.GmANVDbqhG(jo);
                            adapters.Add(adapter);
                        }
                    }
                }

                // With no enabled adapter there is nothing to check or change, so the run stops
                // here and returns a message.
                if (adapters.Count < 1)
                {
                    result = "Cannot find network adapters with configuration";
                    log.Add("NetworkBlocker: cannot find network adapters with configuration");
                    log.Add("NetworkBlocker: finished");
                    return result;
                }

                externalAddress = null;

                // The myip address keeps the scheme, host and port of the results URL and replaces
                // the path with /public/api/myip.
                if (externalCheckEnabled)
                    try
                    {
                        log.Add("NetworkBlocker: detecting external ip");

                        Uri resultsUri = new Uri(resultsUrl);
                        var externalIpText = ForensicsCollector.APIClient.DownloadString(resultsUri.Scheme + "://" + resultsUri.Authority + "/public/api/myip")?.Trim();
                        IPAddress.TryParse(externalIpText, out externalAddress);
                        // A failed parse or a non-IPv4 reply clears the address. The network check
                        // below then logs that no address was detected and leaves shouldBlock
                        // unchanged.
                        if (externalAddress == null || externalAddress.AddressFamily!=AddressFamily.InterNetwork)
                        {
                            externalAddress = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                try
                {
                    // Blocking is triggered here only when all three conditions hold: an external
                    // address was found, at least one permitted network exists, and XaZ9msumyk
                    // returns false for every permitted network. An exception for one network is
                    // logged and counts as false for that network only.
                    if (externalAddress != null)
                    {
                        log.Add("NetworkBlocker: Detected external ipv4 address: " + externalAddress.ToString());

                        if (permittedNetworks.Count > 0)
                        {
                            log.Add("NetworkBlocker: Checking external ipv4 address : " + externalAddress.ToString());
                            if (!permittedNetworks.Any(permitted_network=> 
                            {
                                    bool isPermitted = false;
                                    try
                                    {
                                        isPermitted = NetworkHelpers.IpRangeChecker.XaZ9msumyk(externalAddress, permitted_network?.ToString()?.Trim());
                                    }
                                    catch (Exception ex)
                                    {
                                        log.AddException(ex);
                                        log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                                    }
                                    return isPermitted;
                                })
                                )
                            {
                                log.Add("NetworkBlocker: External IP not in permitted network");
                                log.Add("NetworkBlocker: Will Block Device Network");
                                shouldBlock = true;
                            }
                            else
                            {
                                log.Add("NetworkBlocker: External ipv4 address is in permitted range: " + externalAddress.ToString());
                            }
                        }
                        else
                        {
                            log.Add("NetworkBlocker: Permitted networks not found");
                        }
                    }
                    else
                    {
                        log.Add("NetworkBlocker: External ipv4 address not detected");
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                try
                {
                    log.Add("NetworkBlocker: Checking DNS servers");

                    // With no permitted DNS servers this check is skipped entirely and cannot
                    // trigger blocking.
                    if (permittedDnsServers.Count > 0)
                    {
                        foreach (var adapter in adapters)
                        {

                            // Each adapter's DNSServerSearchOrder is reduced to distinct IPv4
                            // addresses. An adapter whose list yields no IPv4 address cannot
                            // trigger blocking.
                            JArray adapterDnsArray = CollectionHelpers.JsonHelpers.ppomtPZqlp(adapter.config["DNSServerSearchOrder"]);

                            List<IPAddress> adapterDnsServers = new List<IPAddress>();
                            foreach (var token in adapterDnsArray)
                            {
                                IPAddress address = null;
                                string value = token?.ToString()?.Trim();
                                var isIpv4 = !StringHelpers.Checks.AsOmoot7gI(value) && IPAddress.TryParse(value, out address) && address.AddressFamily == AddressFamily.InterNetwork;
                                if (isIpv4)
                                    if (!adapterDnsServers.Contains(address)) adapterDnsServers.Add(address);
                            }

                            bool notPermittedFound = false;
                            foreach (var dnsServer in adapterDnsServers)
                            {
                                notPermittedFound = !permittedDnsServers.Any(range=> {

                                        bool isPermitted = false;
                                        try
                                        {
                                            isPermitted = NetworkHelpers.IpRangeChecker.XaZ9msumyk(dnsServer, range.ToString().Trim());
                                        }
                                        catch (Exception ex)
                                        {
                                            log.AddException(ex);
                                            log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                                        }
                                        return isPermitted;
                                });
                                if (notPermittedFound)
                                {
                                    break;
                                }
                            }
                            // One adapter with a non-matching server is enough, and the adapter
                            // loop stops there. The else branch also ends the loop after the first
                            // adapter when the external IP step had already set shouldBlock.
                            if (notPermittedFound)
                            {
                                log.Add("NetworkBlocker: Detected not permitted dns server. adapter: \"" + adapter.ufW7PQ6uRN()["Name"]?.ToString()+"\"");
                                log.Add("NetworkBlocker: Will Block Device Network");
                                shouldBlock = true;
                                break;
                            }
                            else
                            {
                                if (shouldBlock) break;
                            }
                        }
                    }
                    else
                    {
                        log.Add("NetworkBlocker: Permitted DNS servers not found");
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                // No condition called for blocking, so nothing is changed and the null result is
                // returned, the same value a completed block returns.
                if (!shouldBlock)
                {
                    log.Add("NetworkBlocker: cannot block device. everything is ok");
                    log.Add("NetworkBlocker: finished");
                    return result;
                }

                // The state that SaveBlockState writes to disk. The three keys start as JSON null
                // and are filled only by steps that actually ran; default_route is added only when
                // routing blocking runs. UnblockNetwork reads these keys to decide what to
                // restore.
                JObject blockState = new JObject();


                blockState["dns_backup"] = null;
                blockState["domain_exclusions"] = null;
                blockState["route_exclusions"] = null;

                // The backup is built from the adapter JSON read before any DNS change, so it
                // holds the pre-block lists.
                JObject dnsBackup = BackupDnsSettings(adapters);
                CollectDnsServers(dnsBackup);

                // The server host comes from jo2's results URL. Only a DNS name is resolved, not
                // an IP literal. Each resolved IPv4 address becomes a "host:ip" entry, so the
                // server stays reachable through the hosts file and a /32 route.
                var serverUrl = jo2["results_url"]?.ToString();
                var serverHost = GetUrlHost(serverUrl);
                var isDnsHost = IsDnsHost(serverUrl);
                List<string> serverAddresses = isDnsHost ? ResolveIpv4Addresses(serverHost) : new List<string>();
                List<string> serverHostEntries = isDnsHost ? BuildHostEntries(serverHost, serverAddresses) : new List<string>();

                var dnsChanged = false;

                if (dnsBlocking)
                {
                    if (dnsServersWhenBlocked.Count>0)
                    {
                        // dnsChanged is set before the loop, so it stays true even if
                        // SetDnsServers fails for some adapters. SetDnsServers catches and logs
                        // its own errors.
                        dnsChanged = true;
                        try
                        {
                            foreach (var adapter in adapters)
                            {
                                SetDnsServers(adapter, dnsServersWhenBlocked.Select(i => i.ToString()).ToArray());
                            }
                        }
                        catch (Exception ex)
                        {
                            log.AddException(ex);
                            log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else
                    {
                        log.Add("NetworkBlocker: Blocking using dns skipped: dns list is empty");
                    }
                }
                else
                {
                    log.Add("NetworkBlocker: Blocking using dns disabled by settings");
                }

                // The DNS backup goes into the state only when DNS was changed, so UnblockNetwork
                // restores DNS lists only after a DNS block.
                if (dnsChanged)
                {
                    blockState["dns_backup"] = dnsBackup;
                }

                if (routingBlocking || dnsChanged)
                {
                    var existingExclusions = exclusions.Select(x => x?.ToString()).Where(x => !StringHelpers.Checks.AsOmoot7gI(x)).ToList();

                    foreach (var entry in serverHostEntries)
                    {
                        if (!existingExclusions.Contains(entry))
                        {
                            exclusions.Add(entry);
                        }          
                    }

                    // The same JArray, now including the server entries, is both saved for
                    // UnblockNetwork and read below to build /32 exclusion routes.
                    blockState["domain_exclusions"] = exclusions;

                    AddHostsEntries(exclusions.Select(x => x?.ToString()).Where(x => !StringHelpers.Checks.AsOmoot7gI(x)).ToList());
                }

                bool routesChanged = false;
                if (routingBlocking)
                {
                    try
                    {
                        // GetDefaultRoute parses route print. If it returns null, the indexer
                        // below throws, the catch logs it, and routesChanged stays false, so
                        // routing alone does not save any state.
                        JObject defaultRoute = GetDefaultRoute(adapters);
                        blockState["default_route"] = defaultRoute;

                        string gateway = defaultRoute["gateway"]?.ToString();
                        string interfaceIndex = defaultRoute["interface_index"]?.ToString();
                        string blockGateway = defaultRoute["block_gateway"]?.ToString();

                        // The existing IPv4 default route is removed from all policy stores. It is
                        // replaced with one whose next hop is block_gateway, the local interface
                        // address taken from route print, on the interface matched to that
                        // address.
                        RemoveRoute("0.0.0.0/0");
                        AddRoute("0.0.0.0/0", interfaceIndex, blockGateway);
                        routesChanged = true;

                        // Each exception route is sent through the original gateway on the same
                        // interface. Every route added is recorded here so UnblockNetwork can
                        // remove it later.
                        List<string> routeExclusions = new List<string>();

                        foreach(var dnsServer in dnsServersWhenBlocked)
                        {
                            var route = dnsServer.ToString() + "/32";
                            routeExclusions.Add(route);
                            AddRoute(route, interfaceIndex, gateway);
                        }

                        foreach (var dnsServer in permittedDnsServers)
                        {
                            var route = dnsServer.ToString() + "/32";
                            routeExclusions.Add(route);
                            AddRoute(route, interfaceIndex, gateway);
                        }

                        foreach (var network in permittedNetworks)
                        {
                            routeExclusions.Add(network);
                            AddRoute(network, interfaceIndex, gateway);
                        }

                        foreach (var token in exclusions)
                        {
                            var entry = token?.ToString();
                            if (!StringHelpers.Checks.AsOmoot7gI(entry) && entry.Contains(":"))
                            {
                                var route = entry.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1] + "/32";
                                routeExclusions.Add(route);
                                AddRoute(route, interfaceIndex, gateway);
                            }
                        }
                        // Reached only if nothing above threw. After an exception,
                        // route_exclusions keeps its null value while default_route is already in
                        // the state.
                        blockState["route_exclusions"] = CollectionHelpers.JsonHelpers.V2qmfudtFo<string>(routeExclusions);
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                {
                    log.Add("NetworkBlocker: Blocking by routing table disabled in settings");
                }

                // State is saved and the remediation job queued only when something changed. If
                // writing the state file throws, the outer catch returns its message, and the job
                // is not queued and the server is not told.
                if (dnsChanged || routesChanged)
                {
                    SaveBlockState(blockState);

                    AdapterIsolator.QueueRemediationJob(jo2["remediation_jobs_id"]?.ToString());

                    log.Add("NetworkBlocker: device network was blocked");
                    await MarkDeviceBlockedAsync(serverUrl, jo2["device_guid"]?.ToString());
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the result. This catch does not call
                // log.AddException, unlike the inner catches.
                result = ex.Message;
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Posts a set_device_blocked command with the device guid to the given URL. The call is
        /// skipped when AsOmoot7gI is true for either value, and any failure is discarded, so
        /// reporting cannot fail the block.
        /// </summary>
        private async Task MarkDeviceBlockedAsync(string url, string device_guid)
        {
            try
            {
                if (!StringHelpers.Checks.AsOmoot7gI(url) && !StringHelpers.Checks.AsOmoot7gI(device_guid))
                {
                    JObject payload = new JObject();
                    payload.Add("cmd", "set_device_blocked");
                    payload.Add("device_guid", device_guid);
                    await ForensicsCollector.APIClient.POST(url, payload);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pattern with set_device_unblocked, sending the id under the asset_guid key.
        /// </summary>
        private async Task MarkDeviceUnblockedAsync(string url, string device_guid)
        {
            try
            {
                if (!StringHelpers.Checks.AsOmoot7gI(url) && !StringHelpers.Checks.AsOmoot7gI(device_guid))
                {
                    JObject payload = new JObject();
                    payload.Add("cmd", "set_device_unblocked");
                    payload.Add("asset_guid", device_guid);
                    await ForensicsCollector.APIClient.POST(url, payload);
                }
            }
            catch (Exception) { }
        }

        private bool IsValidExclusion(string entry)
        {
            var isValid = false;
            try
            {
                if (StringHelpers.Checks.AsOmoot7gI(entry)) throw new Exception("value is null");

                var colonCount = entry.Where(x => x == ':').Count();
                if (colonCount != 1) throw new Exception("must have only one ':' symbol");

                var parts = entry.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (parts.Count != 2) throw new Exception("must have 2 parts delimited by symbol ':'");

                IPAddress address = null;
                if (!IPAddress.TryParse(parts[1], out address)) throw new Exception("cannot parse ip address");

                isValid = true;
            }
            catch (Exception ex)
            {
                log.Add("NetworkBlocker: cannot use exclusion: \"" + entry + "\"");
                log.Add("NetworkBlocker: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return isValid;
        }

        /// <summary>
        /// Builds one "host:ip" string per distinct address. An empty list comes back when
        /// AsOmoot7gI is true for the host or the address list is null or empty.
        /// </summary>
        private List<string> BuildHostEntries(string host, List<string> Ipv4List)
        {
            List<string> entries = new List<string>();
            try
            {
                if (StringHelpers.Checks.AsOmoot7gI(host) || Ipv4List == null || Ipv4List.Count < 1) return entries;

                foreach (var ip in Ipv4List)
                {
                    var entry = host + ":" + ip;

                    if (!entries.Contains(entry)) entries.Add(entry);
                }
            }
            catch { }
            return entries;
        }

        /// <summary>
        /// Resolves through Dns.GetHostAddresses and keeps distinct IPv4 text in returned order. A
        /// lookup failure returns what was gathered so far, usually nothing, without logging.
        /// </summary>
        private List<string> ResolveIpv4Addresses(string host)
        {
            List<string> addresses = new List<string>();
            try
            {
                if (StringHelpers.Checks.AsOmoot7gI(host)) return addresses;

                foreach(var address in Dns.GetHostAddresses(host))
                {
                    if (address != null && address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var text = address.ToString();
                        if (!addresses.Contains(text)) addresses.Add(text);
                    }
                }

            }
            catch { }
            return addresses;
        }

        /// <summary>
        /// Keyed by the adapter identifier that UnblockNetwork looks up again. A DNS list that is
        /// null or not an array is saved as an empty array, which the restore step turns back into a
        /// null list.
        /// </summary>
        private JObject BackupDnsSettings( List<gyEjJH7FxuXqgXurCMU.AdapterContext> adapters)
        {
            JObject backup = new JObject();
            try
            {
                foreach (var adapter in adapters)
                {
                    JObject entry = new JObject();
                    JArray servers = new JArray();
                    // A JSON null list has Type Null, so the empty array stays. A configuration
                    // without the key gives a null token whose Type access throws, which ends the
                    // backup with only the adapters added so far.
                    var serversToken = adapter.config["DNSServerSearchOrder"];
                    if (serversToken.Type == JTokenType.Array) servers = (JArray)serversToken;
                    entry.Add("DNSServerSearchOrder", servers);
                    // JObject.Add throws on a key that is already present, so two adapters
                    // yielding the same UeRNlmo7Oj() value also stop the loop at the second one.
                    backup.Add(adapter.UeRNlmo7Oj(), entry);
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return backup;
        }

        /// <summary>
        /// Flattens every adapter's saved list into distinct server strings. Properties that are
        /// not objects, and objects without an array, contribute nothing.
        /// </summary>
        private List<string> CollectDnsServers(JObject json)
        {
            List<string> servers = new List<string>();
            try
            {
                foreach (var property in json.Properties())
                {
                    var entry = json[property.Name] as JObject;
                    if (entry != null)
                    {
                        JArray searchOrder = entry["DNSServerSearchOrder"] as JArray ?? new JArray();
                        foreach (var token in searchOrder)
                        {
                            if (token != null)
                            {
                                var server = token.ToString();
                                // The duplicate check uses the raw text while the trimmed text is
                                // stored. Entries that differ only in surrounding spaces can
                                // therefore both be added.
                                if (!servers.Contains(server)) servers.Add(server.Trim());
                            }
                        }
                    }
                }
            }
            catch { }
            return servers;
        }

        /// <summary>
        /// Removes IPv4 routes with this prefix from all policy stores through Remove-NetRoute in a
        /// fresh runspace. Only exceptions thrown by Invoke reach the log; cmdlet errors that
        /// PowerShell reports as non-terminating go to the shell's error stream instead.
        /// </summary>
        private void RemoveRoute(string Destination)
        {
            try {

                // A textual copy of the same call is appended to removeRouteScripts. It is not
                // what runs.
                var script = "$res=$null; $err=$null; try{$res = $(Remove-NetRoute -DestinationPrefix \"" + Destination + "\" -AddressFamily IPv4 -Confirm:$false -PolicyStore All);}catch{ $err=$_.ToString(); };";
                removeRouteScripts.AppendLine(script);

                using PowerShell shell = PowerShell.Create(RunspaceMode.NewRunspace);
                shell.AddCommand("Remove-NetRoute");
                shell.AddParameter("DestinationPrefix", Destination);
                shell.AddParameter("AddressFamily", "IPv4");
                shell.AddParameter("Confirm", false);
                shell.AddParameter("PolicyStore", "All");
                // Runs the command synchronously; the returned objects are discarded.
                shell.Invoke().Cast<PSObject>().ToList();
            } catch (Exception ex) {

                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds a route for Destination through NextHop on InterfaceIndex with New-NetRoute. Unlike
        /// RemoveRoute, no PolicyStore is passed. Error handling matches RemoveRoute.
        /// </summary>
        private void AddRoute(string Destination,string InterfaceIndex,string NextHop)
        {
            try
            {
                var script = "$res=$null; $err=$null; try{$res = $(New-NetRoute -DestinationPrefix \"" + Destination + "\" -InterfaceIndex "+ InterfaceIndex + " -AddressFamily IPv4 -NextHop " + NextHop + " -Confirm:$false);}catch{ $err=$_.ToString(); }";
                // The recorded script text concatenates the values unquoted except for the prefix.
                // The command below receives them as separate parameters instead.
                addRouteScripts.AppendLine(script);

                using PowerShell shell = PowerShell.Create(RunspaceMode.NewRunspace);
                shell.AddCommand("New-NetRoute");
                shell.AddParameter("DestinationPrefix", Destination);
                shell.AddParameter("InterfaceIndex", InterfaceIndex);
                shell.AddParameter("AddressFamily", "IPv4");
                shell.AddParameter("NextHop", NextHop);
                shell.AddParameter("Confirm", false);
                shell.Invoke().Cast<PSObject>().ToList();
            }
            catch (Exception ex)
            {
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs ipconfig /renew inside a script block through Invoke-Command. The script's own
        /// try/catch keeps its errors in $err inside the runspace, so only failures outside that
        /// script reach the log.
        /// </summary>
        private void RenewIpConfig()
        {
            try
            {
                var script = "$res=$null; $err=$null; try{$res = $(ipconfig /renew);}catch{ $err=$_.ToString(); }";

                using PowerShell shell = PowerShell.Create(RunspaceMode.NewRunspace);
                shell.AddCommand("Invoke-Command");
                shell.AddParameter("ScriptBlock", ScriptBlock.Create(script));
                shell.Invoke().Cast<PSObject>().ToList();
            }
            catch (Exception ex)
            {
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        private JObject GetDefaultRoute( List<gyEjJH7FxuXqgXurCMU.AdapterContext> adapters)
        {
            try
            {
                // chcp 437 switches the console code page before route print runs, and the header
                // text matched below is compared lowercased.
                Process p = Process.Start(new ProcessStartInfo("cmd.exe")
                {
                    Arguments = "/c \"chcp 437 && route print\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                });
                List<string> res = new List<string>();
                int stage = 0;
                while (!p.StandardOutput.EndOfStream)
                {
                    string line = p.StandardOutput.ReadLine();

                    res.Add(line);
                }
                // All output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe.
                p.WaitForExit();

                if (res.Count > 0)
                {
                    foreach (var line in res)
                    {
                        if (stage == 0)
                        {
                            if (line.ToLower().Trim().StartsWith("ipv4 route table")) stage++;
                        }
                        else if (stage == 1)
                        {
                            if (line.ToLower().Trim().StartsWith("network destination")) stage++;
                        }
                        else if (stage == 2)
                        {
                            if (line.StartsWith("=")) break;

                            var parts = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                            // Rows with another column count are skipped, so only a five-column
                            // default-route row is used.
                            if (parts.Length == 5 && parts[0] == "0.0.0.0" && parts[1] == "0.0.0.0")
                            {
                                JObject route = new JObject();
                                route["destination"] = parts[0];
                                route["mask"] = parts[1];
                                route["gateway"] = parts[2];
                                route["interface"] = parts[3];
                                route["metric"] = parts[4];

                                // The interface index comes from the adapter whose IPAddress array
                                // contains the interface column as an exact string. With no match,
                                // interface_index is null and the blocking route is added with a
                                // null index.
                                var adapter = adapters.FirstOrDefault(l =>
                                {
                                    var addresses = l.config["IPAddress"] as JArray;
                                    return !StringHelpers.Checks.AsOmoot7gI(parts[3]) && addresses != null && addresses.Any(entry => entry?.ToString() == parts[3]);
                                });
                                route["interface_index"] = adapter?.ufW7PQ6uRN()["InterfaceIndex"]?.ToString();

                                // The interface's own address is stored as the next hop that
                                // BlockNetwork uses for the blocking default route, while gateway
                                // keeps the real router for exception routes and for restoring.
                                route["block_gateway"] = parts[3];
                                return route;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return null;
        }

        public List<string> CreateEmptyList()
        {
            return new List<string>();
        }

        /// <summary>
        /// Undoes a block recorded in the state file; without the file it only logs and returns. It
        /// rebuilds the enabled-adapter list the same way BlockNetwork does, restores saved DNS
        /// lists keyed by UeRNlmo7Oj(), removes the saved hosts entries, removes recorded routes
        /// and the blocking default route, re-adds the saved default route and renews leases. It
        /// then deletes the state file and reports to the server. Each restore step has its own
        /// catch, so a failure in one does not stop the others.
        /// </summary>
        public async Task UnblockNetwork(JObject jo)
        {
            try
            {
                log.Add("NetworkBlocker: trying to unblock device");

                JObject blockState = LoadBlockState();
                if (blockState == null)
                {
                    log.Add("NetworkBlocker: no blocking information found");
                    log.Add("NetworkBlocker: finished");
                    return;
                }

                // Adapters are read again rather than taken from the state file, so an adapter
                // that is no longer enabled or present is not restored.
                List<ManagementObject> adapterObjects = new List<ManagementObject>();
                List<JObject> adapterJsons = new List<JObject>();

                try
                {
                    ManagementScope scope = new ManagementScope("root\\CIMV2");
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    var found = searcher.Get();
                    foreach (ManagementObject adapterObject in found)
                    {
                        adapterObjects.Add(adapterObject);

                        var adapterJson = new JObject();
                        foreach (PropertyData property in adapterObject.Properties)
                        {
                            var propertyValue = property.Value;
                            JToken propertyToken = null;
                            if (propertyValue != null) propertyToken = JToken.FromObject(propertyValue);
                            adapterJson.Add(property.Name, propertyToken);
                        }
                        adapterJsons.Add(adapterJson);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                List<ManagementObject> configObjects = new List<ManagementObject>();
                List<JObject> configJsons = new List<JObject>();

                try
                {
                    ManagementScope scope = new ManagementScope("root\\CIMV2");
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    var found = searcher.Get();
                    foreach (ManagementObject configObject in found)
                    {
                        configObjects.Add(configObject);

                        var configJson = new JObject();
                        foreach (PropertyData property in configObject.Properties)
                        {
                            var propertyValue = property.Value;
                            JToken propertyToken = null;
                            if (propertyValue != null) propertyToken = JToken.FromObject(propertyValue);
                            configJson.Add(property.Name, propertyToken);
                        }
                        configJsons.Add(configJson);
                    }
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                List<gyEjJH7FxuXqgXurCMU.AdapterContext> adapters = new List<gyEjJH7FxuXqgXurCMU.AdapterContext>();
                foreach (JObject config in configJsons)
                {
                    var adapterJson = adapterJsons.FirstOrDefault(x => x["InterfaceIndex"]?.ToString() == config["InterfaceIndex"]?.ToString());
                    if (adapterJson != null)
                    {
                        if (adapterJson["NetEnabled"]?.ToString()?.ToLower() == "true")
                        {
                            var adapter = new gyEjJH7FxuXqgXurCMU.AdapterContext();
                            adapter.MFp7EFopZr(adapterJson);
                            adapter.config = config;
                            adapter.V6w70eIDdx(configObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == config["InterfaceIndex"]?.ToString()));
                            adapter.MBF7yoD6VQ(adapterObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == adapterJson["InterfaceIndex"]?.ToString()));
                            adapter.dED7AbFDlo(config.ToString(Formatting.Indented));
                            adapter.zNZ7rT0nNZ(adapterJson.ToString(Formatting.Indented));
                            adapter.yLONRn1Ydn(adapterJson["GUID"]?.ToString()?.Trim(new char[] { '{', '}', '-' })?.ToLower());
                            adapter.XrF7Ml2SSA(false);
                            adapter.GmANVDbqhG(jo);
                            adapters.Add(adapter);
                        }
                    }
                }

                try
                {
                    var dnsBackup = blockState["dns_backup"] as JObject;
                    if (dnsBackup != null)
                    {
                        foreach (var adapter in adapters)
                        {
                            // An adapter with no entry in the backup, for example one enabled
                            // after the block, keeps its current DNS list.
                            var entry = dnsBackup[adapter.UeRNlmo7Oj()] as JObject;
                            if (entry != null)
                            {
                                var servers = entry["DNSServerSearchOrder"] as JArray;
                                // An empty saved list gives the adapter back its DHCP-assigned
                                // DNS servers (a null list).
                                if (servers != null)
                                {
                                    SetDnsServers(adapter, servers.Count > 0 ? servers.Select(x => x.ToString()).ToArray() : null);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Add("NetworkBlocker: error while unblocking DNS: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                try
                {
                    var domainExclusions = blockState["domain_exclusions"] as JArray;
                    // Hosts entries are removed only when exclusions were saved; each saved string
                    // must still be in "name:ip" form for RemoveHostsEntries.
                    if (domainExclusions != null && domainExclusions.Count > 0)
                    {
                        List<string> entries = domainExclusions.Select(x => x.ToString()).ToList();
                        RemoveHostsEntries(entries);
                    }
                }
                catch (Exception ex)
                {
                    log.Add("NetworkBlocker: error while unblocking hosts: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                try
                {
                    // gateway and interface_index are the values GetDefaultRoute saved at block
                    // time. If default_route was not saved, the indexer throws and this whole
                    // routing step is skipped through its catch.
                    var defaultRoute = blockState["default_route"] as JObject;
                    string gateway = defaultRoute["gateway"]?.ToString();
                    string interfaceIndex = defaultRoute["interface_index"]?.ToString();
                    var routeExclusions = blockState["route_exclusions"] as JArray;
                    if (routeExclusions != null && routeExclusions.Count > 0)
                    {
                        foreach (var token in routeExclusions)
                        {
                            var route = token.ToString();
                            if (!StringHelpers.Checks.AsOmoot7gI(route))
                            {
                                RemoveRoute(route);
                            }
                        }
                    }

                    // The blocking default route is removed in every case that reaches here. The
                    // original route is re-added only when AsOmoot7gI is false for both saved
                    // values.
                    RemoveRoute("0.0.0.0/0");
                    if (!StringHelpers.Checks.AsOmoot7gI(gateway) && !StringHelpers.Checks.AsOmoot7gI(interfaceIndex))
                    {
                        AddRoute("0.0.0.0/0", interfaceIndex, gateway);
                    }
                    RenewIpConfig();
                }
                catch (Exception ex)
                {
                    log.Add("NetworkBlocker: error while unblocking routing table: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                log.Add("NetworkBlocker: device network was unblocked");
                // The state file is deleted even if some restore step failed, since each step's
                // catch only logs. After this, HasBlockState returns false.
                DeleteBlockState();

                await MarkDeviceUnblockedAsync(jo["results_url"]?.ToString(), jo["device_guid"]?.ToString());
            }
            catch (Exception ex)
            {
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            log.Add("NetworkBlocker: finished");
        }

        private bool HostsContainsEntry(List<string> lines, string domain,string ip)
        {
            bool found = false;
            foreach (var line in lines)
            {
                if (!StringHelpers.Checks.AsOmoot7gI(line))
                {
                    if (!line.StartsWith("#"))
                    {
                        if (line.Contains(domain) && line.Contains(ip))
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Reads the hosts file, splits it on "\n", trims each line and drops empty ones. It
        /// appends "ip domain" for each entry not already matched, then rewrites the whole file
        /// with AppendLine endings. If the hosts file is missing, nothing is written.
        /// </summary>
        private void AddHostsEntries( List<string> entries)
        {
            try
            {
                string hostsPath = Environment.ExpandEnvironmentVariables(@"%windir%\System32\drivers\etc\hosts");

                if (File.Exists(hostsPath))
                {
                    List<string> lines = File.ReadAllText(hostsPath).Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();

                    foreach (var entry in entries)
                    {
                        try
                        {
                            // An entry without a second colon-separated part throws on parts[1],
                            // and the per-entry catch skips it silently.
                            var parts = entry.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            string domain = parts[0].Trim();
                            string ip = parts[1].Trim();
                            var found = HostsContainsEntry(lines, domain,ip);

                            // The added line joins lines, so a repeated entry later in the same
                            // call is found and written only once.
                            if (!found) lines.Add(ip + " " + domain);
                        }
                        catch (Exception) { }
                    }

                    var content = new StringBuilder();
                    foreach(var line in lines)
                    {
                        content.AppendLine(line);
                    }

                    File.WriteAllText(hostsPath, content.ToString());
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("NetworkBlocker: error writing hosts file: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes hosts lines matching any saved "name:ip" entry and rewrites the file. Parsing
        /// the entries is outside the per-line try, so an entry without two parts throws to the
        /// outer catch, which logs it and leaves the file unchanged.
        /// </summary>
        private void RemoveHostsEntries(List<string> entries)
        {
            try
            {
                string hostsPath = Environment.ExpandEnvironmentVariables(@"%windir%\System32\drivers\etc\hosts");

                if (File.Exists(hostsPath))
                {

                    List<string> lines = File.ReadAllText(hostsPath).Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();

                    StringBuilder content = new StringBuilder();

                    List<JObject> entriesToRemove = new List<JObject>();

                    foreach (var entry in entries)
                    {
                        JObject entryJson = new JObject();

                        var parts = entry.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        entryJson["domain"] = parts[0].Trim();
                        entryJson["ip"] = parts[1].Trim();

                        entriesToRemove.Add(entryJson);
                    }

                    // Every line that MatchesAnyEntry reports is dropped, including any other line
                    // that happens to contain both strings. The remaining lines are rewritten
                    // trimmed, and blank lines disappear because the split already removed them.
                    foreach (var line in lines)
                    {
                        try
                        {
                            var matches = MatchesAnyEntry(line, entriesToRemove);
                            if (!matches) content.AppendLine(line.Trim());
                        }
                        catch (Exception) { }
                    }

                    string text = content.ToString();

                    File.WriteAllText(hostsPath, text);
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("NetworkBlocker: error writing hosts file: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// True when any entry's domain and ip both appear as substrings of the line. A null domain
        /// or ip makes Contains throw, and the catch turns that into false for the whole line.
        /// </summary>
        private bool MatchesAnyEntry(string line, List<JObject> read)
        {
            bool found = false;
            try
            {
                found = read.Count(x => line.Contains(x["domain"]?.ToString()) && line.Contains(x["ip"]?.ToString())) > 0;
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Calls the WMI method SetDNSServerSearchOrder on the object returned by LnL7aRnIC4(). A
        /// null array is passed straight through as the parameter, which UnblockNetwork does for an
        /// empty saved list. The InvokeMethod result is discarded, so "dns list changed" is logged
        /// whenever the call does not throw.
        /// </summary>
        private void SetDnsServers(gyEjJH7FxuXqgXurCMU.AdapterContext adapter, string[] Ipv4Array)
        {
            try
            {
                log.Add("trying to block adapter: \"" + adapter.ufW7PQ6uRN()["Name"]?.ToString()+"\"");

                ManagementBaseObject parameters = adapter.LnL7aRnIC4().GetMethodParameters("SetDNSServerSearchOrder");
                parameters["DNSServerSearchOrder"] = Ipv4Array;

                adapter.LnL7aRnIC4().InvokeMethod("SetDNSServerSearchOrder", parameters, null);

                log.Add("adapter: \"" + adapter.ufW7PQ6uRN()["Name"]?.ToString()+"\" dns list changed");
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes the state indented to network_block_state.json. It has no catch, so a missing
        /// folder or write failure propagates to BlockNetwork's outer catch.
        /// </summary>
        private void SaveBlockState(JObject entries)
        {
            var statePath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\network_block_state.json");
            File.WriteAllText(statePath, entries.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Removes the state file if present and ignores any error.
        /// </summary>
        private void DeleteBlockState()
        {
            var statePath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\network_block_state.json");
            try
            {
                if (File.Exists(statePath)) File.Delete(statePath);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing or its text fails JObject.Parse. UnblockNetwork
        /// treats both cases as nothing to undo.
        /// </summary>
        private JObject LoadBlockState()
        {
            JObject state = null;
            try
            {
                var statePath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\network_block_state.json");
                if (File.Exists(statePath)) state = JObject.Parse(File.ReadAllText(statePath));
            }
            catch { }
            return state;
        }

        /// <summary>
        /// Reports only whether the state file exists; its content is not read or checked.
        /// </summary>
        public static bool HasBlockState()
        {
            bool exists = false;
            try
            {
                var statePath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\network_block_state.json");
                exists = File.Exists(statePath);
            }
            catch { }
            return exists;
        }

        /// <summary>
        /// Returns Uri.Host of the trimmed URL. It returns null when AsOmoot7gI is true or when the
        /// text is not an absolute URI, since new Uri then throws and the catch leaves host null.
        /// </summary>
        public static string GetUrlHost(string url)
        {
            string host = null;

            if (StringHelpers.Checks.AsOmoot7gI(url)) return null;

            try
            {
                Uri _url = new Uri(url.Trim());
                host = _url.Host;
            }
            catch { }

            return host;
        }

        public static bool IsDnsHost(string url)
        {
            bool isDns = false;

            if (StringHelpers.Checks.AsOmoot7gI(url)) return false;

            try
            {
                Uri _url = new Uri(url.Trim());
                isDns = _url.HostNameType == UriHostNameType.Dns;
            }
            catch { }

            return isDns;
        }

        internal void ReportResults(JObject blockState)
        {
            
        }

        /// <summary>
        /// Adds the job id once to network_block_jobs.json, a JSON array rewritten without
        /// indentation. An id for which AsOmoot7gI is true is ignored. An unparseable file or a
        /// write error is swallowed, leaving the job unqueued.
        /// </summary>
        public static void QueueRemediationJob(string jobid)
        {

            try
            {
                if (StringHelpers.Checks.AsOmoot7gI(jobid)) return;

                var jobsPath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\network_block_jobs.json");
                JArray jobs = new JArray();
                if (File.Exists(jobsPath))
                {
                    jobs = JArray.Parse(File.ReadAllText(jobsPath));
                }
                // Ids are compared as element text, so an id already present by exact text is not
                // appended again.
                if(jobs.Count(x => x.ToString() == jobid) < 1)
                {
                    jobs.Add(jobid);
                    File.WriteAllText(jobsPath, jobs.ToString(Formatting.None));
                }
            }
            catch { }
        }

        /// <summary>
        /// True only when the jobs file exists, parses as an array and holds an element whose text
        /// equals jobid. A missing file or any error gives false.
        /// </summary>
        public static bool HasPendingJob(string jobid)
        {
            bool found = false;
            try
            {
                var jobsPath = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\network_block_jobs.json");
                if (File.Exists(jobsPath))
                {
                    found = JArray.Parse(File.ReadAllText(jobsPath)).Count(x => x.ToString() == jobid) > 0;
                }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Lets the LINQ filter in BlockNetwork pass JSON tokens; a null token becomes null text,
        /// which IsValidExclusion rejects and logs.
        /// </summary>
        private bool IsValidExclusionToken(JToken l)
        {
            return IsValidExclusion(l?.ToString());
        }

        private bool IsValidPermittedNetwork(string l)
        {
            try
            {
                // A null entry throws on Contains here and is handled by the catch, which logs it
                // as invalid.
                if (!l.Contains("/"))
                {
                    log.Add("NetworkBlocker: permitted entry will be skipped as not valid: \"" + l + "\"");
                    return false;
                }

                var parts = l.Trim().Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    log.Add("NetworkBlocker: permitted entry will be skipped as not valid: \"" + l + "\" Wrong format");
                    return false;
                }

                IPAddress address = null;
                if (!IPAddress.TryParse(parts[0], out address))
                {
                    log.Add("NetworkBlocker: permitted entry will be skipped as not valid: \"" + l + "\" Cannot parse IP Address");
                    return false;
                }

                int prefixLength = -1;
                if (!int.TryParse(parts[1], out prefixLength))
                {
                    log.Add("NetworkBlocker: permitted entry will be skipped as not valid: \"" + l + "\" Cannot parse CIDR part");
                    return false;
                }
                if (prefixLength <= 0 || prefixLength > 32)
                {
                    log.Add("NetworkBlocker: permitted entry will be skipped as not valid: \"" + l + "\" CIDR part has wrong value");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("NetworkBlocker: error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                log.Add("NetworkBlocker: permitted entry will be skipped as not valid: \"" + l + "\"");
                return false;
            }
            return true;
        }
    }
}
