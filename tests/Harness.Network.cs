using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>The network, remediation and hardening jobs' host: one enabled adapter, its routes and hosts file.</summary>
    sealed partial class Harness
    {
        /// <summary>
        /// With pid 0, Win32_Process is empty; otherwise it lists that one pid. Adapter 12 is the
        /// enabled physical one the routes use; adapter 7 has null addresses and DNS.
        /// </summary>
        public static JObject NetworkMachine(int pid = 0) => new JObject
        {
            { "computer_name", "WS-ACME-01" },
            { "services", new JArray { new JObject { { "name", "EvilSvc" }, { "display_name", "Evil updater" }, { "status", "Running" } } } },
            { "scheduled_tasks", new JArray { new JObject { { "TaskName", "EvilTask" }, { "TaskPath", "\\" } } } },
            { "net_routes", new JArray {
                new JObject { { "DestinationPrefix", "0.0.0.0/0" }, { "InterfaceIndex", 12 }, { "NextHop", "192.168.1.1" }, { "RouteMetric", 0 }, { "AddressFamily", "IPv4" } },
                new JObject { { "DestinationPrefix", "192.168.1.0/24" }, { "InterfaceIndex", 12 }, { "NextHop", "0.0.0.0" }, { "RouteMetric", 256 }, { "AddressFamily", "IPv4" } } } },
            { "wmi", new JObject { { "root\\CIMV2", new JObject {
                { "Win32_OperatingSystem", new JArray { new JObject { { "Caption", "Microsoft Windows 11 Pro" }, { "SerialNumber", "00330-AA123" } } } },
                { "Win32_NetworkAdapter", new JArray {
                    new JObject { { "InterfaceIndex", 12 }, { "NetEnabled", true }, { "GUID", "{4D36E972-E325-11CE-BFC1-08002BE10318}" }, { "Name", "Intel(R) Ethernet I219-V" }, { "PhysicalAdapter", true } },
                    new JObject { { "InterfaceIndex", 7 }, { "NetEnabled", true }, { "GUID", "{11111111-2222-3333-4444-555555555555}" }, { "Name", "Bluetooth Device (PAN)" } } } },
                { "Win32_NetworkAdapterConfiguration", new JArray {
                    new JObject { { "InterfaceIndex", 12 }, { "IPAddress", new JArray("192.168.1.20", "fe80::1") }, { "DefaultIPGateway", new JArray("192.168.1.1") }, { "DNSServerSearchOrder", new JArray("8.8.8.8", "192.168.1.1") }, { "DHCPEnabled", true } },
                    new JObject { { "InterfaceIndex", 7 }, { "IPAddress", null }, { "DNSServerSearchOrder", null } } } },
                { "Win32_Process", pid == 0 ? new JArray() : new JArray { new JObject { { "ProcessId", pid }, { "Name", "sleep" }, { "CommandLine", "sleep 3142" } } } } } } } },
            { "registry", new JObject {
                { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\System", new JObject { { "EnableSmartScreen", 0 } } },
                { "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Lsa", new JObject { { "LmCompatibilityLevel", 5 } } } } }
        };

        /// <summary>%windir%\System32\drivers\etc\hosts as the jobs expand it, under this run's folder.</summary>
        public string HostsFile => Path.Combine(Dir, "windows") + "\\System32\\drivers\\etc\\hosts";

        /// <summary>Points %windir% (which the program inherits) at this run's folder and writes its hosts file.</summary>
        public void UseWindowsFolder(string hosts = "127.0.0.1 localhost\n")
        {
            // This sets the test process's own environment, so later harnesses in the same process
            // inherit the value too.
            Environment.SetEnvironmentVariable("windir", Path.Combine(Dir, "windows"));
            File.WriteAllText(HostsFile, hosts);
        }

        /// <summary>
        /// The first configuration row (InterfaceIndex 12), read fresh from the description file on
        /// each access.
        /// </summary>
        public JArray Dns => (JArray)DnsOf(0);

        /// <summary>
        /// Returned as JToken because a row's DNS list can be null, as adapter 7's is.
        /// </summary>
        public JToken DnsOf(int adapter) => Machine["wmi"]["root\\CIMV2"]["Win32_NetworkAdapterConfiguration"][adapter]["DNSServerSearchOrder"];

        public string[] Routes => ((JArray)Machine["net_routes"]).Select(r => r["DestinationPrefix"] + " if" + r["InterfaceIndex"] + " via " + r["NextHop"]).OrderBy(r => r).ToArray();
    }
}
