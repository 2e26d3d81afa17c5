using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>The jobs run inside the test process here, so no other test runs beside them.</summary>
    [CollectionDefinition("in process", DisableParallelization = true)]
    public class InProcess { }

    [Collection("in process")]
    public class SecondRunTests
    {
        static readonly string[] Jobs =
        {
            "forensics_inventory_apps_installed", "forensics_inventory_computer_analysis", "forensics_inventory_network_adapters",
            "forensics_inventory_network_shares", "forensics_inventory_ports_listening", "forensics_inventory_security_center_firewall",
            "forensics_windows_hardware_analysis", "forensics_dlp_analysis", "forensics_iis_analysis", "forensics_security_control_assesment",
            "forensics_network_adapter_activity_analysis", "microsoft_defender_health_analysis", "forensics_security_control_by_hardening",
            "forensics_user_login_activity", "forensics_windows_last_update_tracking", "forensics_windows_generic_artifacts",
            "forensics_file_analysis", "forensics_winlog_eventlog", "windows_packages",
        };

        /// <summary>The jobs whose mutex is not named after their forensics_type.</summary>
        static readonly Dictionary<string, string> MutexNames = new Dictionary<string, string>
        {
            { "microsoft_defender_health_analysis", "endpoint_security_software" }, { "forensics_security_control_by_hardening", "forensics_security_control_benchmark" },
        };

        /// <summary>
        /// A job holds its machine-wide mutex only while it runs: a later run in the same process, on
        /// another thread than the one the first run took the mutex on, is not refused. The test keeps
        /// a handle of each mutex open, as a waiting run would, so closing the job's handle can't end it.
        /// </summary>
        [Fact]
        public void ALaterRunOnAnotherThreadIsNotRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), "epta-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var saved = new[] { "WINDOWS_HOST_MACHINE", "programdata", "PATH", "PSModulePath" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);
            try
            {
                Directory.CreateDirectory(Path.Combine(Harness.ProgramFolder, "logs"));
                File.Copy(Path.Combine(Harness.RepoRoot, "stubs", "machine.json"), Path.Combine(dir, "machine.json"));
                Environment.SetEnvironmentVariable("WINDOWS_HOST_MACHINE", Path.Combine(dir, "machine.json"));
                Environment.SetEnvironmentVariable("programdata", Path.Combine(dir, "programdata"));
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Harness.RepoRoot, "stubs", "bin") + Path.PathSeparator + saved["PATH"]);
                Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Harness.RepoRoot, "stubs", "WindowsHost", "Modules"));
                var create = Assembly.Load("EndPointThreatAnalysis").GetType("ForensicsCollectors.CheckRegistry").GetMethod("CreateCheck");

                var refused = new List<string>();
                foreach (string type in Jobs)
                {
                    var job = new JObject { { "forensics_type", type }, { "from_agent", "true" }, { "asset_guid", "asset-1" }, { "device_guid", "asset-1" } };
                    using var handle = new Mutex(false, MutexNames.TryGetValue(type, out string name) ? name : type);
                    int before = Refusals();
                    string first = RunOnANewThread(create, job);
                    string second = RunOnANewThread(create, job);
                    if (Refusals() > before || first != "ran" || second != "ran") refused.Add(type + ": " + first + ", " + second);
                }
                Assert.Empty(refused);
            }
            finally
            {
                foreach (var v in saved) Environment.SetEnvironmentVariable(v.Key, v.Value);
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>Runs the job as Program does, on a thread of its own that ends with the run; what it threw about its mutex, else "ran".</summary>
        static string RunOnANewThread(MethodInfo create, JObject job)
        {
            string outcome = "ran";
            var thread = new Thread(() =>
            {
                object check = create.Invoke(null, new object[] { (string)job["forensics_type"] });
                try { ((Task<object>)check.GetType().GetMethod("VjkYVBqIJs").Invoke(check, new object[] { job, null })).GetAwaiter().GetResult(); }
                catch (AbandonedMutexException e) { outcome = e.GetType().Name; }
                catch (ApplicationException e) { outcome = e.Message; }
                catch (Exception) { }
            });
            thread.Start();
            thread.Join();
            return outcome;
        }

        static int Refusals() => Directory.GetFiles(Path.Combine(Harness.ProgramFolder, "logs"), "*.log")
            .Sum(f => File.ReadAllLines(f).Count(l => l.IndexOf("another instance", StringComparison.OrdinalIgnoreCase) >= 0 || l.Contains("abandoned mutex")));
    }
}
