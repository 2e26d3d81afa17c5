using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    public class GenericArtifactsTests
    {
        /// <summary>
        /// The order here is the order the posts must arrive in, which is checked against the
        /// requests as a sequence.
        /// </summary>
        static readonly string[] AllTypes =
        {
            "forensics_windows_office_mru", "forensics_windows_hotfixes", "forensics_windows_shimcache",
            "forensics_windows_arpcache", "forensics_windows_dnscache", "forensics_windows_smbsession",
            "forensics_windows_prefetch_files", "forensics_windows_local_users", "forensics_windows_local_admin",
            "forensics_windows_amcache", "forensics_windows_pnpdevices",
        };

        static JObject Job(Harness h, params string[] types) => new JObject
        {
            { "forensics_type", "forensics_windows_generic_artifacts" },
            { "collected_artifacts", new JArray(types) },
            { "device_guid", "dev-1" }, { "host", "WS-1" }, { "hostname", "WS-1" },
            { "results_url", h.Url + "/api/artifacts" },
        };

        /// <summary>
        /// Generic artifacts are saved per table under programdata\forensics\tools\data, not under
        /// a results_path.
        /// </summary>
        static JArray Saved(Harness h, string table) =>
            JArray.Parse(File.ReadAllText(Path.Combine(h.ProgramData, "forensics", "tools", "data", table + ".json")));

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 text, the form entry_guid takes, e.g.
        /// Md5("WS-1_dev-1_admin").
        /// </summary>
        static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();

        [Fact]
        public void EveryTypeIsSavedAndSentAndAnUnknownTypeIsLoggedAndSkipped()
        {
            // The sample machine description holds at least two items of each type; the Prefetch
            // folder and Amcache.hve are the example Windows folder's.
            Environment.SetEnvironmentVariable("windir", Path.Combine(Harness.RepoRoot, "examples", "windows"));
            var machine = JObject.Parse(File.ReadAllText(Path.Combine(Harness.RepoRoot, "stubs", "machine.json")));
            using (var h = new Harness(machine))
            {
                var types = AllTypes.ToList();
                // The unknown type sits in the middle of the list, so the run must carry on past
                // it to the types after it.
                types.Insert(3, "forensics_windows_no_such_type");
                // The log keeps earlier runs' text; its length now marks where this run's lines
                // begin.
                int logged = Harness.Log("forensics_windows_generic_artifacts").Length;
                Assert.Equal(0, h.Run(Job(h, types.ToArray())));

                var posts = h.Requests.Select(r => (JObject)r["body"]).ToList();
                // Exactly one post per known type, in the listed order; the unknown type posts
                // nothing.
                Assert.Equal(AllTypes, posts.Select(p => (string)p["table"]));
                foreach (string table in AllTypes)
                {
                    var saved = Saved(h, table);
                    Assert.True(saved.Count >= 2, table);
                    var sent = (JArray)posts.Single(p => (string)p["table"] == table)["entries"];
                    // Sent and saved entries must match one for one and in the same order.
                    Assert.Equal(saved.Select(e => (string)e["entry_guid"]), sent.Select(e => (string)e["entry_guid"]));
                    Assert.All(sent, e => Assert.Equal("dev-1", (string)e["asset_guid"]));
                }
                Assert.All(posts, p => Assert.Equal("WS-1", (string)p["host"]));

                var shim = Saved(h, "forensics_windows_shimcache");
                Assert.Equal("C:\\Users\\bob\\Downloads\\tool.exe", (string)shim[1]["path"]);
                // Compared in UTC, since the parsed DateTime may come back in local time.
                Assert.Equal(new DateTime(2025, 12, 7, 9, 33, 20, DateTimeKind.Utc), ((DateTime)shim[1]["last_modified"]).ToUniversalTime());
                var mru = Saved(h, "forensics_windows_office_mru");
                Assert.Contains(mru, e => (string)e["application"] == "Word" && (string)e["path"] == "\\\\fileserver\\share\\invoice.docm");
                var amcache = Saved(h, "forensics_windows_amcache");
                Assert.Contains(amcache, e => (string)e["file_id"] == "ffeeddccbbaa99887766554433221100ffeeddcc" && (long)e["size"] == 1048576);
                // The Amcache collection must leave no registry key containing "AmcacheForensics"
                // in the machine description after the run.
                Assert.DoesNotContain(h.Machine["registry"].Children<JProperty>(), k => k.Name.Contains("AmcacheForensics"));
                Assert.Equal("CMD.EXE", (string)Saved(h, "forensics_windows_prefetch_files")[0]["executable"]);

                // Only the text appended by this run, so a match cannot come from an older run's
                // log.
                string log = Harness.Log("forensics_windows_generic_artifacts").Substring(logged);
                Assert.Contains("cannot find collector for artifact type: forensics_windows_no_such_type", log);
            }
        }

        [Fact]
        public void ASingleRowIsOneEntrySentInTheAgentForm()
        {
            var machine = new JObject
            {
                { "wmi", new JObject { { "root\\CIMV2", new JObject { { "Win32_QuickFixEngineering", new JArray {
                    new JObject { { "HotFixID", "KB5031356" }, { "Description", "Security Update" }, { "InstalledOn", "11/14/2026" } } } } } } } }
            };
            using (var h = new Harness(machine))
            {
                var job = Job(h, "forensics_windows_hotfixes");
                // The flag is the string "true", the same form InventoryJob sends.
                job["from_agent"] = "true";
                Assert.Equal(0, h.Run(job));

                var body = (JObject)Assert.Single(h.Requests)["body"];
                Assert.Equal("send_data_windows_generic_artifacts", (string)body["cmd"]);
                Assert.Equal("forensics_windows_hotfixes", (string)body["table"]);
                // The agent form carries no host field.
                Assert.Null(body["host"]);
                var entry = (JObject)Assert.Single((JArray)body["entries"]);
                Assert.Equal("KB5031356", (string)entry["hotfix_id"]);
                // InstalledOn "11/14/2026" must come out as "2026-11-14".
                Assert.Equal("2026-11-14", (string)entry["installed_on"]);
            }
        }

        [Fact]
        public void LocalAdminsAreEnrichedFromTheSavedLocalUsers()
        {
            // PasswordLastSet is four months before now, so the "No Password Change 3 Months" tag
            // holds whenever the test runs. Only the group ending 544 counts as admins; guest's
            // group (545) does not.
            var machine = new JObject
            {
                { "local_users", new JArray {
                    new JObject { { "Name", "admin" }, { "FullName", "Local Admin" }, { "SID", "S-1-5-21-1-2-3-500" }, { "Enabled", false },
                                  { "PasswordLastSet", DateTime.UtcNow.AddMonths(-4).ToString("o") } } } },
                { "local_group_members", new JArray {
                    new JObject { { "GroupSID", "S-1-5-32-544" }, { "Name", "WS-1\\admin" }, { "ObjectClass", "User" } },
                    new JObject { { "GroupSID", "S-1-5-32-544" }, { "Name", "CORP\\helpdesk" }, { "ObjectClass", "User" } },
                    new JObject { { "GroupSID", "S-1-5-32-545" }, { "Name", "WS-1\\guest" }, { "ObjectClass", "User" } } } }
            };
            using (var h = new Harness(machine))
            {
                // Local users come first in the list; the admin entries are enriched from their
                // saved file.
                Assert.Equal(0, h.Run(Job(h, "forensics_windows_local_users", "forensics_windows_local_admin")));

                var user = (JObject)Assert.Single(Saved(h, "forensics_windows_local_users"));
                // FullName "Local Admin" is split at the space into first and last name.
                Assert.Equal("Local", (string)user["first_name"]);
                Assert.Equal("Admin", (string)user["last_name"]);
                Assert.Equal(new JArray("No Password Change 3 Months"), JArray.Parse((string)user["tags"]));

                var admins = Saved(h, "forensics_windows_local_admin");
                // The "WS-1\" and "CORP\" prefixes are stripped from the usernames.
                Assert.Equal(new[] { "admin", "helpdesk" }, admins.Select(a => (string)a["username"]));
                var admin = admins[0];
                Assert.Equal("S-1-5-21-1-2-3-500", (string)admin["sid"]);
                // Enabled false on the local user becomes disabled true on the admin entry.
                Assert.True((bool)admin["disabled"]);
                Assert.Equal("Local", (string)admin["first_name"]);
                Assert.Equal(new JArray("Administrator User Account", "No Password Change 3 Months"), JArray.Parse((string)admin["tags"]));
                // The admin entry id is Md5 of host, device guid and username joined by "_".
                Assert.Equal(Md5("WS-1_dev-1_admin"), (string)admin["entry_guid"]);
                // helpdesk has no local-user row, so it has no sid and only the administrator tag.
                Assert.Null(admins[1]["sid"]);
                Assert.Equal(new JArray("Administrator User Account"), JArray.Parse((string)admins[1]["tags"]));
            }
        }

        [Fact]
        public void RepeatedRowsShareOneEntryIdAndAreKeptOnce()
        {
            JObject Neighbor(string state) => new JObject
            {
                { "ifIndex", 12 }, { "IPAddress", "10.0.0.1" }, { "LinkLayerAddress", "00-1A-2B-3C-4D-5E" }, { "State", state }, { "PolicyStore", "ActiveStore" }
            };
            var machine = new JObject { { "net_neighbors", new JArray { Neighbor("Reachable"), Neighbor("Reachable"), Neighbor("Stale") } } };
            using (var h = new Harness(machine))
            {
                Assert.Equal(0, h.Run(Job(h, "forensics_windows_arpcache")));

                var ids = Saved(h, "forensics_windows_arpcache").Select(e => (string)e["entry_guid"]).ToArray();
                // The id is Md5 of host, device, ifIndex, IP, MAC, State and PolicyStore joined by
                // "_". The two identical Reachable rows give one id and one entry; Stale differs
                // only in state.
                Assert.Equal(new[]
                {
                    Md5("WS-1_dev-1_12_10.0.0.1_00-1A-2B-3C-4D-5E_Reachable_ActiveStore"),
                    Md5("WS-1_dev-1_12_10.0.0.1_00-1A-2B-3C-4D-5E_Stale_ActiveStore"),
                }, ids);
                Assert.Equal(2, ((JArray)Assert.Single(h.Requests)["body"]["entries"]).Count);
            }
        }
    }
}
