using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    public class FileIisThorTests
    {
        static string FileHasherSha256(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));

        static JObject Entry(JArray entries, string key, string value) => (JObject)entries.Single(e => (string)e[key] == value);

        [Fact]
        public void FileAnalysisRatesTheWebRootFilesAndPostsThem()
        {
            using (var h = new Harness(new JObject()))
            {
                string upload = h.WriteFile("web/app/upload.php", "<?php system($_GET['c']); ?>");
                string contact = h.WriteFile("web/app/contact.php", "<?php mail($to, $subject, $body); ?>");
                string index = h.WriteFile("web/app/index.html", "<a href=\"http://example.com/a\">a</a>");
                string notes = h.WriteFile("web/notes.txt", "same text");
                string appNotes = h.WriteFile("web/app/notes.txt", "same text");
                h.WriteFile("web/app/debug.LOG", "<?php system($_GET['c']); ?>");
                h.WriteFile("web/cache/old.php", "<?php system($_GET['c']); ?>");
                string results = Path.Combine(h.ProgramData, "results", "files.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_file_analysis" }, { "from_agent", "true" }, { "device_guid", "dev-7" },
                    { "wsa_path", Path.Combine(Harness.RepoRoot, "stubs", "bin", "wsa") },
                    { "results_url", h.Url + "/api/results" }, { "results_path", results },
                    { "policy", new JObject { { "config", new JObject {
                        { "directory", Path.Combine(h.Dir, "web") }, { "file_types_json", new JArray() },
                        { "excluded_directory_list_json", new JArray("/cache/") }, { "excluded_file_types_json", new JArray(".log") },
                        { "wait_interval_ms", 0 }, { "entry_guid", "pol-1" }, { "name", "web root" },
                        { "calculate_entropy", "1" }, { "enable_investigation", "1" }, { "enable_content_analysis_all_files", "0" },
                        { "enable_content_analysis_updated_files", "0" }, { "get_content_for_risky_files", "0" },
                        { "content_analysis_file_types_json", new JArray(".php", ".html") }, { "investigated_functions_json", new JArray("mail", "exec(") } } } } }
                };
                Assert.Equal(0, h.Run(job));

                var entries = JArray.Parse(File.ReadAllText(results));
                // The function name holding a parenthesis is looked for as written: no file is lost over it.
                Assert.Equal(5, entries.Count);
                // Only wsa rates the upload a web shell: NeoPI's high-risk signatures don't match it.
                Assert.Equal(3, (int)Entry(entries, "file_path", upload)["file_risk_detected"]);
                Assert.Equal(new[] { "web_shell_analyzer" }, JArray.Parse((string)Entry(entries, "file_path", upload)["tags"]).Values<string>());
                Assert.Equal(new[] { "risky_function" }, JArray.Parse((string)Entry(entries, "file_path", contact)["tags"]).Values<string>());
                Assert.Equal(1, (int)Entry(entries, "file_path", index)["file_risk_detected"]);
                Assert.Null(Entry(entries, "file_path", notes)["tags"]);
                Assert.True((float)Entry(entries, "file_path", notes)["file_entropy"] > 0);
                // Two files alike but for their folder keep their own guids.
                Assert.NotEqual((string)Entry(entries, "file_path", notes)["entry_guid"], (string)Entry(entries, "file_path", appNotes)["entry_guid"]);

                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("send_data_file_anaylsis_results", (string)body["cmd"]);
                Assert.Equal("dev-7", (string)body["device_id"]);
                Assert.Equal(5, ((JArray)body["entries"]).Count);
                var settings = JObject.Parse(File.ReadAllText(Path.Combine(h.ProgramData, "forensics", "tools", "settings", "forensics_windows_files_settings_executions.json")));
                Assert.NotNull(settings["pol-1"]["last_scan_time"]);

                // The next scan rates the files against the saved scan time: all were there before it.
                Assert.Equal(0, (int)Entry(entries, "file_path", notes)["file_state"]);
                Assert.Equal(0, h.Run(job));
                Assert.All(JArray.Parse(File.ReadAllText(results)), e => Assert.Equal(2, (int)e["file_state"]));
            }
        }

        [Fact]
        public void FileAnalysisOfAPolicyWithoutListsGivesUtcDatesAndAnalysesAFileEditedSinceTheLastScan()
        {
            using (var h = new Harness(new JObject()))
            {
                h.Env["TZ"] = "Asia/Tokyo";
                string notes = h.WriteFile("docs/notes.txt", "notes");
                string plan = h.WriteFile("docs/plan.txt", "plan");
                // Windows keeps a file's creation date when it is edited: the description gives it.
                File.WriteAllText(h.MachinePath, new JObject { { "shell_properties", new JObject {
                    { notes, new JObject { { "System.DateCreated", "2026-01-05T08:00:00Z" } } } } } }.ToString());
                string results = Path.Combine(h.Dir, "files.json");
                // The policy turns on the analysis of updated files and gives no other flag and no list.
                var job = new JObject
                {
                    { "forensics_type", "forensics_file_analysis" }, { "results_path", results },
                    { "policy", new JObject { { "config", new JObject {
                        { "directory", Path.Combine(h.Dir, "docs") }, { "wait_interval_ms", 0 }, { "entry_guid", "pol-2" }, { "name", "docs" },
                        { "enable_investigation", "1" }, { "enable_content_analysis_updated_files", "1" } } } } }
                };
                Assert.Equal(0, h.Run(job));

                var entries = Newtonsoft.Json.JsonConvert.DeserializeObject<JArray>(File.ReadAllText(results),
                    new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
                Assert.Equal(2, entries.Count);
                Assert.Equal(File.GetLastWriteTimeUtc(plan).ToString("yyyy-MM-ddTHH:mm:ss") + ".000Z", (string)Entry(entries, "file_path", plan)["file_modified"]);
                Assert.Equal("2026-01-05T08:00:00.000Z", (string)Entry(entries, "file_path", notes)["file_created"]);

                System.Threading.Thread.Sleep(1100);
                File.AppendAllText(notes, ", edited");
                Assert.Equal(0, h.Run(job));
                entries = JArray.Parse(File.ReadAllText(results));
                Assert.Equal(1, (int)Entry(entries, "file_path", notes)["file_state"]);
                Assert.NotNull(Entry(entries, "file_path", notes)["tags"]);
                Assert.Equal(2, (int)Entry(entries, "file_path", plan)["file_state"]);
                Assert.Null(Entry(entries, "file_path", plan)["tags"]);
            }
        }

        [Fact]
        public void IisAnalysisReportsTheModulesOfApplicationHostConfig()
        {
            var machine = new JObject { { "services", new JArray { new JObject { { "name", "W3SVC" }, { "status", "Running" } } } } };
            using (var h = new Harness(machine))
            {
                string system = Path.Combine(h.Dir, "System32");
                Directory.CreateDirectory(Path.Combine(system, "inetsrv"));
                string w3wp = Path.Combine(system, "inetsrv", "w3wp.exe");
                File.Copy(Path.Combine(Harness.ProgramFolder, "WindowsHost.dll"), w3wp);
                string managed = Path.Combine(h.Dir, "modules", "rewrite.dll");
                Directory.CreateDirectory(Path.GetDirectoryName(managed));
                File.Copy(typeof(JObject).Assembly.Location, managed);
                File.SetLastWriteTimeUtc(managed, new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc));
                string native = h.WriteFile("modules/cachuri.dll", "MZ native module");
                h.WriteFile("System32/inetsrv/config/applicationHost.config",
                    $"<configuration><globalModules><add name=\"UriCache\" image=\"{native}\" /><add name=\"Rewrite\" image=\"{managed}\" />" +
                    $"<add name=\"UriCache2\" image=\"{native}\" /></globalModules></configuration>");
                string results = Path.Combine(h.Dir, "iis.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_iis_analysis" }, { "from_agent", "true" }, { "hostname", "WEB-01" }, { "device_guid", "dev-7" },
                    { "results_url", h.Url + "/api/results" }, { "results_path", results },
                    { "sigcheck_exe_path", Path.Combine(Harness.RepoRoot, "stubs", "bin", "sigcheck.exe") }
                };
                var machineWithSignature = h.Machine;
                machineWithSignature["file_signatures"] = new JObject { { managed, new JObject {
                    { "signer", "Contoso Ltd" }, { "signing_date", "2026-03-12T17:04:00" }, { "sha256", FileHasherSha256(managed) } } } };
                File.WriteAllText(h.MachinePath, machineWithSignature.ToString());
                // A host east of UTC: its local times are written in UTC.
                h.Env["TZ"] = "Asia/Tokyo";
                Assert.Equal(0, h.RunFrom(system, job));

                var entries = JArray.Parse(File.ReadAllText(results));
                Assert.Equal(2, entries.Count);
                var rewrite = Entry(entries, "file_path", managed);
                var version = FileVersionInfo.GetVersionInfo(managed);
                Assert.Equal(FileVersionInfo.GetVersionInfo(w3wp).ProductVersion, (string)rewrite["application_version"]);
                Assert.Equal(version.FileMajorPart, (int)rewrite["version_level1"]);
                Assert.Equal(version.FileBuildPart, (int)rewrite["version_level3"]);
                Assert.Equal(new FileInfo(managed).Length.ToString(), (string)rewrite["file_size"]);
                Assert.Equal(1, (int)rewrite["is_signed"]);
                Assert.Equal("Contoso Ltd", (string)rewrite["signature"]);
                Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 0), ((DateTime)rewrite["file_modified"]).ToUniversalTime());
                // sigcheck prints the signing date in local time: 17:04 in Tokyo.
                Assert.Equal(new DateTime(2026, 3, 12, 8, 4, 0), ((DateTime)rewrite["signed_date"]).ToUniversalTime());
                // An unsigned module is reported too, without a signing date.
                var unsigned = Entry(entries, "file_path", native);
                Assert.Equal(0, (int)unsigned["is_signed"]);
                Assert.Equal(64, ((string)unsigned["hash_sha256"]).Length);
                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("send_data_iis_anaylsis_results", (string)body["cmd"]);
                Assert.Equal(2, ((JArray)body["entries"]).Count);
            }
        }

        static JObject Control(string guid, string command, string special = null, string matching = null, string value = null, string method = "PowerShell", string version = "IIS 10") => new JObject
        {
            { "security_control_benchmark_name", "CIS Microsoft IIS 10 Benchmark" }, { "name", "control " + guid }, { "entry_guid", guid },
            { "application_version", version }, { "audit_command_type1_method", method }, { "audit_command_type1", command },
            { "special_processing_identifier", special }, { "matching_type", matching }, { "return_value", value }, { "severity", "High" }
        };

        static JObject Site(string name, string pool, params (string binding, string host)[] bindings) => new JObject
        {
            { "name", name }, { "id", 1 }, { "state", "Started" }, { "physicalPath", "/srv/" + name }, { "applicationPool", pool },
            { "bindings", new JArray(bindings.Select(b => new JObject { { "protocol", "http" }, { "bindingInformation", b.binding }, { "host", b.host }, { "sslFlags", 0 } })) }
        };

        [Fact]
        public void SecurityControlsAreRunAndJudged()
        {
            var machine = new JObject
            {
                { "services", new JArray { new JObject { { "name", "W3SVC" }, { "status", "Running" } } } },
                { "registry", new JObject { { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp", new JObject { { "SetupString", "IIS 10.0" } } } } },
                { "iis_sites", new JArray { Site("Shop", "ShopPool", ("*:443:shop.example.com", "shop.example.com")),
                                            Site("Blog", "ShopPool", ("*:80:", ""), ("*:8080:blog.example.com", "blog.example.com")) } }
            };
            using (var h = new Harness(machine))
            {
                string results = Path.Combine(h.Dir, "controls.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_security_control_assesment" }, { "from_agent", "true" }, { "hostname", "WEB-01" },
                    { "device_guid", "dev-7" }, { "host", "10.0.0.7" }, { "results_url", h.Url + "/api/results" }, { "results_path", results },
                    { "control_list", new JArray {
                        Control("host-headers", "Get-IISSiteBinding '<website name>'", special: "HOSTHEADERSONALLSITES"),
                        Control("unique-pools", "Import-Module WebAdministration; Get-ChildItem IIS:\\Sites | Select name,applicationPool", special: "UNIQUEAPPLICATIONPOOL"),
                        Control("w3svc-running", "(Get-Service W3SVC).Status", matching: "Contains", value: "Stopped|Running"),
                        Control("w3svc-not-stopped", "(Get-Service W3SVC).Status", matching: "Not Equals", value: "Stopped&Paused"),
                        Control("w3svc-equals", "(Get-Service W3SVC).Status", matching: "Equals", value: "Stopped"),
                        Control("shop-site", "appcmd list site", matching: "Contains", value: "SITE \"Shop\"&state:Started", method: "cmd"),
                        Control("content-length", "[pscustomobject]@{ Value = 30000000 } | Format-List", special: "MAXALLOWEDCONTENTLENGTH", value: "1000"),
                        Control("old-iis", "(Get-Service W3SVC).Status", matching: "Contains", value: "Running", version: "IIS 8.5") } }
                };
                Assert.Equal(0, h.Run(job));

                var entries = (JArray)JObject.Parse(File.ReadAllText(results))["entries"];
                string Verdict(string guid) => string.Join(",", entries.Where(e => (string)e["security_control_controls_guid"] == guid).Select(e => (string)e["result_status"]));
                Assert.Equal("Failed,Failed", Verdict("host-headers"));   // one entry per site; Blog has a binding without host
                Assert.Equal("Failed", Verdict("unique-pools"));          // Blog shares Shop's pool
                Assert.Equal("Passed", Verdict("w3svc-running"));
                Assert.Equal("Passed", Verdict("w3svc-not-stopped"));
                Assert.Equal("Failed", Verdict("w3svc-equals"));
                Assert.Equal("Passed", Verdict("content-length"));
                Assert.Equal("Passed", Verdict("shop-site"));
                Assert.Equal("", Verdict("old-iis"));
                // Shop's only binding is read although ConvertTo-Json writes it as an object.
                var sites = JArray.Parse((string)entries[0]["security_control_benchmark_property_values"]);
                Assert.Equal("shop.example.com", (string)sites.Single(s => (string)s["name"] == "Shop")["bindingInformation"][0]["host"]);

                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("send_security_control_assesment_data", (string)body["cmd"]);
                Assert.Equal(8, ((JArray)body["entries"]).Count);
            }
            // Sites that each have a host header and their own pool pass both checks.
            machine["iis_sites"] = new JArray { Site("Shop", "ShopPool", ("*:443:shop.example.com", "shop.example.com")), Site("Blog", "BlogPool", ("*:80:blog.example.com", "blog.example.com")) };
            using (var h = new Harness(machine))
            {
                string results = Path.Combine(h.Dir, "controls.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_security_control_assesment" }, { "from_agent", "true" }, { "results_path", results },
                    { "control_list", new JArray {
                        Control("host-headers", "Get-IISSiteBinding '<website name>'", special: "HOSTHEADERSONALLSITES"),
                        Control("unique-pools", "Import-Module WebAdministration; Get-ChildItem IIS:\\Sites | Select name,applicationPool", special: "UNIQUEAPPLICATIONPOOL") } }
                };
                Assert.Equal(0, h.Run(job));
                var entries = (JArray)JObject.Parse(File.ReadAllText(results))["entries"];
                Assert.All(entries, e => Assert.Equal("Passed", (string)e["result_status"]));
                Assert.Equal(3, entries.Count);
            }
        }

        [Fact]
        public void ThorIsDeployedFromTheBackendAndStopsAtItsLicenceCheck()
        {
            using (var h = new Harness(new JObject { { "computer_name", "WS-7" } }))
            {
                File.WriteAllText(Path.Combine(h.Dir, "backend.json"), new JObject { { "files", new JObject { { "thor-lite", h.ThorZip() } } } }.ToString());
                h.WriteFile("scan/www/up.php", "<?php eval($_POST['c']); ?>");
                string results = Path.Combine(h.Dir, "thor.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_thor_analysis" }, { "asset_guid", "asset-7" }, { "host", "10.0.0.7" },
                    { "app_folder", Path.Combine(h.Dir, "apps") }, { "thor_type", "lite" },
                    { "thor_file_url", h.Url + "/api/download" }, { "download_url", "thor-lite" },
                    // Placeholder bytes, not a licence: the replacement refuses every licence, as THOR refuses one it can't verify.
                    { "license", new JObject { { "filename", "host.lic" }, { "content", Convert.ToBase64String(new byte[] { 1, 2, 3 }) } } },
                    { "results_url", h.Url + "/api/results" }, { "results_path", results },
                    { "policy", new JObject { { "config", new JObject { { "scan_additional_paths", new JArray(Path.Combine(h.Dir, "scan")) } } } } }
                };
                Assert.Equal(0, h.Run(job, 180));

                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(h.Dir, "apps", "thor", "host.lic")));
                Assert.Equal("thor-lite", (string)Assert.Single(h.Requests)["body"]["download_url"]);
                Assert.False(File.Exists(results));
                Assert.Contains("cannot find json results file", Harness.Log("forensics_thor_analysis"));

                // Entries an earlier run failed to send are sent again first; with the server out
                // of reach they stay to be sent later.
                string failed = Path.Combine(h.Dir, "apps", "thor", "output", "failed_entries.json");
                File.WriteAllText(failed, new JArray { new JObject { { "rule", "Webshell" }, { "file_path", "/srv/www/up.php" } } }.ToString());
                job["results_url"] = "http://127.0.0.1:1/api/results";
                Assert.Equal(0, h.Run(job, 180));
                Assert.Equal("/srv/www/up.php", (string)Assert.Single(JArray.Parse(File.ReadAllText(failed)))["file_path"]);
            }
        }
    }
}
