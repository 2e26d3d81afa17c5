using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    public class InventoryTests
    {
        const string Uninstall = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        const string Uninstall32 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        static JObject App(string name, string version) => new JObject { { "DisplayName", name }, { "Publisher", "Contoso" }, { "DisplayVersion", version } };

        static JObject Wmi(string ns, string cls, JArray items) => new JObject { { ns, new JObject { { cls, items } } } };

        [Fact]
        public void AppsInstalledSendsTheInventoryAndOnTheNextRunTheChanges()
        {
            var machine = new JObject { { "registry", new JObject {
                { Uninstall + "{A}", App("Contoso Editor", "2.4.1") },
                { Uninstall32 + "{A}", App("Contoso Editor", "2.4.0") },   // the same product twice: one entry
                { Uninstall + "{B}", App("Fabrikam Viewer", "10.0") },
                { Uninstall + "KB1", new JObject { { "SystemComponent", 1 } } },
            } } };
            using (var h = new Harness(machine))
            {
                var job = h.InventoryJob("forensics_inventory_apps_installed", fromAgent: true);
                job["activity_tracking_excluded_values"] = new JArray("Excluded Tool");
                Assert.Equal(0, h.Run(job));
                var first = Assert.Single(h.Requests);
                Assert.Equal("send_data_win_inventory", (string)first["body"]["cmd"]);
                var sent = Harness.SentEntries((JObject)first["body"]);
                Assert.Equal(new[] { "Contoso Editor", "Fabrikam Viewer" }, sent.Select(e => (string)e["displayname"]).ToArray());
                Assert.Equal("2.4.1", (string)sent[0]["displayversion"]);   // the native key is read first

                var m = h.Machine;
                ((JObject)m["registry"]).Remove(Uninstall + "{B}");
                m["registry"][Uninstall + "{C}"] = App("Tailspin Player", "3.1");
                m["registry"][Uninstall + "{D}"] = App("Excluded Tool", "1.0");
                m["registry"][Uninstall + "{A}"]["DisplayVersion"] = "2.5.0";   // an update: the same entry, another version
                File.WriteAllText(h.MachinePath, m.ToString());
                Assert.Equal(0, h.Run(job));

                var events = h.Requests.Select(r => (JObject)r["body"]).Single(b => (string)b["cmd"] == "send_data_asset_tracking_events_results")["entries"];
                Assert.Equal(new[] { "Software Installed Contoso Editor", "Software Installed Tailspin Player", "Software Uninstalled Contoso Editor", "Software Uninstalled Fabrikam Viewer" },
                    events.Select(e => e["change_type"] + " " + e["artifact_property"]).ToArray());
                var updated = Harness.SentEntries((JObject)h.Requests.Last()["body"])[0];
                Assert.Equal((string)sent[0]["entry_guid"], (string)updated["entry_guid"]);
                Assert.NotEqual((string)sent[0]["modified_entry_guid"], (string)updated["modified_entry_guid"]);
                Assert.Equal("asset-1", (string)events[0]["asset_guid"]);
                Assert.Equal(4, JArray.Parse(File.ReadAllText(Path.Combine(h.ProgramData, "results", "Inventory_Apps_Installed_Tracking.txt"))).Count);
                Assert.Equal(3, Harness.SentEntries((JObject)h.Requests.Last()["body"]).Count);
            }
        }
    
        [Fact]
        public void AppsInstalledWithoutResultsUrlOnlySaves()
        {
            var machine = new JObject { { "registry", new JObject { { Uninstall + "{A}", App("Contoso Editor", "2.4.1") }, { Uninstall + "{B}", App("Fabrikam Viewer", "1") } } } };
            using (var h = new Harness(machine))
            {
                var job = h.InventoryJob("forensics_inventory_apps_installed");
                job.Remove("results_url");
                Assert.Equal(0, h.Run(job));
                Assert.Empty(h.Requests);
                Assert.Equal(2, ((JArray)h.Saved("forensics_inventory_apps_installed")["entries"]).Count);
                Assert.Contains("Setting results_url not found. Data sending skipped", Harness.Log("EndPointThreatAnalysis"));

                // The next run takes these plain entries as its baseline and saves the change.
                var m = h.Machine;
                ((JObject)m["registry"]).Remove(Uninstall + "{B}");
                File.WriteAllText(h.MachinePath, m.ToString());
                Assert.Equal(0, h.Run(job));
                var change = Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(h.ProgramData, "results", "Inventory_Apps_Installed_Tracking.txt"))));
                Assert.Equal("Software Uninstalled Fabrikam Viewer", change["change_type"] + " " + change["artifact_property"]);
            }
        }

        [Fact]
        public void ComputerAnalysisReadsWmiAndTheBitLockerStateOfTheSystemVolume()
        {
            var machine = new JObject
            {
                { "wmi", new JObject { { "root\\CIMV2", new JObject {
                    { "Win32_ComputerSystem", new JArray { new JObject { { "Name", "WS-1" }, { "Domain", "acme.local" }, { "TotalPhysicalMemory", 17179869184 }, { "UserName", "ACME\\alice" } } } },
                    { "Win32_OperatingSystem", new JArray { new JObject { { "Name", "Windows 11 Pro|C:\\WINDOWS" }, { "Version", "10.0.22631" }, { "FreePhysicalMemory", 8123456 }, { "LastBootUpTime", "20261212083000.500000+060" } } } },
                    { "Win32_SystemEnclosure", new JArray { new JObject { { "ChassisTypes", new JArray(10) } } } },
                } } } },
                { "bit_locker_volumes", new JArray {
                    new JObject { { "MountPoint", "D:" }, { "VolumeType", 1 }, { "ProtectionStatus", "Off" } },
                    new JObject { { "MountPoint", "C:" }, { "VolumeType", 0 }, { "ProtectionStatus", "On" } },
                } }
            };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(h.InventoryJob("forensics_inventory_computer_analysis")));
                var entry = (JObject)Assert.Single(h.Saved("forensics_inventory_computer_analysis")["entries"]);
                Assert.Equal(17179869184L, (long)entry["total_physical_memory"]);
                Assert.Equal(1, (int)entry["bitlocker_status"]);
                Assert.Equal(new System.DateTime(2026, 12, 12, 7, 30, 0, 500, System.DateTimeKind.Utc), ((System.DateTime)entry["last_boot_time"]).ToUniversalTime());
                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("computer_analysis", (string)body["inventory"]);
                Assert.Equal("ACME\\alice", (string)Harness.SentEntries(body)[0]["username"]);
            }
        }

        [Fact]
        public void NetworkAdaptersFromTheAgentSendTheIpEnabledAdapters()
        {
            var machine = new JObject { { "wmi", Wmi("root\\CIMV2", "Win32_NetworkAdapterConfiguration", new JArray {
                new JObject { { "IPEnabled", true }, { "IPAddress", new JArray("10.0.0.5", "fe80::1") }, { "InterfaceIndex", 12 }, { "DHCPEnabled", true }, { "MACAddress", "00:11:22:33:44:55" } },
                new JObject { { "IPEnabled", true }, { "IPAddress", new JArray("192.168.56.1") }, { "InterfaceIndex", 17 }, { "DHCPEnabled", false }, { "MACAddress", "0A:00:27:00:00:11" } },
                new JObject { { "IPEnabled", false }, { "InterfaceIndex", 3 }, { "MACAddress", "00:00:00:00:00:01" } },
            }) } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(h.InventoryJob("forensics_inventory_network_adapters", fromAgent: true)));
                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("send_data_win_inventory", (string)body["cmd"]);
                var sent = Harness.SentEntries(body);
                Assert.Equal(new[] { "10.0.0.5, fe80::1", "192.168.56.1" }, sent.Select(e => (string)e["ipaddress"]).ToArray());
                Assert.True((bool)sent[0]["dhcpenabled"]);
                Assert.NotEqual((string)sent[0]["entry_guid"], (string)sent[1]["entry_guid"]);
                // The agent's run saves the envelope it sends.
                Assert.Equal("network_adapters", (string)h.Saved("forensics_inventory_network_adapters")["inventory"]);
            }
        }

        [Theory]
        [InlineData("forensics_inventory_computer_analysis")]
        [InlineData("forensics_inventory_network_adapters")]
        [InlineData("forensics_inventory_network_shares")]
        public void InventoryWithoutIpAddressIsSavedAndSentWithoutAHost(string type)
        {
            var machine = new JObject
            {
                { "wmi", new JObject { { "root\\CIMV2", new JObject {
                    { "Win32_ComputerSystem", new JArray { new JObject { { "Name", "WS-1" } } } },
                    { "Win32_NetworkAdapterConfiguration", new JArray { new JObject { { "IPEnabled", true }, { "IPAddress", new JArray("10.0.0.5") }, { "InterfaceIndex", 12 }, { "MACAddress", "00:11:22:33:44:55" } } } },
                } } } },
                { "smb_shares", new JArray { new JObject { { "Name", "Projects" }, { "Path", "D:\\Projects" } } } },
                { "smb_share_access", new JArray { new JObject { { "Name", "Projects" }, { "AccountName", "Everyone" }, { "AccessControlType", 0 }, { "AccessRight", 2 } } } }
            };
            using (var h = new Harness(machine))
            {
                var job = h.InventoryJob(type);
                job.Remove("ip_address");
                Assert.Equal(0, h.Run(job));
                Assert.Single(h.Saved(type)["entries"]);
                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal(JTokenType.Null, body["host"].Type);
                Assert.Single(Harness.SentEntries(body));
            }
        }

        [Fact]
        public void NetworkSharesListEveryAccessEntryOfEachShare()
        {
            var machine = new JObject
            {
                { "smb_shares", new JArray {
                    new JObject { { "Name", "ADMIN$" }, { "Path", "C:\\WINDOWS" }, { "Description", "Remote Admin" } },
                    new JObject { { "Name", "Projects" }, { "Path", "D:\\Projects" }, { "Description", "Team" } },
                } },
                { "smb_share_access", new JArray {
                    // One entry for a share comes back from ConvertTo-Json as a bare object.
                    new JObject { { "Name", "ADMIN$" }, { "AccountName", "BUILTIN\\Administrators" }, { "AccessControlType", 0 }, { "AccessRight", 0 } },
                    new JObject { { "Name", "Projects" }, { "AccountName", "ACME\\dev" }, { "AccessControlType", 0 }, { "AccessRight", 1 } },
                    new JObject { { "Name", "Projects" }, { "AccountName", "Everyone" }, { "AccessControlType", 1 }, { "AccessRight", 2 } },
                } }
            };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(h.InventoryJob("forensics_inventory_network_shares")));
                var sent = Harness.SentEntries((JObject)Assert.Single(h.Requests)["body"]);
                Assert.Equal(new[] { "ADMIN$ BUILTIN\\Administrators 0", "Projects ACME\\dev 1", "Projects Everyone 2" },
                    sent.Select(e => e["name"] + " " + e["accountname"] + " " + e["accessright"]).ToArray());
                Assert.Equal("D:\\Projects", (string)sent[2]["path"]);

                // A single share comes back the same way.
                var m = h.Machine;
                ((JArray)m["smb_shares"]).RemoveAt(0);
                File.WriteAllText(h.MachinePath, m.ToString());
                Assert.Equal(0, h.Run(h.InventoryJob("forensics_inventory_network_shares")));
                Assert.Equal(2, Harness.SentEntries((JObject)h.Requests.Last()["body"]).Count);
            }
        }

        [Fact]
        public void PortsListeningMapsNetstatsListeningLinesToTheirProcesses()
        {
            var machine = new JObject();
            using (var h = new Harness(machine))
            {
                try
                {
                    int rpc = h.StartProcess(), sql = h.StartProcess();
                    JObject Conn(string address, int port, string state, int pid) => new JObject
                    {
                        { "LocalAddress", address }, { "LocalPort", port }, { "RemoteAddress", "0.0.0.0" }, { "RemotePort", 0 }, { "State", state }, { "OwningProcess", pid }
                    };
                    machine["wmi"] = Wmi("root\\CIMV2", "Win32_Process", new JArray {
                        new JObject { { "ProcessId", rpc }, { "Name", "svchost.exe" }, { "ExecutablePath", "C:\\Windows\\System32\\svchost.exe" } },
                        new JObject { { "ProcessId", sql }, { "Name", "sqlservr.exe" }, { "ExecutablePath", "C:\\SQL\\sqlservr.exe" } },
                    });
                    machine["net_tcp_connections"] = new JArray {
                        Conn("0.0.0.0", 135, "Listen", rpc), Conn("::", 135, "Listen", rpc),
                        Conn("127.0.0.1", 1433, "Listen", sql), Conn("10.0.0.5", 50100, "Established", sql),
                    };
                    File.WriteAllText(h.MachinePath, machine.ToString());
                    Assert.Equal(0, h.Run(h.InventoryJob("forensics_inventory_ports_listening")));
                    var sent = Harness.SentEntries((JObject)Assert.Single(h.Requests)["body"]);
                    Assert.Equal(new[] { "0.0.0.0 135 svchost.exe", "[::] 135 svchost.exe", "127.0.0.1 1433 sqlservr.exe" },
                        sent.Select(e => e["listeningaddress"] + " " + e["listeningport"] + " " + e["name"]).ToArray());
                    Assert.Equal(sql.ToString(), (string)sent[2]["pid"]);
                }
                finally { h.KillStarted(); }
            }
        }

        static JObject Product(string name, int state) => new JObject
        {
            { "displayName", name }, { "instanceGuid", "{" + name + "}" }, { "productState", state }, { "pathToSignedProductExe", "C:\\p\\" + name + ".exe" }
        };

        [Theory]
        [InlineData("forensics_inventory_security_center_av", "AntiVirusProduct", "security_center_antivirus")]
        [InlineData("forensics_inventory_security_software", "AntiSpywareProduct", "security_software")]
        public void SecurityCenterProductsAreSentWithTheirDecodedState(string type, string wmiClass, string inventory)
        {
            var machine = new JObject { { "wmi", Wmi("root\\SecurityCenter2", wmiClass, new JArray {
                Product("Contoso", 397568),     // 0x61100: running, up to date
                Product("Defender", 393472),    // 0x60100: off, up to date
            }) } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(h.InventoryJob(type)));
                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal(inventory, (string)body["inventory"]);
                var sent = Harness.SentEntries(body);
                Assert.Equal(new[] { "Contoso 1 1 1", "Defender 0 1 0" },
                    sent.Select(e => e["display_name"] + " " + e["running_state"] + " " + e["update_state"] + " " + e["health_status"]).ToArray());
            }
        }
}
}
