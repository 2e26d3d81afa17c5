using ForensicsCollector.Collectors;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>The autoruns, macro, browsing history, file activity, packages, updater and directory jobs.</summary>
    public class RegistryJobsTests
    {
        const string ProfileList = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";

        static JObject Job(Harness h, string type) => new JObject
        {
            { "forensics_type", type }, { "asset_guid", "asset-1" }, { "ip_address", "10.0.0.5" },
            { "results_path", Path.Combine(h.ProgramData, "results", type + ".json") }, { "results_url", h.Url + "/api/results" }
        };

        // Times stay text, as they were saved and sent.
        static readonly JsonSerializerSettings AsText = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        static JArray Saved(Harness h, string type) => (JArray)JsonConvert.DeserializeObject<JObject>(File.ReadAllText(Path.Combine(h.ProgramData, "results", type + ".json")), AsText)["entries"];

        static JArray Sent(JObject body) => JsonConvert.DeserializeObject<JArray>(Encoding.UTF8.GetString(Convert.FromBase64String((string)body["value"])), AsText);

        /// <summary>The entries an analysis or tracking job posted as {cmd, entries}.</summary>
        static JArray Posted(JObject request, string cmd)
        {
            Assert.Equal(cmd, (string)request["body"]["cmd"]);
            return JsonConvert.DeserializeObject<JArray>(request["body"]["entries"].ToString(), AsText);
        }

        static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static JObject Binary(byte[] data) => new JObject { { "binary", Convert.ToBase64String(data) } };

        [Fact]
        public void AutorunsAreCollectedFromRunKeysServicesTasksAndStartupFoldersAndSentAsAutorunsDeep()
        {
            string dir = Path.Combine(Path.GetTempPath(), "epta-autoruns-" + Guid.NewGuid().ToString("N"));
            string program = Write(Path.Combine(dir, "programs", "agent.exe"), "MZ agent");
            Write(Path.Combine(dir, "alice", "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup", "tool.lnk"), "link");
            var machine = new JObject
            {
                { "registry", new JObject {
                    { ProfileList + "S-1-5-21-1001", new JObject { { "ProfileImagePath", Path.Combine(dir, "alice") } } },
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", new JObject { { "Agent", "\"" + program + "\" --background" }, { "Gone", Path.Combine(dir, "gone.exe") + " /q" } } } } },
                { "wmi", new JObject { { "root\\CIMV2", new JObject { { "Win32_Service", new JArray {
                    new JObject { { "Name", "AgentSvc" }, { "DisplayName", "Agent" }, { "PathName", program + " --service" }, { "StartMode", "Disabled" } } } } } } } },
                { "scheduled_tasks", new JArray { new JObject { { "TaskName", "Updater" }, { "TaskPath", "\\Contoso\\" }, { "State", "Ready" },
                    { "Actions", new JArray { new JObject { { "Execute", program }, { "Arguments", "--update" } } } } } } }
            };
            using (var h = new Harness(machine))
            {
                var job = Job(h, "autoruns_deep");
                job["from_agent"] = "true";
                Assert.Equal(0, h.Run(job));

                var post = Assert.Single(h.Requests);
                Assert.Equal("send_data_win_autoruns_deep", (string)post["body"]["cmd"]);
                var entries = Sent((JObject)post["body"]["content"]);
                Assert.Equal(new[] { "Agent", "Gone", "AgentSvc", "\\Contoso\\Updater", "tool.lnk" }, entries.Select(e => (string)e["entry"]));
                string md5 = FileHasher.Md5File(program);
                Assert.All(entries.Where(e => (string)e["file_path"] == program), e => Assert.Equal(md5, (string)e["hash_md5"]));
                Assert.Equal(3, entries.Count(e => (string)e["hash_md5"] == md5));
                // A Run value whose program is not there keeps its entry, without hashes.
                var gone = entries.Single(e => (string)e["entry"] == "Gone");
                Assert.Equal(Path.Combine(dir, "gone.exe"), (string)gone["file_path"]);
                Assert.Equal(JTokenType.Null, gone["hash_md5"].Type);
                Assert.Equal("disabled", (string)entries.Single(e => (string)e["entry"] == "AgentSvc")["enabled"]);
                Assert.Equal("S-1-5-21-1001", (string)entries.Single(e => (string)e["entry"] == "tool.lnk")["profile"]);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MacroAnalysisReportsTheDocumentsWhoseMacrosWereEnabled()
        {
            string profile = Path.Combine(Path.GetTempPath(), "epta-macro-" + Guid.NewGuid().ToString("N"));
            Write(Path.Combine(profile, "Documents", "invoice.docm"), "docm");
            const string records = @"HKEY_USERS\S-1-5-21-1001\Software\Microsoft\Office\16.0\Word\Security\Trusted Documents\TrustRecords";
            long trusted = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
            var machine = new JObject { { "registry", new JObject {
                { ProfileList + "S-1-5-21-1001", new JObject { { "ProfileImagePath", profile } } },
                { records, new JObject {
                    { "%USERPROFILE%/Documents/invoice.docm", Binary(Record(trusted, int.MaxValue)) },
                    { "%USERPROFILE%/Documents/letter.docx", Binary(Record(trusted, 1)) },
                    { "%USERPROFILE%/Documents/old.xlsm", Binary(Record(trusted, int.MaxValue)) } } } } } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(Job(h, "forensics_macro_analysis")));
                var entries = Posted(Assert.Single(h.Requests), "send_data_macro_analysis_results");
                Assert.Equal(2, entries.Count);
                var invoice = entries.Single(e => (string)e["file_reg_name"] == "%USERPROFILE%/Documents/invoice.docm");
                Assert.Equal(Path.Combine(profile, "Documents", "invoice.docm"), (string)invoice["file_path"]);
                Assert.Equal(records, (string)invoice["file_reg_key"]);
                Assert.True((bool)invoice["file_exists"]);
                Assert.Equal("2026-12-01T10:00:00Z", (string)invoice["trusted_date"]);
                Assert.False((bool)entries.Single(e => ((string)e["file_reg_name"]).EndsWith("old.xlsm"))["file_exists"]);
                Assert.Equal(2, Saved(h, "forensics_macro_analysis").Count);
            }
            Directory.Delete(profile, true);
        }

        static byte[] Record(long fileTime, int flags) => BitConverter.GetBytes(fileTime).Concat(new byte[12]).Concat(BitConverter.GetBytes(flags)).ToArray();

        [Fact]
        public void TrustRecordsCountOnlyWhenTheirMacrosWereEnabled()
        {
            long time = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), MacroAnalysis.MacrosEnabledAt(Record(time, int.MaxValue)));
            Assert.Null(MacroAnalysis.MacrosEnabledAt(Record(time, 1)));
            Assert.Null(MacroAnalysis.MacrosEnabledAt(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F }));
            Assert.Null(MacroAnalysis.MacrosEnabledAt(null));
        }

        static void History(string path, string create, string insert, params object[][] rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                c.Open();
                var cmd = c.CreateCommand();
                cmd.CommandText = create;
                cmd.ExecuteNonQuery();
                foreach (var row in rows)
                {
                    cmd = c.CreateCommand();
                    cmd.CommandText = insert;
                    for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("$p" + i, row[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        const string Chrome = "CREATE TABLE IF NOT EXISTS urls(id INTEGER PRIMARY KEY, url TEXT, title TEXT); CREATE TABLE IF NOT EXISTS visits(id INTEGER PRIMARY KEY, url INTEGER, visit_time INTEGER)";
        const string ChromeVisit = "INSERT INTO urls VALUES($p0, $p1, $p2); INSERT INTO visits(url, visit_time) VALUES($p0, $p3)";

        static long ChromeTime(DateTime t) => (t - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;

        [Fact]
        public void BrowsingHistoryReportsEachProfilesVisitsAndOnlyTheNewOnesOnTheNextRun()
        {
            string dir = Path.Combine(Path.GetTempPath(), "epta-history-" + Guid.NewGuid().ToString("N"));
            string chrome = Path.Combine(dir, "alice", "AppData", "Local", "Google", "Chrome", "User Data", "Default", "History");
            History(chrome, Chrome, ChromeVisit,
                new object[] { 1, "https://example.org/", "Example", ChromeTime(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc)) },
                new object[] { 2, "https://contoso.com/", "Contoso", ChromeTime(new DateTime(2026, 12, 1, 10, 5, 0, DateTimeKind.Utc)) });
            History(Path.Combine(dir, "bob", "AppData", "Roaming", "Mozilla", "Firefox", "Profiles", "x.default", "places.sqlite"),
                "CREATE TABLE moz_places(id INTEGER PRIMARY KEY, url TEXT, title TEXT); CREATE TABLE moz_historyvisits(id INTEGER PRIMARY KEY, place_id INTEGER, visit_date INTEGER)",
                "INSERT INTO moz_places VALUES(1, $p0, 'Mozilla'); INSERT INTO moz_historyvisits(place_id, visit_date) VALUES(1, $p1)",
                new object[] { "https://mozilla.org/", new DateTimeOffset(2026, 12, 3, 9, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds() * 1000 });
            // Not a database: logged, the other files are still read.
            Write(Path.Combine(dir, "bob", "AppData", "Local", "Microsoft", "Edge", "User Data", "Default", "History"), "not a database");
            var machine = new JObject { { "registry", new JObject {
                { ProfileList + "S-1-5-21-1001", new JObject { { "ProfileImagePath", Path.Combine(dir, "alice") } } },
                { ProfileList + "S-1-5-21-1002", new JObject { { "ProfileImagePath", Path.Combine(dir, "bob") } } } } } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(Job(h, "forensics_browsing_history_analysis")));
                var first = Posted(Assert.Single(h.Requests), "send_data_browsing_history_analysis_results");
                Assert.Equal(new[] { "https://example.org/", "https://contoso.com/", "https://mozilla.org/" }, first.Select(e => (string)e["url"]));
                Assert.Equal(new[] { "chrome", "chrome", "firefox" }, first.Select(e => (string)e["browser"]));
                Assert.Equal("2026-12-03T09:30:00.000Z", (string)Saved(h, "forensics_browsing_history_analysis")[2]["visit_time"]);
                Assert.Contains("history file not read", Harness.Log("forensics_browsing_history_analysis"));

                History(chrome, Chrome, ChromeVisit, new object[] { 3, "https://new.example/", "New", ChromeTime(new DateTime(2026, 12, 5, 12, 0, 0, DateTimeKind.Utc)) });
                Assert.Equal(0, h.Run(Job(h, "forensics_browsing_history_analysis")));
                var second = Posted(h.Requests[1], "send_data_browsing_history_analysis_results");
                Assert.Equal("https://new.example/", (string)Assert.Single(second)["url"]);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void VisitTimesAreConvertedFromEachBrowsersEpoch()
        {
            var t = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            Assert.Equal(t, BrowsingHistoryAnalysis.VisitTime("chrome", 13440592800000000));
            Assert.Equal(t, BrowsingHistoryAnalysis.VisitTime("edge", ChromeTime(t)));
            Assert.Equal(t, BrowsingHistoryAnalysis.VisitTime("firefox", new DateTimeOffset(t).ToUnixTimeMilliseconds() * 1000));
        }

        [Fact]
        public void FileActivityReportsWhatChangedSinceTheLastRunsSnapshot()
        {
            using (var h = new Harness(new JObject()))
            {
                string folder = Path.Combine(h.Dir, "watched");
                string a = Write(Path.Combine(folder, "a.txt"), "alpha");
                string b = Write(Path.Combine(folder, "sub", "b.txt"), "beta");
                var job = Job(h, "forensics_windows_file_activity_tracking");
                job["folders"] = new JArray(folder, Path.Combine(h.Dir, "missing"));
                Assert.Equal(0, h.Run(job));
                var first = Saved(h, "forensics_windows_file_activity_tracking");
                Assert.Equal(new[] { "created", "created" }, first.Select(e => (string)e["action"]));
                Assert.Equal(FileHasher.Md5File(a), (string)first.Single(e => (string)e["file_path"] == a)["hash_md5"]);
                Assert.Contains("folder not found", Harness.Log("forensics_windows_file_activity_tracking"));

                File.WriteAllText(a, "alpha, changed");
                File.Delete(b);
                string c = Write(Path.Combine(folder, "c.txt"), "gamma");
                Assert.Equal(0, h.Run(job));
                var second = Posted(h.Requests[1], "send_data_windows_file_activity_tracking_results");
                Assert.Equal(new[] { a + " changed", b + " deleted", c + " created" }.OrderBy(x => x), second.Select(e => (string)e["file_path"] + " " + (string)e["action"]).OrderBy(x => x));

                Assert.Equal(0, h.Run(job));
                Assert.Equal(2, h.Requests.Count);
            }
        }

        [Fact]
        public void FileActivityAFailedPostLeftBehindIsSentByTheNextRun()
        {
            using (var h = new Harness(new JObject()))
            {
                string a = Write(Path.Combine(h.Dir, "watched", "a.txt"), "alpha");
                var job = Job(h, "forensics_windows_file_activity_tracking");
                job["folders"] = new JArray(Path.GetDirectoryName(a));
                // The Backend is down for the first run: nothing listens on the port.
                var down = new TcpListener(IPAddress.Loopback, 0);
                down.Start();
                job["results_url"] = "http://127.0.0.1:" + ((IPEndPoint)down.LocalEndpoint).Port + "/api/results";
                down.Stop();
                Assert.Equal(0, h.Run(job));

                job["results_url"] = h.Url + "/api/results";
                Assert.Equal(0, h.Run(job));
                var sent = Assert.Single(Posted(Assert.Single(h.Requests), "send_data_windows_file_activity_tracking_results"));
                Assert.Equal(a + " created", (string)sent["file_path"] + " " + (string)sent["action"]);
            }
        }

        [Fact]
        public void SnapshotComparisonFindsCreatedChangedAndDeletedFiles()
        {
            JObject Info(long size, string time) => new JObject { { "size", size }, { "last_write_time", time } };
            var before = new JObject { { "/w/same", Info(1, "t1") }, { "/w/size", Info(1, "t1") }, { "/w/time", Info(1, "t1") }, { "/w/gone", Info(1, "t1") } };
            var now = new JObject { { "/w/same", Info(1, "t1") }, { "/w/size", Info(2, "t1") }, { "/w/time", Info(1, "t2") }, { "/w/new", Info(1, "t1") } };
            var changes = FileActivityTracking.Compare(before, now).Select(c => c.Key + " " + c.Value);
            Assert.Equal(new[] { "/w/size changed", "/w/time changed", "/w/new created", "/w/gone deleted" }, changes);
        }

        [Fact]
        public void WindowsPackagesAreInventoried()
        {
            var machine = new JObject { { "appx_packages", new JArray {
                new JObject { { "Name", "Microsoft.WindowsCalculator" }, { "PackageFullName", "Microsoft.WindowsCalculator_11.2409.0.0_x64__8wekyb3d8bbwe" }, { "Version", "11.2409.0.0" }, { "IsFramework", false } },
                new JObject { { "Name", "Microsoft.VCLibs.140.00" }, { "PackageFullName", "Microsoft.VCLibs.140.00_14.0.33519.0_x64__8wekyb3d8bbwe" }, { "Version", "14.0.33519.0" }, { "IsFramework", true } },
                new JObject { { "Name", "Broken.Package" } } } } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(Job(h, "windows_packages")));
                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("windows_packages", (string)body["inventory"]);
                var entries = Sent(body);
                Assert.Equal(new[] { "Microsoft.WindowsCalculator", "Microsoft.VCLibs.140.00" }, entries.Select(e => (string)e["name"]));
                Assert.True((bool)entries[1]["is_framework"]);
            }
        }

        [Fact]
        public void WindowsUpdaterInstallsTheOfferedUpdatesOnce()
        {
            var update = new Func<string, bool, JObject>((kb, installed) => new JObject { { "UpdateID", "id-" + kb }, { "Title", "Update (KB" + kb + ")" }, { "KBArticleIDs", new JArray(kb) }, { "IsInstalled", installed } });
            var machine = new JObject { { "wmi", new JObject { { @"root\Microsoft\Windows\WindowsUpdate", new JObject { { "MSFT_WUUpdate", new JArray {
                update("5071001", false), update("2267602", false), update("5070001", true) } } } } } } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(Job(h, "windows_updater")));
                var entries = Posted(Assert.Single(h.Requests), "send_data_windows_updater_results");
                Assert.Equal(new[] { "id-5071001", "id-2267602" }, entries.Select(e => (string)e["update_id"]));
                Assert.Equal("5071001", (string)entries[0]["kb_article_ids"][0]);
                Assert.All(h.Machine["wmi"][@"root\Microsoft\Windows\WindowsUpdate"]["MSFT_WUUpdate"], u => Assert.True((bool)u["IsInstalled"]));

                // Nothing left to install: nothing is sent.
                Assert.Equal(0, h.Run(Job(h, "windows_updater")));
                Assert.Single(h.Requests);
                Assert.Empty(Saved(h, "windows_updater"));
            }
        }

        [Fact]
        public void ActiveDirectoryCollectionReadsUsersGroupsAndComputers()
        {
            var machine = new JObject { { "active_directory", new JObject { { "domain", "DC=acme,DC=local" }, { "objects", new JArray {
                new JObject { { "distinguishedName", "CN=Alice,OU=Staff,DC=acme,DC=local" }, { "objectClass", new JArray("top", "person", "user") }, { "objectCategory", "person" }, { "sAMAccountName", "alice" }, { "userAccountControl", 512 }, { "memberOf", new JArray("CN=Admins,OU=Groups,DC=acme,DC=local") } },
                new JObject { { "distinguishedName", "CN=Bob,OU=Staff,DC=acme,DC=local" }, { "objectClass", new JArray("top", "person", "user") }, { "objectCategory", "person" }, { "sAMAccountName", "bob" }, { "userAccountControl", 514 } },
                new JObject { { "distinguishedName", "CN=Admins,OU=Groups,DC=acme,DC=local" }, { "objectClass", new JArray("top", "group") }, { "sAMAccountName", "Admins" }, { "member", new JArray("CN=Alice,OU=Staff,DC=acme,DC=local") } },
                new JObject { { "distinguishedName", "CN=WS1,OU=Computers,DC=acme,DC=local" }, { "objectClass", new JArray("top", "person", "user", "computer") }, { "objectCategory", "computer" }, { "sAMAccountName", "WS1$" }, { "userAccountControl", 4096 } },
                new JObject { { "distinguishedName", "CN=Eve,DC=other,DC=local" }, { "objectClass", "user" }, { "objectCategory", "person" }, { "sAMAccountName", "eve" } } } } } } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(Job(h, "active_directory_collection")));
                var entries = Sent((JObject)Assert.Single(h.Requests)["body"]);
                Assert.Equal(new[] { "user alice True", "user bob False", "group Admins ", "computer WS1$ True" },
                    entries.Select(e => $"{e["object_type"]} {e["samaccountname"]} {e["enabled"]}"));
                Assert.Equal("CN=Alice,OU=Staff,DC=acme,DC=local", (string)entries[2]["member"][0]);
            }
        }

        [Fact]
        public void ActiveDirectoryCollectionSendsNothingOffADomain()
        {
            using (var h = new Harness(new JObject()))
            {
                Assert.Equal(0, h.Run(Job(h, "active_directory_collection")));
                Assert.Empty(h.Requests);
                Assert.Empty(Saved(h, "active_directory_collection"));
            }
        }

        [Fact]
        public void CommandLinesNameTheProgramTheyStart()
        {
            Assert.Equal("/opt/My Tools/a.exe", AutorunsDeepCollector.FilePath("\"/opt/My Tools/a.exe\" --x"));
            Assert.Equal(@"C:\Program Files\b.exe", AutorunsDeepCollector.FilePath(@"C:\Program Files\b.exe /quiet"));
            Assert.Equal("/usr/bin/run", AutorunsDeepCollector.FilePath("/usr/bin/run --now"));
        }
    }
}
