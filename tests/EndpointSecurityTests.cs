using EndPointDataCollector.Collectors.MicrosoftDefenderHealth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>The Defender health, EDR, event-log and Sysmon jobs.</summary>
    public class EndpointSecurityTests
    {
        const string DefenderLog = "Microsoft-Windows-Windows Defender/Operational";

        static JObject Record(int eventId, long recordId, JToken data) => new JObject
        {
            { "EventID", eventId }, { "EventRecordID", recordId }, { "TimeCreated", "2026-12-10T09:00:00Z" },
            { "Provider", "Test-Provider" }, { "Data", data }
        };

        static JObject Job(Harness h, string type, string results) => new JObject
        {
            { "forensics_type", type }, { "asset_guid", "asset-1" }, { "hostname", "WS-1" }, { "ip_address", "10.0.0.21" },
            { "results_path", Path.Combine(h.ProgramData, "results", results) }, { "results_url", h.Url + "/api/results" }
        };

        /// <summary>The records each post carried.</summary>
        static JArray[] Sent(Harness h) => h.Requests.Select(r => JsonConvert.DeserializeObject<JArray>(Encoding.UTF8.GetString(Convert.FromBase64String((string)r["body"]["value"])),
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })).ToArray();

        static void AddRecord(Harness h, string log, JObject record)
        {
            var m = h.Machine;
            ((JArray)m["event_logs"][log]).Add(record);
            File.WriteAllText(h.MachinePath, m.ToString());
        }

        [Fact]
        public void DefenderHealthUpdatesScansTurnsModulesOnAndRunsTheAnalyzerOnlyWhenDue()
        {
            var machine = new JObject
            {
                { "services", new JArray { new JObject { { "name", "WinDefend" }, { "status", "Running" } }, new JObject { { "name", "Sense" }, { "status", "Stopped" } } } },
                { "mp_computer_status", new JObject { { "AntivirusEnabled", true }, { "RealTimeProtectionEnabled", false }, { "BehaviorMonitorEnabled", true },
                    { "IoavProtectionEnabled", false }, { "AntivirusSignatureVersion", "1.419.120.0" }, { "AntivirusSignatureAge", 12 } } }
            };
            using (var h = new Harness(machine))
            {
                var job = Job(h, "microsoft_defender_health_analysis", "defender.json");
                job["enable_signature_update"] = true;
                job["enable_quick_scan"] = true;
                job["enable_mandatory_modules_if_not_running"] = true;
                job["enable_mde_client_analyzer"] = true;
                Assert.Equal(0, h.Run(job));

                var status = (JObject)h.Machine["mp_computer_status"];
                Assert.Equal("1.419.121.0", (string)status["AntivirusSignatureVersion"]);
                Assert.True((bool)status["RealTimeProtectionEnabled"]);
                Assert.False((bool)status["IoavProtectionEnabled"]);   // optional module: not asked for
                string quickScanEnd = (string)status["QuickScanEndTime"];
                Assert.NotNull(quickScanEnd);

                Assert.Equal(2, h.Requests.Count);
                var health = (JObject)h.Requests[0]["body"]["realtime_method_args"][0];
                Assert.Equal("send_data_asset_data_microsoft_defender_results", (string)h.Requests[0]["body"]["realtime_method_name"]);
                Assert.True((bool)health["quick_scan_performed"]);
                Assert.Equal(new[] { "RealTimeProtectionEnabled" }, health["enabled_modules"].ToObject<string[]>());
                Assert.Equal("asset-1", (string)health["asset_guid"]);
                // The results file keeps both entries of the pass: the health entry, then the analyzer's.
                var saved = JArray.Parse(File.ReadAllText(Path.Combine(h.ProgramData, "results", "defender.json")));
                Assert.Equal(2, saved.Count);
                Assert.True((bool)saved[0]["quick_scan_performed"]);
                var analyzer = (JObject)saved[1];
                Assert.True((bool)analyzer["analyzer_executed"]);
                Assert.Equal("errors", (string)analyzer["result"]);
                Assert.Contains("Defender for Endpoint sensor service (sense) is stopped", analyzer["errors"].ToObject<string[]>());

                // A second run within the intervals neither scans nor runs the analyzer again.
                Assert.Equal(0, h.Run(job));
                Assert.Equal(quickScanEnd, (string)h.Machine["mp_computer_status"]["QuickScanEndTime"]);
                Assert.Equal(4, h.Requests.Count);
                Assert.False((bool)h.Requests[2]["body"]["realtime_method_args"][0]["quick_scan_performed"]);
                Assert.False((bool)h.Requests[3]["body"]["realtime_method_args"][0]["analyzer_executed"]);

                // The other key of the same job, by its mutex's name.
                Assert.IsType<Qf21daywBCjEPBbhTcv.MicrosoftDefenderHealthDataCollector>(ForensicsCollectors.CheckRegistry.CreateCheck("endpoint_security_software"));

                // The job file's mistake: no results_url. Nothing runs or is sent.
                job.Remove("results_url");
                Assert.Equal(0, h.Run(job));
                Assert.Equal(4, h.Requests.Count);
                Assert.Contains("Results url or asset guid is empty or null. Terminating.", Harness.Log("EndPointThreatAnalysis"));
            }
        }

        [Fact]
        public void ScansAndTheAnalyzerAreDueWhenEnabledAndTheirIntervalHasPassed()
        {
            var s = new MicrosoftDefenderSettings { EnableQuickScan = true, QuickScanIntervalHours = 24, EnableFullScan = false };
            Assert.True(s.CanPerformQuickScan(null));
            Assert.False(s.CanPerformQuickScan(DateTime.Now.AddHours(-23)));
            Assert.True(s.CanPerformQuickScan(DateTime.Now.AddHours(-25)));
            Assert.False(s.CanPerformFullScan(null));
            Assert.False(s.CanPerformMDEClientAnalyzer(null));
        }

        [Fact]
        public void EdrSendsEachNewDetectionAsAnEndpointSecurityRecord()
        {
            var machine = new JObject { { "event_logs", new JObject { { DefenderLog, new JArray() } } } };
            using (var h = new Harness(machine))
            {
                string file = Path.Combine(h.Dir, "eicar.com");
                File.WriteAllText(file, "test file");
                var detection = new JObject
                {
                    { "Threat Name", "Virus:DOS/EICAR_Test_File" }, { "Threat ID", "2147519003" }, { "Severity ID", "5" }, { "Category Name", "Virus" },
                    { "Path", "file:_" + file + ";process:_pid:4242,ProcessStart:1" }, { "Detection User", "ACME\\alice" },
                    { "Detection Time", "2026-12-10T08:59:58.123Z" }
                };
                AddRecord(h, DefenderLog, Record(1116, 10, detection));
                AddRecord(h, DefenderLog, Record(5007, 11, new JObject { { "New Value", "x" } }));
                var action = (JObject)detection.DeepClone();
                action["Action Name"] = "Quarantine";
                AddRecord(h, DefenderLog, Record(1117, 12, action));

                var job = Job(h, "forensics_edr_analysis", "edr.json");
                Assert.Equal(0, h.Run(job));
                var records = Assert.Single(Sent(h));
                Assert.Equal(new[] { "10", "12" }, records.Select(r => (string)r["edr_record_id"]));
                var found = (JObject)records[0];
                Assert.Equal("threat_detected", (string)found["event_type"]);
                Assert.Equal(file, (string)found["file_path"]);
                Assert.True((bool)found["file_exists"]);
                Assert.Equal(FileHasher.Sha256File(file), (string)found["hash_sha256"]);
                Assert.Equal(5, (int)found["severity"]);
                Assert.Equal("ACME\\alice", (string)found["username"]);
                Assert.Equal("2026-12-10T08:59:58.123Z", (string)found["date_time"]);
                Assert.Equal("10.0.0.21", (string)found["ip_address"]);
                Assert.Equal("Quarantine", (string)records[1]["action"]);
                Assert.Equal(2, ((JArray)JObject.Parse(File.ReadAllText((string)job["results_path"]))["entries"]).Count);

                AddRecord(h, DefenderLog, Record(1116, 13, new JObject { { "Threat Name", "HackTool:Win32/Mimikatz" }, { "Path", "file:_C:\\gone.exe" } }));
                Assert.Equal(0, h.Run(job));
                var second = Sent(h)[1];
                Assert.Equal("13", (string)Assert.Single(second)["edr_record_id"]);
                Assert.False((bool)second[0]["file_exists"]);
                Assert.Equal("2026-12-10T09:00:00.0000000Z", (string)second[0]["date_time"]);

                // The job file's mistake: no asset_guid. Nothing is read or sent.
                job.Remove("asset_guid");
                Assert.Equal(0, h.Run(job));
                Assert.Equal(2, h.Requests.Count);
                Assert.Contains("asset guid is empty or null. Terminating.", Harness.Log("forensics_edr_analysis"));
            }
        }

        [Fact]
        public void EventLogSendsWhatEachQuerySelectsSinceTheLastRun()
        {
            var machine = new JObject { { "event_logs", new JObject { { "Security", new JArray {
                Record(4624, 1, new JObject { { "TargetUserName", "alice" } }),
                Record(4634, 2, new JObject { { "TargetUserName", "alice" } }),
                Record(4625, 3, new JObject { { "TargetUserName", "admin" } }) } } } } };
            using (var h = new Harness(machine))
            {
                var job = Job(h, "forensics_winlog_eventlog", "eventlog.json");
                job["queries"] = new JArray
                {
                    new JObject { { "log_name", "Security" }, { "query", "*[System[(EventID=4624 or EventID=4625)]]" } },
                    new JObject { { "log_name", "Application" }, { "query", "*" } },   // no such log here
                };
                Assert.Equal(0, h.Run(job));
                var first = Assert.Single(Sent(h));
                Assert.Equal(new long[] { 1, 3 }, first.Select(r => (long)r["event_record_id"]));
                Assert.Equal("admin", (string)first[1]["data"]["TargetUserName"]);
                Assert.Equal("2026-12-10T09:00:00.0000000Z", (string)first[1]["time_created"]);
                Assert.Equal("winlog_eventlog", (string)h.Requests[0]["body"]["inventory"]);
                Assert.Contains("The specified channel could not be found.", Harness.Log("forensics_winlog_eventlog"));

                AddRecord(h, "Security", Record(4624, 4, new JObject { { "TargetUserName", "bob" } }));
                Assert.Equal(0, h.Run(job));
                Assert.Equal(4, (long)Assert.Single(Sent(h)[1])["event_record_id"]);
            }
        }

        [Fact]
        public void EventLogReadsARecordWhoseDataHasNoNames()
        {
            var msi = Record(11708, 5, new JArray { "Product: Contoso Agent -- Installation failed.", "1603" });
            using (var h = new Harness(new JObject { { "event_logs", new JObject { { "Application", new JArray { msi } } } } }))
            {
                var job = Job(h, "forensics_winlog_eventlog", "eventlog.json");
                job["queries"] = new JArray { new JObject { { "log_name", "Application" }, { "query", "*" } } };
                Assert.Equal(0, h.Run(job));
                var data = Assert.Single(Assert.Single(Sent(h)))["data"];
                Assert.Equal("Product: Contoso Agent -- Installation failed.", (string)data["0"]);
                Assert.Equal("1603", (string)data["1"]);
            }
        }

        [Fact]
        public void SysmonSendsTheSelectedRecordsAndNothingWhenSysmonIsAbsent()
        {
            using (var h = new Harness(new JObject { { "event_logs", new JObject() } }))
            {
                var job = Job(h, "forensics_winlog_sysmon", "sysmon.json");
                job["query"] = "*[System[EventID=1]]";
                Assert.Equal(0, h.Run(job));
                Assert.Empty(h.Requests);
                Assert.Contains("The specified channel could not be found.", Harness.Log("forensics_winlog_sysmon"));

                var m = h.Machine;
                m["event_logs"]["Microsoft-Windows-Sysmon/Operational"] = new JArray
                {
                    Record(1, 7, new JObject { { "Image", "C:\\Windows\\System32\\cmd.exe" }, { "CommandLine", "cmd /c whoami" } }),
                    Record(3, 8, new JObject { { "Image", "C:\\Windows\\System32\\curl.exe" } }),
                    Record(1, 9, new JObject { { "Image", "C:\\Windows\\System32\\whoami.exe" } }),
                };
                File.WriteAllText(h.MachinePath, m.ToString());
                Assert.Equal(0, h.Run(job));
                var sent = Assert.Single(Sent(h));
                Assert.Equal(new long[] { 7, 9 }, sent.Select(r => (long)r["event_record_id"]));
                Assert.Equal("cmd /c whoami", (string)sent[0]["data"]["CommandLine"]);
                Assert.Equal("2026-12-10T09:00:00.0000000Z", (string)sent[0]["time_created"]);
            }
        }

        [Fact]
        public void RecordsAFailedPostLeftBehindAreSentByTheNextRun()
        {
            var machine = new JObject { { "event_logs", new JObject { { "Security", new JArray {
                Record(4624, 1, new JObject()), Record(4624, 2, new JObject()) } } } } };
            using (var h = new Harness(machine))
            {
                var job = Job(h, "forensics_winlog_eventlog", "eventlog.json");
                job["queries"] = new JArray { new JObject { { "log_name", "Security" }, { "query", "*" } } };
                var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                closed.Start();
                job["results_url"] = "http://127.0.0.1:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port + "/api/results";
                closed.Stop();
                Assert.Equal(0, h.Run(job));
                Assert.Contains("sending failed", Harness.Log("forensics_winlog_eventlog"));

                job["results_url"] = h.Url + "/api/results";
                Assert.Equal(0, h.Run(job));
                Assert.Equal(2, Assert.Single(Sent(h)).Count);
            }
        }
    }
}
