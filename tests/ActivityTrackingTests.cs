using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>The activity and tracking jobs: DLP, last update, login activity, hardware, object and honeypot access.</summary>
    public class ActivityTrackingTests
    {
        static string StandIn(string name) => Path.Combine(Harness.RepoRoot, "stubs", "bin", name);

        static JToken ReadJson(string path) => JsonConvert.DeserializeObject<JToken>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        [Fact]
        public void DlpTestValueThatGetsOutIsReportedAsSuccess()
        {
            using (var h = new Harness(new JObject()))
            {
                string body = Path.Combine(h.Dir, "card.json");
                File.WriteAllText(body, "{\"card\":\"4111 1111 1111 1111\"}");
                var job = new JObject
                {
                    { "forensics_type", "forensics_dlp_analysis" }, { "from_agent", "true" }, { "device_guid", "dev-1" },
                    { "content", "value" }, { "destination", h.Url + "/exfil" }, { "filename", body },
                    { "external_request_exe_path", StandIn("external_request.exe") },
                    { "scenario_file_content_id", "sc-7" }, { "policy_name", "PCI" }, { "results_url", h.Url + "/api/results" }
                };
                Assert.Equal(0, h.Run(job));

                var exfil = h.Requests.Single(r => (string)r["path"] == "/exfil");
                Assert.Equal("4111 1111 1111 1111", (string)exfil["body"]["card"]);
                var entry = h.Requests.Single(r => (string)r["body"]?["cmd"] == "upload_dlp_result")["body"]["entry"];
                Assert.Equal("Success", (string)entry["result"]);
                Assert.Equal("dev-1", (string)entry["asset_guid"]);
                Assert.Equal(EntryHashing.HashString("dev-1_sc-7_PCI_http_post"), (string)entry["entry_guid"]);
            }
        }

        [Fact]
        public void DlpBlockedRequestIsAFailureWithTheHelpersErrorAndAMissingContentIsSkipped()
        {
            using (var h = new Harness(new JObject()))
            {
                var job = new JObject
                {
                    { "forensics_type", "forensics_dlp_analysis" }, { "from_agent", "true" }, { "device_guid", "dev-1" },
                    { "content", "document" }, { "destination", "http://127.0.0.1:1/blocked" }, { "filename", Path.Combine(h.Dir, "none.docx") },
                    { "external_request_exe_path", StandIn("external_request.exe") }, { "results_url", h.Url + "/api/results" }
                };
                Assert.Equal(0, h.Run(job));
                var entry = h.Requests.Single(r => (string)r["body"]?["cmd"] == "upload_dlp_result")["body"]["entry"];
                Assert.Equal("Failure", (string)entry["result"]);
                Assert.Contains("none.docx", (string)entry["exception_message"]);

                job.Remove("content");
                Assert.Equal(0, h.Run(job));
                Assert.Single(h.Requests);
                Assert.Contains("cannot find property: content", Harness.Log("forensics_dlp_analysis"));
            }
        }

        [Fact]
        public void LastUpdateReportsTheNewestHotfixAndItsChangeOnTheNextRun()
        {
            var machine = new JObject
            {
                { "computer_name", "WS-1" },
                { "wmi", new JObject { { "root\\CIMV2", new JObject { { "Win32_QuickFixEngineering", new JArray {
                    new JObject { { "HotFixID", "KB5031356" }, { "Description", "Security Update" }, { "InstalledOn", "11/14/2026" } },
                    new JObject { { "HotFixID", "KB5032190" }, { "Description", "Update" }, { "InstalledOn", "12/1/2026" } } } } } } } }
            };
            using (var h = new Harness(machine))
            {
                string results = Path.Combine(h.ProgramData, "results", "last_update.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_windows_last_update_tracking" }, { "from_agent", "true" },
                    { "asset_guid", "asset-1" }, { "hostname", "WS-1" }, { "results_url", h.Url + "/api/results" }, { "results_path", results }
                };
                Assert.Equal(0, h.Run(job));
                var first = ReadJson(results);
                Assert.Equal(new DateTime(2026, 12, 1, 0, 2, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), (string)first["last_installation_success_date"]);
                Assert.Equal((DateTime.Now - new DateTime(2026, 12, 1)).Days, (int)first["last_installation_success_date_difference_days"]);

                var m = h.Machine;
                ((JArray)m["wmi"]["root\\CIMV2"]["Win32_QuickFixEngineering"]).Add(new JObject { { "HotFixID", "KB5033375" }, { "InstalledOn", DateTime.Today.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture) } });
                File.WriteAllText(h.MachinePath, m.ToString());
                Assert.Equal(0, h.Run(job));
                var second = ReadJson(results);
                Assert.Equal(0, (int)second["last_installation_success_date_difference_days"]);
                Assert.Equal((string)first["entry_guid"], (string)second["entry_guid"]);
                Assert.NotEqual((string)first["modified_entry_guid"], (string)second["modified_entry_guid"]);

                var posts = h.Requests.Where(r => (string)r["body"]?["cmd"] == "send_data_windows_last_update_tracking_results").ToList();
                Assert.Equal(2, posts.Count);
                Assert.Equal((string)second["modified_entry_guid"], (string)posts[1]["body"]["entry"]["modified_entry_guid"]);
            }
        }
        static JObject Event(long recordId, int eventId, DateTime time, JObject data = null, int? qualifiers = null)
        {
            var record = new JObject { { "EventID", eventId }, { "EventRecordID", recordId }, { "TimeCreated", time.ToUniversalTime().ToString("o") }, { "Data", data ?? new JObject() } };
            if (qualifiers != null) record["Qualifiers"] = qualifiers;
            return record;
        }

        static void AddEvent(Harness h, string log, JObject record)
        {
            var m = h.Machine;
            ((JArray)m["event_logs"][log]).Add(record);
            File.WriteAllText(h.MachinePath, m.ToString());
        }

        static JObject AuditSubcategory(string name, string guid) => new JObject
        {
            { "Subcategory", name }, { "Subcategory GUID", "{" + guid + "}" }, { "Inclusion Setting", "No Auditing" }
        };

        static JObject LoginMachine() => new JObject
        {
            { "computer_name", "WS-1" },
            { "wmi", new JObject { { "root\\CIMV2", new JObject { { "Win32_ComputerSystem", new JArray { new JObject { { "Name", "WS-1" }, { "UserName", "CORP\\alice" } } } } } } } },
            { "audit_policy", new JArray { AuditSubcategory("Other Logon/Logoff Events", "0CCE921C-69AE-11D9-BED3-505054503030") } },
            { "event_logs", new JObject { { "Security", new JArray() }, { "System", new JArray() } } }
        };

        static JObject LoginJob(Harness h, string user) => new JObject
        {
            { "forensics_type", "forensics_user_login_activity" }, { "from_agent", "true" }, { "asset_guid", "asset-1" },
            { "hostname", "WS-1" }, { "username", user }, { "results_url", h.Url + "/api/results" },
            { "results_path", Path.Combine(h.ProgramData, "results", "login.json") }
        };

        static string[] Activities(Harness h) => h.Requests.Where(r => (string)r["body"]?["cmd"] == "send_data_windows_login_activity_tracking_results")
            .Select(r => r["body"]["entry"]["activity_type"] + " " + r["body"]["entry"]["username"]).ToArray();

        [Fact]
        public void LoginActivityEnablesItsAuditingAndReportsALockOnTheNextRun()
        {
            using (var h = new Harness(LoginMachine()))
            {
                Assert.Equal(0, h.Run(LoginJob(h, "alice")));
                string statePath = Path.Combine(h.ProgramData, "forensics", "tools", "settings", "user_activity_state.json");
                Assert.Equal(3, (int)ReadJson(statePath)["State"]);
                Assert.Empty(Activities(h));
                Assert.Equal("Success and Failure", (string)h.Machine["audit_policy"][0]["Inclusion Setting"]);

                AddEvent(h, "Security", Event(10, 4800, DateTime.UtcNow));
                Assert.Equal(0, h.Run(LoginJob(h, "alice")));
                Assert.Equal(new[] { "Machine Locked alice" }, Activities(h));
                Assert.Equal(4, (int)ReadJson(statePath)["State"]);
                Assert.Equal("Machine Locked", (string)ReadJson(Path.Combine(h.ProgramData, "results", "login.json")).Single()["activity_type"]);
            }
        }

        [Fact]
        public void LoginStateMachineReportsAShutdownAndThenAUserSwitch()
        {
            using (var h = new Harness(LoginMachine()))
            {
                Assert.Equal(0, h.Run(LoginJob(h, "alice")));
                AddEvent(h, "System", Event(20, 6006, DateTime.UtcNow.AddSeconds(1), qualifiers: 32768));
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(0, h.Run(LoginJob(h, "bob")));
                Assert.Equal(new[] { "System Shutdown alice", "User Logoff alice", "System Start bob", "User Login bob" }, Activities(h));

                Assert.Equal(0, h.Run(LoginJob(h, "carol")));
                Assert.Equal(new[] { "User Logoff bob", "User Login carol" }, Activities(h).Skip(4));
            }
        }

        [Fact]
        public void AUserSwitchWithNoLogoffOrShutdownLoggedIsSavedWholeAndDatedNow()
        {
            using (var h = new Harness(LoginMachine()))
            {
                Assert.Equal(0, h.Run(LoginJob(h, "alice")));
                DateTime before = DateTime.UtcNow.AddSeconds(-1);
                Assert.Equal(0, h.Run(LoginJob(h, "bob")));
                Assert.Equal(new[] { "User Logoff alice", "User Login bob" }, Activities(h));
                var saved = (JArray)ReadJson(Path.Combine(h.ProgramData, "results", "login.json"));
                Assert.Equal(new[] { "User Logoff alice", "User Login bob" }, saved.Select(e => e["activity_type"] + " " + e["username"]));
                Assert.All(saved, e => Assert.True(DateTime.Parse((string)e["activity_time"]).ToUniversalTime() >= before));
            }
        }


        static JObject HoneypotMachine(int pid, params JObject[] security) => new JObject
        {
            { "computer_name", "WS-1" },
            { "wmi", new JObject { { "root\\CIMV2", new JObject { { "Win32_Process", pid == 0 ? new JArray() : new JArray { new JObject {
                { "ProcessId", pid }, { "Name", "sleep" }, { "ExecutablePath", "/bin/sleep" }, { "CommandLine", "sleep 300" }, { "ParentProcessId", 1 } } } } } } } },
            { "audit_policy", new JArray { AuditSubcategory("File System", "0CCE921D-69AE-11D9-BED3-505054503030"), AuditSubcategory("Registry", "0CCE921E-69AE-11D9-BED3-505054503030") } },
            { "event_logs", new JObject { { "Security", new JArray(security) } } }
        };

        static JObject ObjectAccess(long recordId, DateTime time, string user, string objectName, int pid, string processName, string accessList) =>
            new JObject(Event(recordId, 4663, time, new JObject
            {
                { "SubjectUserName", user }, { "ObjectName", objectName }, { "ProcessId", "0x" + pid.ToString("x") },
                { "ProcessName", processName }, { "AccessList", accessList }, { "ObjectType", "File" }
            })) { { "Keywords", "0x8020000000000000" } };

        static JObject HoneypotJob(Harness h, JObject rule) => new JObject
        {
            { "forensics_type", "forensics_windows_object_and_honeypot_access" }, { "asset_guid", "asset-1" }, { "hostname", "WS-1" }, { "username", "alice" },
            { "results_url", h.Url + "/api/results" }, { "results_path", Path.Combine(h.Dir, "object_access.json") },
            { "logs_to_send_path", Path.Combine(h.Dir, "to_send.json") }, { "analyze_object_access", "true" }, { "send_object_access_data", "true" },
            { "policy", new JObject { { "name", "Honeypots" }, { "config", new JObject { { "windows_object_access_rules", new JArray { rule } } } } } }
        };

        static JArray ObjectAccessEntries(Harness h) => (JArray)h.Requests.Single(r => (string)r["body"]?["cmd"] == "send_data_windows_object_access_results")["body"]["entries"];

        [Fact]
        public void HoneypotIsCreatedAuditedAndItsAccessorTerminated()
        {
            using (var sleeper = System.Diagnostics.Process.Start("sleep", "300"))
            using (var h = new Harness(new JObject()))
            {
                string honeypot = Path.Combine(h.Dir, "Finance", "salaries.xlsx");
                File.WriteAllText(h.MachinePath, HoneypotMachine(sleeper.Id,
                    ObjectAccess(101, DateTime.UtcNow.AddMinutes(-1), "mallory", honeypot, sleeper.Id, "/bin/sleep", "%%4416"),
                    ObjectAccess(102, DateTime.UtcNow.AddMinutes(-1), "mallory", Path.Combine(h.Dir, "other.txt"), sleeper.Id, "/bin/sleep", "%%4416")).ToString());
                var rule = new JObject
                {
                    { "name", "Finance honeypot" }, { "object_type", "file" }, { "object_property", honeypot }, { "is_honeypot", true },
                    { "enable_tracking_for", "risky_process_document_access" }, { "audit_level", 2 }, { "terminate_if_accessed", true }
                };
                Assert.Equal(0, h.Run(HoneypotJob(h, rule)));

                Assert.True(File.Exists(honeypot));
                var machine = h.Machine;
                Assert.All(machine["audit_policy"], p => Assert.Equal("Success and Failure", (string)p["Inclusion Setting"]));
                var auditRule = Assert.Single(machine["audit_rules"][honeypot]);
                Assert.Equal("S-1-1-0", (string)auditRule["identity"]);
                Assert.Equal("Success, Failure", (string)auditRule["flags"]);

                var entry = Assert.Single(ObjectAccessEntries(h));
                Assert.Equal("Terminated", (string)entry["action"]);
                Assert.Equal(honeypot, (string)entry["object_full_path"]);
                Assert.Equal("ReadData (or ListDirectory)", (string)entry["access_type"]);
                Assert.Equal("AuditSuccess", (string)entry["keywords"]);
                Assert.Equal(FileHasher.Sha256File("/bin/sleep"), (string)entry["hash_sha256"]);
                Assert.True(sleeper.WaitForExit(5000));
                Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(h.Dir, "object_access.json"))));
                Assert.False(File.Exists(Path.Combine(h.Dir, "to_send.json")));
            }
        }

        [Fact]
        public void ObjectAccessMatchesOnlyOtherUsersOutsideExcludedProcessesSinceTheLastRun()
        {
            using (var h = new Harness(new JObject()))
            {
                string doc = Path.Combine(h.Dir, "plan.docx");
                File.WriteAllText(doc, "plan");
                var now = DateTime.UtcNow;
                File.WriteAllText(h.MachinePath, HoneypotMachine(0,
                    ObjectAccess(201, now.AddMinutes(-1), "alice", doc, 0x999999, "/usr/bin/cat", "%%4416"),
                    ObjectAccess(202, now.AddMinutes(-1), "mallory", doc, 0x999999, "/usr/bin/backup", "%%4416"),
                    ObjectAccess(203, now.AddMinutes(-20), "mallory", doc, 0x999999, "/usr/bin/cat", "%%4416"),
                    ObjectAccess(204, now.AddMinutes(-1), "mallory", doc, 0x999999, "/usr/bin/cat", "%%4416 %%4417")).ToString());
                var rule = new JObject
                {
                    { "name", "Plans" }, { "object_type", "file" }, { "object_property", doc },
                    { "enable_tracking_for", "user_file_access" }, { "audit_level", 1 }, { "terminate_if_accessed", true }
                };
                var job = HoneypotJob(h, rule);
                job["wtm_excluded_process_paths"] = new JArray { "/usr/bin/backup" };
                job["last_exec_time"] = now.AddMinutes(-10).ToString("o");
                Assert.Equal(0, h.Run(job));

                var entry = Assert.Single(ObjectAccessEntries(h));
                Assert.Equal("Logged", (string)entry["action"]);
                Assert.Equal("mallory", (string)entry["username"]);
                Assert.Equal("ReadData (or ListDirectory), WriteData (or AddFile)", (string)entry["access_type"]);
                Assert.False((bool)entry["is_honeypot"]);
            }
        }

        [Fact]
        public void ObjectAccessRulesUnderDesktopOrDocumentsNameTheirFileInTheUsersShellFolder()
        {
            using (var h = new Harness(new JObject()))
            {
                const string sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
                string desktop = Path.Combine(h.Dir, "OneDrive", "Desktop"), documents = Path.Combine(h.Dir, "Documents");
                Directory.CreateDirectory(desktop);
                Directory.CreateDirectory(documents);
                var machine = HoneypotMachine(0);
                machine["wmi"]["root\\CIMV2"]["Win32_UserAccount"] = new JArray { new JObject { { "Name", "alice" }, { "SID", sid } } };
                machine["registry"] = new JObject { { "HKEY_USERS\\" + sid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders",
                    new JObject { { "Desktop", desktop }, { "Personal", documents } } } };
                File.WriteAllText(h.MachinePath, machine.ToString());
                JObject Decoy(string name, string path) => new JObject
                {
                    { "name", name }, { "object_type", "file" }, { "object_property", path }, { "is_honeypot", true },
                    { "enable_tracking_for", "risky_process_document_access" }, { "audit_level", 2 }
                };
                var job = HoneypotJob(h, Decoy("Salaries", "%userprofile%\\desktop\\Finance\\salaries.xlsx"));
                job["logged_in_user"] = "alice";
                ((JArray)job["policy"]["config"]["windows_object_access_rules"]).Add(Decoy("Plans", "C:\\Users\\alice\\Documents\\Plans\\q3.docx"));
                Assert.Equal(0, h.Run(job));

                // Each decoy is the named file, its subfolder kept, under the user's own folder.
                var auditRules = (JObject)h.Machine["audit_rules"];
                foreach (string decoy in new[] { Path.Combine(desktop, "Finance\\salaries.xlsx"), Path.Combine(documents, "Plans\\q3.docx") })
                {
                    Assert.True(File.Exists(decoy), decoy);
                    Assert.NotNull(auditRules[decoy]);
                }
            }
        }

        [Fact]
        public void ObjectAccessKeepsWhatItCouldNotSendOrAuditForTheNextRun()
        {
            using (var h = new Harness(new JObject()))
            {
                string report = Path.Combine(h.Dir, "report.docx");
                File.WriteAllText(h.MachinePath, HoneypotMachine(0,
                    ObjectAccess(301, DateTime.UtcNow.AddMinutes(-5), "mallory", report, 0x999999, "/usr/bin/cat", "%%4416")).ToString());
                var rule = new JObject
                {
                    { "name", "Report" }, { "object_type", "file" }, { "object_property", report },
                    { "enable_tracking_for", "risky_process_document_access" }, { "audit_level", 2 }
                };
                // The server can't be reached, and the file isn't there yet to be audited.
                var job = HoneypotJob(h, rule);
                job["results_url"] = "http://127.0.0.1:1/api/results";
                Assert.Equal(0, h.Run(job));
                Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(h.Dir, "to_send.json"))));

                File.WriteAllText(report, "report");
                job = HoneypotJob(h, rule);
                job["last_exec_time"] = DateTime.UtcNow.ToString("o");
                Assert.Equal(0, h.Run(job));
                Assert.Equal("mallory", (string)Assert.Single(ObjectAccessEntries(h))["username"]);
                Assert.False(File.Exists(Path.Combine(h.Dir, "to_send.json")));
                Assert.NotNull(h.Machine["audit_rules"]?[report]);
            }
        }

        static JObject UsbDevice(string name, string id) => new JObject { { "Name", name }, { "PNPDeviceID", id }, { "PNPClass", "USB" }, { "ConfigManagerErrorCode", 0 } };

        [Fact]
        public void HardwareAnalysisSavesItsSectionsAndReportsMemoryAndUsbChangesOnTheNextRun()
        {
            using (var h = new Harness(new JObject()))
            {
                string inf = Path.Combine(h.Dir, "oem1.inf");
                File.WriteAllText(inf, "[Version]\nSignature=\"$Windows NT$\"\n");
                var machine = new JObject
                {
                    { "computer_name", "WS-1" },
                    { "wmi", new JObject { { "root\\CIMV2", new JObject {
                        { "Win32_OperatingSystem", new JArray { new JObject { { "Caption", "Microsoft Windows 11 Pro" }, { "Version", "10.0.22631" }, { "BuildNumber", "22631" },
                            { "Manufacturer", "Microsoft Corporation" }, { "WindowsDirectory", "C:\\Windows" }, { "TotalVisibleMemorySize", 16777216 }, { "FreePhysicalMemory", 8388608 } } } },
                        { "Win32_ComputerSystem", new JArray { new JObject { { "Manufacturer", "Contoso" }, { "Model", "X1" } } } },
                        { "Win32_Processor", new JArray { new JObject { { "Name", "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz" } } } },
                        { "Win32_PnPEntity", new JArray {
                            UsbDevice("USB Root Hub (USB 3.0)", "USB\\ROOT_HUB30\\4&1"), UsbDevice("USB Mass Storage Device", "USB\\VID_0781&PID_5567\\1"),
                            new JObject { { "Name", "Unknown device" }, { "Manufacturer", null }, { "PNPDeviceID", "ACPI\\VEN_X" }, { "PNPClass", "System" }, { "ConfigManagerErrorCode", 28 } } } } } } } },
                    { "volumes", new JArray {
                        new JObject { { "DriveLetter", "C" }, { "FileSystemLabel", "OS" }, { "FileSystemType", "NTFS" }, { "DriveType", "Fixed" }, { "HealthStatus", "Healthy" },
                            { "OperationalStatus", "OK" }, { "SizeRemaining", 107374182400L }, { "Size", 274877906944L } },
                        new JObject { { "DriveLetter", null }, { "FileSystemLabel", "Recovery" }, { "FileSystemType", "NTFS" }, { "Size", 524288000L } } } },
                    { "windows_drivers", new JArray {
                        new JObject { { "Driver", "oem1.inf" }, { "ClassDescription", "Display adapters" }, { "OriginalFileName", inf }, { "ProviderName", "Contoso" } },
                        new JObject { { "Driver", "oem2.inf" }, { "ClassDescription", "System devices" }, { "OriginalFileName", inf }, { "ProviderName", "Microsoft" } } } }
                };
                File.WriteAllText(h.MachinePath, machine.ToString());
                string folder = Path.Combine(h.ProgramData, "hardware");
                var job = new JObject
                {
                    { "forensics_type", "forensics_windows_hardware_analysis" }, { "from_agent", "true" }, { "asset_guid", "asset-1" },
                    { "hostname", "WS-1" }, { "ip_address", "10.0.0.5" }, { "results_url", h.Url + "/api/results" }, { "results_folder_path", folder }
                };
                Assert.Equal(0, h.Run(job));
                var summary = (JObject)ReadJson(Path.Combine(folder, "Hardware_Analysis_System_Info_Results.txt"))[0];
                Assert.Equal("16384", (string)summary["installed_physical_memory_mb"]);
                Assert.Equal(262144, (int)summary["total_system_drive_size_mb"]);
                Assert.Contains("Unknown device", (string)summary["problem_devices"]);
                var drivers = JArray.Parse(File.ReadAllText(Path.Combine(folder, "Hardware_Analysis_System_Driver_Results.txt")));
                Assert.Equal(FileHasher.Sha256File(inf), (string)Assert.Single(drivers)["hash_sha256"]);
                Assert.Equal(2, JArray.Parse(File.ReadAllText(Path.Combine(folder, "Hardware_Analysis_USB_Device_Results.txt"))).Count);
                Assert.Equal(4, h.Requests.Count);
                Assert.DoesNotContain(h.Requests, r => (string)r["body"]?["cmd"] == "send_data_asset_tracking_events_results");

                var m = h.Machine;
                m["wmi"]["root\\CIMV2"]["Win32_OperatingSystem"][0]["TotalVisibleMemorySize"] = 33554432;
                ((JArray)m["wmi"]["root\\CIMV2"]["Win32_PnPEntity"]).RemoveAt(1);
                File.WriteAllText(h.MachinePath, m.ToString());
                Assert.Equal(0, h.Run(job));
                var events = h.Requests.Where(r => (string)r["body"]?["cmd"] == "send_data_asset_tracking_events_results")
                    .SelectMany(r => r["body"]["entries"]).Select(e => e["artifact_type"] + ": " + e["change_type"] + ": " + e["artifact_property"]).ToArray();
                Assert.Equal(new[] { "Physical Memory: Increase: 32768", "USB Device: Hardware Removed: USB Mass Storage Device" }, events);
                Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(folder, "Hardware_Analysis_USB_Device_Results.txt"))));
            }
        }
    }
}
