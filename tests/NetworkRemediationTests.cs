using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>These tests point %windir% at their own folder, so they run alone.</summary>
    [CollectionDefinition("windir", DisableParallelization = true)]
    public class WindirCollection
    {
    }

    [Collection("windir")]
    public class NetworkRemediationTests : IDisposable
    {
        public void Dispose() => Environment.SetEnvironmentVariable("windir", null);

        static JObject TrackingJob(Harness h, JObject policy) => new JObject
        {
            { "forensics_type", "forensics_network_adapter_activity_analysis" }, { "from_agent", "true" },
            { "hostname", "WS-ACME-01" }, { "device_guid", "dev-1" }, { "host", "192.168.1.20" },
            { "results_url", h.Url + "/api/agent" }, { "results_path", Path.Combine(h.Dir, "results", "tracking.json") },
            { "is_external_ip_address_check_enabled", "true" }, { "policy", new JObject { { "config", policy } } }
        };

        static JObject BlockJob(Harness h, JObject settings) => new JObject
        {
            { "forensics_type", "forensics_remediation_job" }, { "from_agent", "true" }, { "device_guid", "dev-1" },
            { "remediation_jobs_id", "rj-1" }, { "results_url", h.Url + "/api/agent" }, { "is_external_ip_address_check_enabled", "true" },
            { "blocking_settings", new JObject { { "block_settings", settings } } }
        };

        static JObject CleanJob(string type, JObject props) => new JObject
        {
            { "forensics_type", "forensics_remediation_job" }, { "from_agent", "true" }, { "job_type", type }, { "props", props }
        };

        static readonly JObject MyIp = JObject.Parse("{'text':{'/public/api/myip':'203.0.113.7'}}");

        [Fact]
        public void TrackingReportsAndBlocksAnAdapterOutsideThePolicyAndForcedUnblockRestoresIt()
        {
            using (var h = new Harness(Harness.NetworkMachine(), MyIp))
            {
                h.UseWindowsFolder();
                var policy = JObject.Parse(@"{ 'permitted_external_ips': ['198.51.100.0/24'], 'monitor_external_ip': 'true',
                    'permitted_dns_servers': ['192.168.1.0/24'], 'monitor_dns_server_ip_address': 'true', 'block_by_other_dns_server': 'true',
                    'dns_servers_when_blocked': ['10.0.0.53', 'fe80::53'], 'dns_server_exclusions': ['10.0.0.10 agent.acme.local'] }");
                Assert.Equal(0, h.Run(TrackingJob(h, policy)));

                Assert.Equal(new[] { "10.0.0.53" }, h.Dns.Select(d => (string)d));
                Assert.Equal("127.0.0.1 localhost\n\n\n10.0.0.10 agent.acme.local\n", File.ReadAllText(h.HostsFile));
                var body = (JObject)Assert.Single(h.Requests, r => (string)r["method"] == "POST")["body"];
                Assert.Equal("send_data_network_adapters_tracking_results", (string)body["cmd"]);
                Assert.True((bool)body["backend_set_device_blocked"]);
                Assert.Equal("203.0.113.7", (string)body["external_ip"]);
                Assert.Equal("00330-AA123", (string)body["os_serial"]);
                Assert.Equal(new[] { "Different DNS", "Different External IP", "Different External IP" }, body["entries"].Select(e => (string)e["reason"]).OrderBy(r => r));
                Assert.Equal(3, ((JArray)JObject.Parse(File.ReadAllText(Path.Combine(h.Dir, "results", "tracking.json")))["entries"]).Count);

                var unblock = TrackingJob(h, policy);
                unblock["force_unblock"] = "true";
                Assert.Equal(0, h.Run(unblock));
                Assert.Equal(new[] { "8.8.8.8", "192.168.1.1" }, h.Dns.Select(d => (string)d));
                Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(h.HostsFile));
            }
        }

        [Fact]
        public void TrackingBlocksButKeepsTheHostsFileWhenItsSettingsFolderIsMissing()
        {
            using (var h = new Harness(Harness.NetworkMachine(), MyIp))
            {
                h.UseWindowsFolder();
                // No settings folder under %programdata%: the hosts file's backup can't be written.
                h.Env["programdata"] = Path.Combine(h.Dir, "absent", "programdata");
                var policy = JObject.Parse(@"{ 'permitted_dns_servers': ['192.168.1.0/24'], 'monitor_dns_server_ip_address': 'true', 'block_by_other_dns_server': 'true',
                    'dns_servers_when_blocked': ['10.0.0.53'], 'dns_server_exclusions': ['10.0.0.10 agent.acme.local'] }");
                Assert.Equal(0, h.Run(TrackingJob(h, policy)));
                Assert.Equal(new[] { "10.0.0.53" }, h.Dns.Select(d => (string)d));
                Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(h.HostsFile));
            }
        }

        [Fact]
        public void TrackingLeavesAPermittedAdapterAloneAndStopsWithoutAPolicy()
        {
            using (var h = new Harness(Harness.NetworkMachine(), MyIp))
            {
                h.UseWindowsFolder();
                var policy = JObject.Parse(@"{ 'permitted_external_ips': ['203.0.113.0/24'], 'monitor_external_ip': 'true',
                    'permitted_dns_servers': ['192.168.1.0/24', '8.8.8.8', 'not-an-ip'], 'monitor_dns_server_ip_address': 'true',
                    'block_by_other_dns_server': 'true', 'dns_servers_when_blocked': ['10.0.0.53'], 'dns_server_exclusions': ['10.0.0.10 agent'] }");
                Assert.Equal(0, h.Run(TrackingJob(h, policy)));
                Assert.Equal(new[] { "8.8.8.8", "192.168.1.1" }, h.Dns.Select(d => (string)d));
                Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(h.HostsFile));
                var body = (JObject)Assert.Single(h.Requests, r => (string)r["method"] == "POST")["body"];
                Assert.False((bool)body["backend_set_device_blocked"]);
                Assert.Empty((JArray)body["entries"]);

                var noPolicy = TrackingJob(h, policy);
                noPolicy.Remove("policy");
                Assert.Equal(0, h.Run(noPolicy));
                Assert.Single(h.Requests, r => (string)r["method"] == "POST");
            }
        }

        [Fact]
        public void ARemediationBlockIsolatesTheDeviceAndAnUnblockRestoresWhatItChanged()
        {
            using (var h = new Harness(Harness.NetworkMachine(), MyIp))
            {
                h.UseWindowsFolder();
                string[] routesBefore = h.Routes;
                var settings = JObject.Parse(@"{ 'routing_table_based_blocking': 'true', 'dns_based_blocking': 'true',
                    'permitted_networks': ['198.51.100.0/24'], 'permitted_dns_servers': ['192.168.1.1', '8.8.8.8'],
                    'dns_servers_when_blocked': ['10.0.0.53'], 'dns_server_exclusions': ['agent.acme.local:10.0.0.10', 'bad-entry'] }");
                Assert.Equal(0, h.Run(BlockJob(h, settings)));

                Assert.Equal(new[] { "10.0.0.53" }, h.Dns.Select(d => (string)d));
                Assert.Equal(new JArray("10.0.0.53"), h.DnsOf(1));
                Assert.Equal(new[] {
                    "0.0.0.0/0 if12 via 192.168.1.20", "10.0.0.10/32 if12 via 192.168.1.1", "10.0.0.53/32 if12 via 192.168.1.1",
                    "192.168.1.0/24 if12 via 0.0.0.0", "192.168.1.1/32 if12 via 192.168.1.1", "198.51.100.0/24 if12 via 192.168.1.1",
                    "8.8.8.8/32 if12 via 192.168.1.1" }, h.Routes);
                Assert.Equal("127.0.0.1 localhost\n10.0.0.10 agent.acme.local\n", File.ReadAllText(h.HostsFile).Replace("\r", ""));
                var blocked = h.Requests.Last();
                Assert.Equal("set_device_blocked", (string)blocked["body"]["cmd"]);
                Assert.Equal("dev-1", (string)blocked["body"]["device_guid"]);
                // A second block leaves the first one's state, so the unblock still restores the device.
                int sentByBlock = h.Requests.Count;
                Assert.Equal(0, h.Run(BlockJob(h, settings)));
                Assert.Equal(sentByBlock, h.Requests.Count);

                var unblock = new JObject { { "forensics_type", "unblock_device_network" }, { "device_guid", "dev-1" }, { "results_url", h.Url + "/api/agent" }, { "from_agent", "true" } };
                Assert.Equal(0, h.Run(unblock));
                Assert.Equal(new[] { "8.8.8.8", "192.168.1.1" }, h.Dns.Select(d => (string)d));
                Assert.Equal(JTokenType.Null, h.DnsOf(1).Type);
                Assert.Equal(routesBefore, h.Routes);
                Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(h.HostsFile).Replace("\r", ""));
                Assert.Equal("set_device_unblocked", (string)h.Requests.Last()["body"]["cmd"]);
                Assert.Equal("dev-1", (string)h.Requests.Last()["body"]["asset_guid"]);

                // A second unblock finds no block state and changes and sends nothing.
                int sent = h.Requests.Count;
                Assert.Equal(0, h.Run(unblock));
                Assert.Equal(sent, h.Requests.Count);
                Assert.Equal(routesBefore, h.Routes);
            }
        }

        [Fact]
        public void NoBlockWhenThePolicyPermitsTheDeviceOrNoBlockingMethodIsOn()
        {
            using (var h = new Harness(Harness.NetworkMachine(), MyIp))
            {
                h.UseWindowsFolder();
                string[] routesBefore = h.Routes;
                var permitted = JObject.Parse(@"{ 'routing_table_based_blocking': 'true', 'dns_based_blocking': 'true',
                    'permitted_networks': ['203.0.113.0/24'], 'permitted_dns_servers': ['192.168.1.1', '8.8.8.8'], 'dns_servers_when_blocked': ['10.0.0.53'] }");
                Assert.Equal(0, h.Run(BlockJob(h, permitted)));
                var off = JObject.Parse(@"{ 'permitted_dns_servers': ['192.168.1.1'], 'dns_servers_when_blocked': ['10.0.0.53'] }");
                Assert.Equal(0, h.Run(BlockJob(h, off)));

                Assert.Equal(new[] { "8.8.8.8", "192.168.1.1" }, h.Dns.Select(d => (string)d));
                Assert.Equal(routesBefore, h.Routes);
                Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(h.HostsFile));
                Assert.DoesNotContain(h.Requests, r => (string)r["method"] == "POST");
            }
        }

        [Fact]
        public void ACleanJobKillsTheProcessAndRemovesItsScheduledTaskAndFile()
        {
            using (var sleeper = Process.Start("sleep", "3142"))
            using (var h = new Harness(Harness.NetworkMachine(sleeper.Id)))
            {
                try
                {
                    string exe = Path.Combine(h.Dir, "evil", "updater.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(exe));
                    File.WriteAllText(exe, "MZ");
                    var props = new JObject { { "command_line", "\"sleep\" 3142" }, { "entry", "EvilTask" }, { "file_path", "\"" + exe + "\" --silent" } };
                    Assert.Equal(0, h.Run(CleanJob("scheduled_task_file", props)));

                    Assert.True(sleeper.WaitForExit(5000));
                    Assert.Empty((JArray)h.Machine["scheduled_tasks"]);
                    Assert.False(File.Exists(exe));
                }
                finally
                {
                    if (!sleeper.HasExited) sleeper.Kill();
                }
            }
        }

        [Fact]
        public void CleanJobsRemoveAServiceAnAutorunEntryAndAFileAndNothingWithoutAPropsObject()
        {
            using (var h = new Harness(Harness.NetworkMachine()))
            {
                string autorun = Path.Combine(h.Dir, "Startup", "evil.url");
                string file = Path.Combine(h.Dir, "Documents", "invoice.docm");
                string keep = Path.Combine(h.Dir, "Documents", "keep.txt");
                foreach (var f in new[] { autorun, file, keep })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(f));
                    File.WriteAllText(f, "x");
                }
                Assert.Equal(0, h.Run(CleanJob("service", new JObject { { "entry", "EvilSvc" } })));
                Assert.Equal(0, h.Run(CleanJob("autorun", new JObject { { "entry_location", autorun } })));
                Assert.Equal(0, h.Run(CleanJob("file", new JObject { { "file_path", file } })));
                var noProps = CleanJob("file", null);
                noProps["props"] = keep;
                Assert.Equal(0, h.Run(noProps));

                Assert.Empty((JArray)h.Machine["services"]);
                Assert.False(File.Exists(autorun));
                Assert.False(File.Exists(file));
                Assert.True(File.Exists(keep));
            }
        }

        static JObject HardeningJob(Harness h, string modulePath) => new JObject
        {
            { "forensics_type", "forensics_security_control_by_hardening" }, { "from_agent", "true" }, { "hostname", "WS-ACME-01" },
            { "device_guid", "dev-1" }, { "results_url", h.Url + "/api/agent" }, { "results_path", Path.Combine(h.Dir, "results", "hardening.json") },
            { "hardening_module_path", modulePath },
            { "control_list", JArray.Parse(@"[
                { 'control_id': '1100', 'category': 'Defender', 'name': 'Enable SmartScreen', 'method': 'Registry', 'registry_path': 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System',
                  'registry_item': 'EnableSmartScreen', 'default_value': '0', 'recommended_value': '1', 'operator': '=', 'severity': 'Medium', 'entry_guid': 'c-1100' },
                { 'control_id': '1200', 'category': 'Security Options', 'name': 'LAN Manager authentication level, NTLMv2 only', 'method': 'Registry', 'registry_path': 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Lsa',
                  'registry_item': 'LmCompatibilityLevel', 'default_value': '3', 'recommended_value': '5', 'operator': '>=', 'severity': 'High', 'entry_guid': 'c-1200' } ]") }
        };

        static string CopyHardeningKitty(Harness h)
        {
            string path = Path.Combine(h.Dir, "HardeningKitty", "HardeningKitty.psm1");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(Harness.RepoRoot, "stubs", "HardeningKitty", "HardeningKitty.psm1"), path);
            return path;
        }

        static string Registry(Harness h, string key, string value) => (string)h.Machine["registry"][key][value];

        [Fact]
        public void HardeningAuditReportsEachFindingAndApplyBacksUpThenSetsTheRecommendedValues()
        {
            using (var h = new Harness(Harness.NetworkMachine()))
            {
                string module = CopyHardeningKitty(h);
                Assert.Equal(0, h.Run(HardeningJob(h, module)));
                var audit = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("send_data_security_control_benchmark", (string)audit["cmd"]);
                Assert.False((bool)audit["is_backup"]);
                Assert.Equal(new[] { "1100 0 Failed", "1200 5 Passed" }, audit["entries"].Select(e => e["control_id"] + " " + e["result"] + " " + e["test_result"]).OrderBy(x => x));
                Assert.Contains(audit["entries"], e => (string)e["name"] == "LAN Manager authentication level, NTLMv2 only");
                Assert.Equal("0", Registry(h, "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\System", "EnableSmartScreen"));

                var apply = HardeningJob(h, module);
                apply["hardening_apply_values"] = "true";
                apply["remediation_jobs_id"] = "rj-7";
                Assert.Equal(0, h.Run(apply));
                var backup = (JObject)h.Requests[1]["body"];
                Assert.True((bool)backup["is_backup"]);
                Assert.Equal(new[] { "1100 0", "1200 5" }, backup["entries"].Select(e => e["control_id"] + " " + e["recommended_value"]).OrderBy(x => x));
                var remediation = (JObject)h.Requests[2]["body"];
                Assert.Equal("send_remediation_jobs_result", (string)remediation["cmd"]);
                Assert.Equal(3, (int)remediation["remediation_result"]);
                Assert.Equal("1", Registry(h, "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\System", "EnableSmartScreen"));
                Assert.False(Directory.EnumerateFileSystemEntries(Path.Combine(h.Dir, "HardeningKitty", "output")).Any());

                apply.Remove("hardening_module_path");
                Assert.Equal(0, h.Run(apply));
                Assert.Equal(3, h.Requests.Count);
            }
        }

        [Fact]
        public void TheFindingCsvFilesAreReadAsHardeningKittyWritesThem()
        {
            using (var h = new Harness(Harness.NetworkMachine()))
            {
                // A module that writes fixed CSV files: a report whose quoted name holds a comma,
                // and a backup with one short row.
                string module = Path.Combine(h.Dir, "hk", "HardeningKitty.psm1");
                Directory.CreateDirectory(Path.GetDirectoryName(module));
                File.WriteAllText(module, @"function Invoke-HardeningKitty { param($Mode, [switch]$Log, $FileFindingList, [switch]$Report, $ReportFile, [switch]$Backup, $BackupFile, [switch]$SkipRestorePoint)
  if ($Backup) { Set-Content -LiteralPath $BackupFile -Value @('""ID"",""Category"",""Name"",""Method"",""MethodArgument"",""RegistryPath"",""RegistryItem"",""ClassName"",""Namespace"",""Property"",""DefaultValue"",""RecommendedValue"",""Operator"",""Severity""',
      '""1100"",""Defender"",""Enable SmartScreen"",""Registry"","""",""HKLM:\x"",""EnableSmartScreen"","""","""","""",""0"",""0"",""="",""Medium""', '""1200"",""Security Options"",""short row"",""Registry""') }
  elseif ($Report) { Set-Content -LiteralPath $ReportFile -Value @('""ID"",""Category"",""Name"",""Severity"",""Result"",""Recommended"",""TestResult"",""SeverityFinding""',
      '""1200"",""Security Options"",""Network access: Users, Administrators"",""High"",""3"",""5"",""Failed"",""High""') } }");
                var audit = HardeningJob(h, module);
                Assert.Equal(0, h.Run(audit));
                var entry = Assert.Single(h.Requests[0]["body"]["entries"]);
                Assert.Equal("Network access: Users, Administrators", (string)entry["name"]);
                Assert.Equal("High", (string)entry["severity"]);
                Assert.Equal("Failed", (string)entry["test_result"]);

                audit["hardening_apply_values"] = "true";
                Assert.Equal(0, h.Run(audit));
                Assert.Equal("1100", (string)Assert.Single(h.Requests[1]["body"]["entries"])["control_id"]);
            }
        }
    }
}
