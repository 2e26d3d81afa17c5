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

        static JObject ReadJson(string path) => JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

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
                { "hot_fixes", new JArray {
                    new JObject { { "HotFixID", "KB5031356" }, { "Description", "Security Update" }, { "InstalledOn", "2026-11-14T00:00:00" } },
                    new JObject { { "HotFixID", "KB5032190" }, { "Description", "Update" }, { "InstalledOn", "2026-12-01T00:00:00" } } } }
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
                ((JArray)m["hot_fixes"]).Add(new JObject { { "HotFixID", "KB5033375" }, { "InstalledOn", DateTime.Today.ToString("yyyy-MM-ddTHH:mm:ss") } });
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
    }
}
