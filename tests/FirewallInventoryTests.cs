using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    public class FirewallInventoryTests
    {
        static JObject Product(string name, int state) => new JObject
        {
            { "displayName", name }, { "instanceGuid", "{" + name + "}" }, { "productState", state },
            { "pathToSignedProductExe", "C:\\fw\\" + name + ".exe" }, { "timestamp", "Mon, 07 Dec 2026 10:00:00 GMT" }
        };

        [Fact]
        public void SavesAndPostsTheProductsWithTheirDecodedState()
        {
            var machine = new JObject
            {
                { "wmi", new JObject { { "root\\SecurityCenter2", new JObject { { "FirewallProduct", new JArray {
                    Product("Contoso Firewall", 397568),   // 0x61100: running, up to date
                    Product("Fabrikam Shield", 393488),    // 0x60110: off, out of date
                    Product("Tailspin Guard", 0),          // no state: off
                    Product("", 397568),                   // no name: skipped
                } } } } } }
            };
            using (var h = new Harness(machine))
            {
                string results = Path.Combine(h.ProgramData, "results", "fw.json");
                var job = new JObject
                {
                    { "forensics_type", "forensics_inventory_security_center_firewall" },
                    { "device_guid", "dev-1" }, { "host", "WS-1" },
                    { "results_path", results }, { "results_url", h.Url + "/api/results" }
                };
                Assert.Equal(0, h.Run(job));

                var entries = (JArray)JObject.Parse(File.ReadAllText(results))["entries"];
                Assert.Equal(3, entries.Count);
                var contoso = entries.Single(e => (string)e["display_name"] == "Contoso Firewall");
                Assert.Equal(1, (int)contoso["running_state"]);
                Assert.Equal(1, (int)contoso["health_status"]);
                var fabrikam = entries.Single(e => (string)e["display_name"] == "Fabrikam Shield");
                Assert.Equal(0, (int)fabrikam["running_state"]);
                Assert.Equal(0, (int)fabrikam["update_state"]);
                var tailspin = entries.Single(e => (string)e["display_name"] == "Tailspin Guard");
                Assert.Equal(0, (int)tailspin["running_state"]);
                Assert.Equal(0, (int)tailspin["health_status"]);

                var post = Assert.Single(h.Requests);
                Assert.Equal("/api/results", (string)post["path"]);
                var body = (JObject)post["body"];
                Assert.Equal("security_center_firewall", (string)body["inventory"]);
                Assert.Equal("dev-1", (string)body["device_id"]);
                var sent = JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)body["value"])));
                Assert.Equal(3, sent.Count);
                Assert.Contains("collected entries: 3", Harness.Log("forensics_inventory_security_center_firewall"));
            }
        }

        [Fact]
        public void NothingIsPostedWhenNoProductIsFound()
        {
            var machine = new JObject { { "wmi", new JObject { { "root\\SecurityCenter2", new JObject { { "FirewallProduct", new JArray() } } } } } };
            using (var h = new Harness(machine))
            {
                var job = new JObject
                {
                    { "forensics_type", "forensics_inventory_security_center_firewall" },
                    { "device_guid", "dev-1" }, { "results_url", h.Url + "/api/results" }
                };
                Assert.Equal(0, h.Run(job));
                Assert.Empty(h.Requests);
            }
        }
    }
}
