using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace EndPointThreatAnalysis.Tests
{
    sealed partial class Harness
    {
        /// <summary>A job file of the inventory jobs, saving under the run's programdata and posting to the Backend.</summary>
        public JObject InventoryJob(string type, bool fromAgent = false) => new JObject
        {
            { "forensics_type", type }, { "asset_guid", "asset-1" }, { "device_guid", "asset-1" }, { "ip_address", "10.0.0.5" },
            { "host", "WS-1" }, { "hostname", "WS-1" }, { "from_agent", fromAgent ? "true" : "false" },
            { "results_path", "%programdata%/results/" + type + ".json" }, { "results_url", Url + "/api/results" }
        };

        public JObject Saved(string type) => JObject.Parse(File.ReadAllText(Path.Combine(ProgramData, "results", type + ".json")));

        /// <summary>The entries an inventory request carries, base64 JSON in "value" (inside "content" for the agent's command).</summary>
        public static JArray SentEntries(JObject body) =>
            JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)(body["content"] ?? body)["value"])));

        /// <summary>A process of this run for a pid of the machine description; killed with the harness.</summary>
        public int StartProcess()
        {
            var p = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
            started.Add(p);
            return p.Id;
        }

        readonly List<Process> started = new List<Process>();

        public void KillStarted()
        {
            foreach (var p in started) { try { p.Kill(); } catch { } }
        }
    }
}
