using Newtonsoft.Json.Linq;
using System.IO;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The agent service status decides whether a manual run is canceled. The firewall product
        /// list is empty, yet an allowed run still writes its results file.
        /// </summary>
        static JObject MachineWithAgent(string status) => new JObject
        {
            { "services", new JArray { new JObject { { "name", "ICSFAgentService" }, { "status", status } } } },
            { "wmi", new JObject { { "root\\SecurityCenter2", new JObject { { "FirewallProduct", new JArray() } } } } }
        };

        static JObject FirewallJob(Harness h) => new JObject
        {
            { "forensics_type", "forensics_inventory_security_center_firewall" },
            { "device_guid", "dev-1" },
            { "results_path", Path.Combine(h.ProgramData, "fw.json") },
        };

        [Fact]
        public void BadStartsExitWithOne()
        {
            using (var h = new Harness(MachineWithAgent("Stopped")))
            {
                // Every start here that cannot proceed must exit with 1: no arguments, unparsable
                // JSON, a missing file, an unknown forensics_type, and no forensics_type at all.
                Assert.Equal(1, h.RunArgs(new string[0]));
                string notJson = Path.Combine(h.Dir, "bad.json");
                File.WriteAllText(notJson, "this is not json");
                Assert.Equal(1, h.RunArgs(new[] { notJson }));
                Assert.Equal(1, h.RunArgs(new[] { Path.Combine(h.Dir, "missing.json") }));
                Assert.Equal(1, h.Run(new JObject { { "forensics_type", "no_such_job" } }));
                Assert.Equal(1, h.Run(new JObject { { "device_guid", "dev-1" } }));
            }
        }

        [Fact]
        public void ManualRunStopsWhileAgentRuns()
        {
            using (var h = new Harness(MachineWithAgent("Running")))
            {
                var job = FirewallJob(h);
                // Without from_agent this is a manual run, so it is canceled and its results file
                // is never written.
                Assert.Equal(1, h.Run(job));
                Assert.Contains("[forensics_inventory_security_center_firewall]: canceled. Agent is running.", Harness.Log("EndPointThreatAnalysis"));
                Assert.False(File.Exists(Path.Combine(h.ProgramData, "fw.json")));

                // The agent's own runs go on.
                job["from_agent"] = "true";
                Assert.Equal(0, h.Run(job));
                Assert.True(File.Exists(Path.Combine(h.ProgramData, "fw.json")));
            }
        }
    }
}
