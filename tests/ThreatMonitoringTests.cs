using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EndPointThreatAnalysis.Tests
{
    public class ThreatMonitoringTests
    {
        const string LogName = "forensics_windows_threat_monitoring";
        const string DnsRule = "Process Creates Malicious Network Traffic via DNS";
        const string Recent = "*[System[(EventID={0}) and TimeCreated[timediff(@SystemTime) <= #{{wtm_unknown_proc_sysmon_analysis_interval}}]]] and *[EventData[Data[@Name='ProcessId']='#{{unknown_process_id}}']]";

        static JObject Machine(JObject signatures = null) => new JObject
        {
            { "wmi", new JObject { { "root\\CIMV2", new JObject { { "Win32_Process", new JArray() }, { "Win32_UserAccount", new JArray { new JObject { { "Name", "alice" }, { "SID", "S-1-5-21-1-2-3-1001" } } } } } } } },
            { "file_signatures", signatures ?? new JObject() },
            { "event_logs", new JObject { { "Microsoft-Windows-Sysmon/Operational", new JArray() } } }
        };

        static int record;

        static JObject Sysmon(int id, string exe, int pid, JObject data)
        {
            data["ProcessId"] = pid.ToString();
            data["Image"] = exe;
            return new JObject { { "EventID", id }, { "EventRecordID", ++record }, { "TimeCreated", DateTime.UtcNow.ToString("o") }, { "Provider", "Microsoft-Windows-Sysmon" }, { "Data", data } };
        }

        static JObject Dns(string exe, int pid, string domain) => Sysmon(22, exe, pid, new JObject { { "QueryName", domain }, { "QueryResults", "203.0.113.7;" } });

        static JObject Job(Harness h, JObject config, JObject settings, bool withRules = true)
        {
            config["data_upload_interval"] = 1;
            var rules = new JArray
            {
                new JObject { { "_id", "r-dns" }, { "name", DnsRule }, { "risk_score", "80" }, { "terminate_if_malicious_traffic", "1" }, { "xpath_query", string.Format(Recent, 22) } },
                new JObject { { "_id", "r-net" }, { "name", "Process Creates Network Traffic to Internet" }, { "risk_score", "60" }, { "xpath_query", string.Format(Recent, 3) } }
            };
            if (withRules) config["windows_threat_monitor_rules"] = rules;
            Directory.CreateDirectory(Path.Combine(h.Dir, "agent"));
            settings["wtm_unknown_proc_sysmon_query_interval"] = 2;
            settings["wtm_unknown_proc_dns_query_interval"] = 2;
            settings["wtm_excluded_process_names"] = new JArray("svchost.exe", "backup*");
            settings["wtm_script_process_names"] = new JArray("powershell.exe");
            settings["wtm_malicious_domain_categories"] = new JArray("Malware");
            settings["wtm_risky_domain_categories"] = new JArray("Newly Registered Domains");
            settings["wtm_unknown_domain_categories"] = new JArray("Uncategorized");
            return new JObject
            {
                { "forensics_type", LogName }, { "from_agent", "true" }, { "url", h.Url + "/api/agent" },
                { "agent_dir", Path.Combine(h.Dir, "agent") }, { "asset_guid", "asset-1" }, { "hostname", "WS-1" }, { "ip_address", "10.0.0.5" },
                { "username", "alice" }, { "sigcheck_exe_path", Path.Combine(Harness.RepoRoot, "stubs", "bin", "sigcheck.exe") },
                { "policy", new JObject { { "name", "Threat monitoring" }, { "config", config } } }, { "settings", settings }
            };
        }

        /// <summary>A job whose one rule terminates what it matches.</summary>
        static JObject TerminatingJob(Harness h, JObject rule, JObject config = null)
        {
            rule["_id"] = "r-terminate";
            rule["risk_score"] = "90";
            rule["terminate_if_matched"] = "1";
            (config ??= new JObject())["windows_threat_monitor_rules"] = new JArray(rule);
            return Job(h, config, new JObject(), withRules: false);
        }

        const string InternetRule = "Process Creates Network Traffic to Internet";

        static JObject ToInternet => new JObject { { "name", InternetRule }, { "xpath_query", string.Format(Recent, 3) } };

        static JArray Internet(string exe, int pid) => new JArray { Sysmon(3, exe, pid, new JObject { { "DestinationIp", "203.0.113.7" }, { "DestinationPort", "443" } }) };

        static JArray NoEvents(string exe, int pid) => new JArray();

        static string AgentFile(Harness h, string name) => Path.Combine(h.Dir, "agent", "files\\analysis\\" + name);

        static JArray Findings(Harness h)
        {
            try { return JArray.Parse(File.ReadAllText(AgentFile(h, "Threat_Monitoring_Processes_To_Send.json"))); }
            catch (Exception) { return new JArray(); }
        }

        static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        /// <summary>
        /// Runs the job in the background, starts the processes once the watcher is up, checks, then
        /// stops the processes and the job (which runs until it is killed).
        /// </summary>
        static void Monitor(Harness h, JObject job, IEnumerable<string> exes, Func<string, int, JArray> events, Action<Dictionary<string, Process>, Task<int>> check)
        {
            var processes = new Dictionary<string, Process>();
            int watchers = Count(Harness.Log(LogName), "Event watcher registered.");
            var run = Task.Run(() => h.Run(job, 120));
            try
            {
                Assert.True(Harness.WaitFor(() => Count(Harness.Log(LogName), "Event watcher registered.") > watchers, 30));
                processes = h.StartProcesses(exes, events);
                check(processes, run);
            }
            finally
            {
                foreach (var p in processes.Values)
                {
                    try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
                }
                try { h.Program?.Kill(); } catch (Exception) { }
                run.Wait();
            }
        }

        [Fact]
        public void FindingsAndInventoryReachTheBackendAndTheMaliciousProcessIsTerminated()
        {
            using (var h = new Harness(Machine()))
            {
                var malware = h.NewExecutable("malware.exe");
                var contoso = h.NewExecutable("contoso.exe");
                var tool = h.NewExecutable("tool.exe");
                var machine = h.Machine;
                machine["file_signatures"][contoso.path] = new JObject { { "signer", "Contoso Software" }, { "signing_date", "2026-03-01T10:00:00" }, { "sha256", contoso.sha256 } };
                File.WriteAllText(h.MachinePath, machine.ToString());
                File.WriteAllText(Path.Combine(h.Dir, "backend.json"), new JObject
                {
                    { "hash_verdicts", new JObject { { malware.sha256, new JObject { { "isMalicious", true }, { "riskScore", 100 } } } } },
                    { "domain_verdicts", new JObject { { "fresh-domain.example", new JObject { { "category", "Newly Registered Domains" } } } } }
                }.ToString());
                var job = Job(h, new JObject
                {
                    { "terminate_if_hash_is_malicious_except_whitelisted", true }, { "report_unknown_processes_except_whitelisted", true },
                    { "trusted_process_signer_list", new JArray("Contoso Software") }
                }, new JObject());
                // Settings without these lists: the risky domain and the inventory are still reported.
                ((JObject)job["settings"]).Remove("wtm_malicious_domain_categories");
                ((JObject)job["settings"]).Remove("wtm_excluded_process_names");

                Monitor(h, job, new[] { malware.path, contoso.path, tool.path }, (exe, pid) => exe != tool.path ? new JArray() : new JArray
                {
                    Dns(exe, pid, "fresh-domain.example"),
                    Sysmon(3, exe, pid, new JObject { { "SourceIp", "10.0.0.5" }, { "DestinationIp", "203.0.113.7" }, { "DestinationPort", "443" }, { "Protocol", "tcp" } })
                }, (p, run) =>
                {
                    Assert.True(Harness.WaitFor(() => h.Requests.Any(r => (string)r["body"]["cmd"] == "send_data_win_autoruns_deep"), 110));

                    Assert.True(p[malware.path].HasExited);
                    Assert.False(p[contoso.path].HasExited);
                    Assert.False(p[tool.path].HasExited);

                    var bodies = h.Requests.Select(r => (JObject)r["body"]).ToList();
                    Assert.DoesNotContain(bodies, b => (string)b["q"] == contoso.sha256);
                    var findings = bodies.Where(b => (string)b["cmd"] == "send_data_threat_monitoring_results").SelectMany(b => (JArray)b["entries"]).ToList();
                    var killed = Assert.Single(findings, f => (string)f["process_name"] == "malware.exe");
                    Assert.Equal("Malicious File Hash Detected", (string)killed["matched_rule"]);
                    Assert.Equal("Terminated", (string)killed["action"]);
                    Assert.Contains(findings, f => (string)f["matched_rule"] == "Risky DNS Request Detected" && (string)f["dns_question_name"] == "fresh-domain.example" && (string)f["process_name"] == "tool.exe");
                    Assert.Contains(findings, f => (string)f["matched_rule"] == "Process Creates Network Traffic to Internet" && (string)f["destination_ip"] == "203.0.113.7");
                    Assert.Contains(findings, f => (string)f["matched_rule"] == "Unknown File Hash Detected" && (string)f["process_name"] == "tool.exe");
                    Assert.DoesNotContain(findings, f => (string)f["process_name"] == "contoso.exe");

                    var inventory = bodies.First(b => (string)b["cmd"] == "send_data_win_autoruns_deep")["content"];
                    Assert.Equal("asset-1", (string)inventory["device_id"]);
                    var processes = JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)inventory["processes"])));
                    Assert.Equal(new[] { "contoso.exe", "malware.exe", "tool.exe" }, processes.Select(x => (string)x["process_name"]).OrderBy(x => x).ToArray());
                    Assert.Equal(tool.sha256, (string)processes.First(x => (string)x["process_name"] == "tool.exe")["hash_sha256"]);
                    Assert.True(File.Exists(AgentFile(h, "Threat_Monitoring_Collector_Results.txt")));
                    Assert.True(File.Exists(AgentFile(h, "Threat_Monitoring_Collected_Process_Properties.json")));
                });
            }
        }

        [Fact]
        public void WithoutRulesTheJobStillReportsTheHashVerdicts()
        {
            using (var h = new Harness(Machine()))
            {
                var malware = h.NewExecutable("malware.exe");
                File.WriteAllText(Path.Combine(h.Dir, "backend.json"), new JObject { { "hash_verdicts", new JObject { { malware.sha256, new JObject { { "isMalicious", true }, { "riskScore", 100 } } } } } }.ToString());
                Monitor(h, Job(h, new JObject(), new JObject(), withRules: false), new[] { malware.path }, NoEvents, (p, run) =>
                {
                    Assert.True(Harness.WaitFor(() => Findings(h).Count > 0, 30));
                    Assert.False(run.IsCompleted);
                    Assert.Equal("Malicious File Hash Detected", (string)Assert.Single(Findings(h))["matched_rule"]);
                });
            }
        }

        [Fact]
        public void WithTheServerDownAScriptRuleWithoutCommandLinesFindingStaysSaved()
        {
            using (var h = new Harness(Machine()))
            {
                var launcher = h.NewExecutable("launcher.exe");
                var script = h.NewExecutable("powershell.exe");
                var rule = new JObject { { "_id", "r-script" }, { "name", "Script Host Started" }, { "risk_score", "50" }, { "script_analysis", "1" } };
                var job = Job(h, new JObject { { "windows_threat_monitor_rules", new JArray(rule) } }, new JObject(), withRules: false);
                // Nothing listens on the port, so the upload fails.
                var down = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                down.Start();
                job["url"] = "http://127.0.0.1:" + ((System.Net.IPEndPoint)down.LocalEndpoint).Port + "/api/agent";
                down.Stop();
                Monitor(h, job, new[] { launcher.path }, NoEvents, (p, run) =>
                {
                    foreach (var s in h.StartProcesses(new[] { script.path }, NoEvents, exe => p[launcher.path].Id)) p.Add(s.Key, s.Value);
                    Assert.True(Harness.WaitFor(() => Findings(h).Count > 0, 30));
                    // Once exited, the script leaves the watch list, so only the saved finding is left.
                    p[script.path].Kill();
                    Assert.True(Harness.WaitFor(() => File.Exists(AgentFile(h, "Threat_Monitoring_Collector_Results.txt")), 110));

                    var finding = Assert.Single(Findings(h));
                    Assert.Equal(("powershell.exe", "Script Host Started"), ((string)finding["process_name"], (string)finding["matched_rule"]));
                });
            }
        }

        [Fact]
        public void TrustExclusionVerdictsAndRulesDecideWhatIsReportedAndTerminated()
        {
            using (var h = new Harness(Machine()))
            {
                var backup = h.NewExecutable("backup-agent.exe");    // excluded by name
                var trusted = h.NewExecutable("updater.exe");        // trusted by path
                var listed = h.NewExecutable("listed.exe");          // whitelisted hash
                var dropper = h.NewExecutable("dropper.exe");        // malicious hash, hash termination off
                var beacon = h.NewExecutable("beacon.exe");          // unknown hash, malicious DNS
                File.WriteAllText(Path.Combine(h.Dir, "backend.json"), new JObject
                {
                    { "hash_verdicts", new JObject {
                        { listed.sha256, new JObject { { "isMalicious", true }, { "isWhitelisted", true } } },
                        { dropper.sha256, new JObject { { "isMalicious", true }, { "riskScore", 100 } } } } },
                    { "domain_verdicts", new JObject { { "evil.example", new JObject { { "category", "Malware" } } } } }
                }.ToString());
                var job = Job(h, new JObject { { "trusted_process_path_list", new JArray(Path.GetDirectoryName(trusted.path) + "/upd*") } }, new JObject());

                Monitor(h, job, new[] { backup.path, trusted.path, listed.path, dropper.path, beacon.path }, (exe, pid) => exe != beacon.path ? new JArray() : new JArray
                {
                    Dns(exe, pid, "nowhere.example"), Dns(exe, pid, "evil.example"),
                    Sysmon(3, exe, pid, new JObject { { "SourceIp", "10.0.0.5" }, { "DestinationIp", "192.168.1.20" }, { "DestinationPort", "445" } }),
                    Sysmon(3, exe, pid, new JObject { { "SourceIp", "127.0.0.1" }, { "DestinationIp", "127.0.0.1" }, { "DestinationPort", "8080" } })
                }, (p, run) =>
                {
                    Assert.True(Harness.WaitFor(() => Findings(h).Any(f => (string)f["matched_rule"] == "Malicious DNS Request Detected") && p[beacon.path].HasExited, 45));
                    var findings = Findings(h);

                    var asked = h.Requests.Where(r => (string)r["body"]["cmd"] == "get_process_hash_check_result").Select(r => (string)r["body"]["q"]).ToList();
                    Assert.Equal(new[] { beacon.sha256, dropper.sha256, listed.sha256 }.OrderBy(x => x), asked.Distinct().OrderBy(x => x));
                    Assert.DoesNotContain(findings, f => new[] { "backup-agent.exe", "updater.exe", "listed.exe" }.Contains((string)f["process_name"]));

                    Assert.False(p[dropper.path].HasExited);
                    var dropperFinding = Assert.Single(findings, f => (string)f["process_name"] == "dropper.exe");
                    Assert.Equal("Malicious File Hash Detected", (string)dropperFinding["matched_rule"]);
                    Assert.Equal("Logged", (string)dropperFinding["action"]);

                    var beaconRules = findings.Where(f => (string)f["process_name"] == "beacon.exe").Select(f => (string)f["matched_rule"]).ToList();
                    Assert.Contains("Uncategorized DNS Request Detected", beaconRules);
                    Assert.DoesNotContain("Process Creates Network Traffic to Internet", beaconRules);
                    Assert.Equal("Terminated", (string)findings.First(f => (string)f["matched_rule"] == "Malicious DNS Request Detected")["action"]);
                });
            }
        }

        [Fact]
        public void AScriptRuleTerminatesTheScriptItMatchesWithItsParentAndNothingElse()
        {
            using (var h = new Harness(Machine()))
            {
                var launcher = h.NewExecutable("launcher.exe");
                var dropped = h.NewExecutable("dropped/powershell.exe");
                var tool = h.NewExecutable("tools/powershell.exe");
                var job = TerminatingJob(h, new JObject { { "name", "Script Run From Drop Folder" }, { "script_analysis", "1" }, { "risky_command_lines", new JArray("/dropped/") } }, new JObject { { "report_unknown_processes_except_whitelisted", true } });
                Monitor(h, job, new[] { launcher.path }, NoEvents, (p, run) =>
                {
                    // A terminated process leaves the watch list after the pass that terminated it, so each
                    // finding keeps the action taken when it was made: the dropped script's hash finding, made
                    // before its rule ran, stays Logged. The scripts start once the launcher is watched, so that
                    // pass analyses them before the launcher, whose hash finding then says Terminated.
                    Assert.True(Harness.WaitFor(() => Findings(h).Count > 0, 30));
                    foreach (var s in h.StartProcesses(new[] { dropped.path, tool.path }, NoEvents, exe => p[launcher.path].Id)) p.Add(s.Key, s.Value);
                    var expected = new[]
                    {
                        "dropped/powershell.exe: Script Run From Drop Folder, Terminated", "dropped/powershell.exe: Unknown File Hash Detected, Logged",
                        "files/launcher.exe: Unknown File Hash Detected, Terminated", "tools/powershell.exe: Unknown File Hash Detected, Logged"
                    };
                    string[] Actions() => Findings(h).Select(f => Path.GetFileName(Path.GetDirectoryName((string)f["file_path"])) + "/" + f["process_name"] + ": " + f["matched_rule"] + ", " + f["action"]).OrderBy(x => x).ToArray();
                    Harness.WaitFor(() => Actions().SequenceEqual(expected), 60);

                    Assert.Equal(expected, Actions());
                    Assert.True(p[dropped.path].HasExited && p[launcher.path].HasExited);
                    Assert.False(p[tool.path].HasExited);
                });
            }
        }

        [Fact]
        public void AMaliciousHashsProcessStaysTerminatedOnLaterPasses()
        {
            using (var h = new Harness(Machine()))
            {
                var malware = h.NewExecutable("malware.exe");
                File.WriteAllText(Path.Combine(h.Dir, "backend.json"), new JObject { { "hash_verdicts", new JObject { { malware.sha256, new JObject { { "isMalicious", true }, { "riskScore", 100 } } } } } }.ToString());
                var job = TerminatingJob(h, ToInternet, new JObject { { "terminate_if_hash_is_malicious_except_whitelisted", true } });
                job["isDebugEnabled"] = "true";
                int start = Harness.Log(LogName).Length;
                // The policy has no DNS rule: after the pass that found it, the terminated process leaves the watch list.
                bool Pruned()
                {
                    string log = Harness.Log(LogName).Substring(start);
                    int watched = log.LastIndexOf("Collect -> Analysis: 1 processes will be analyzed.");
                    return watched >= 0 && log.IndexOf("Collect -> Analysis: 0 processes will be analyzed.", watched) >= 0;
                }
                Monitor(h, job, new[] { malware.path }, Internet, (p, run) =>
                {
                    JArray findings = null;
                    Assert.True(Harness.WaitFor(() => Pruned() && (findings = Findings(h)).Count == 2, 60));

                    Assert.True(p[malware.path].HasExited);
                    Assert.Equal(new[] { "Malicious File Hash Detected", InternetRule }, findings.Select(f => (string)f["matched_rule"]).OrderBy(x => x));
                    Assert.All(findings, f => Assert.Equal(("Terminated", null), ((string)f["action"], (string)f["action_exception"])));
                });
            }
        }

        [Fact]
        public void AScriptHostWhoseParentIsIdZeroOrTheJobTerminatesNothingElse()
        {
            using (var h = new Harness(Machine()))
            {
                var orphan = h.NewExecutable("orphan/powershell.exe");
                var child = h.NewExecutable("child/powershell.exe");
                Monitor(h, TerminatingJob(h, ToInternet), new string[0], Internet, (p, run) =>
                {
                    // Both are listed, as Windows lists the idle process and the job itself.
                    JObject Listed(int id, string name) => new JObject { { "ProcessId", id }, { "ParentProcessId", 0 }, { "Name", name }, { "ExecutablePath", JValue.CreateNull() } };
                    foreach (var s in h.StartProcesses(new[] { orphan.path, child.path }, Internet, exe => exe == orphan.path ? 0 : h.Program.Id, Listed(0, "System Idle Process"), Listed(h.Program.Id, "EndPointThreatAnalysis"))) p.Add(s.Key, s.Value);
                    Assert.True(Harness.WaitFor(() => run.IsCompleted || Findings(h).Count(f => (string)f["action"] == "Terminated") == 2, 60));

                    Assert.False(run.IsCompleted);
                    Assert.True(Harness.WaitFor(() => p.Values.All(x => x.HasExited), 10));
                });
            }
        }
    }
}
