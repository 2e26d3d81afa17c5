using Backend;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace EndPointThreatAnalysis.Tests
{
    /// <summary>
    /// One run of the program as its README starts it: a machine description and a Backend that the
    /// test sets up, the job file through the program's executable, and what the run left behind.
    /// </summary>
    sealed partial class Harness : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "epta-" + Guid.NewGuid().ToString("N"));
        public readonly BackendServer Backend;
        public string MachinePath => Path.Combine(Dir, "machine.json");
        public string ProgramData => Path.Combine(Dir, "programdata");
        public string Url => $"http://127.0.0.1:{Backend.Port}";

        public Harness(JObject machine, JObject backendData = null)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(MachinePath, machine.ToString());
            File.WriteAllText(Path.Combine(Dir, "backend.json"), (backendData ?? new JObject()).ToString());
            Backend = new BackendServer(FreePort(), Path.Combine(Dir, "backend.json"), Path.Combine(Dir, "requests.jsonl"));
            Backend.Start();
        }

        public JObject Machine => JObject.Parse(File.ReadAllText(MachinePath));

        /// <summary>The folder of the program's executable, its logs folder under it.</summary>
        public static string ProgramFolder => AppContext.BaseDirectory;

        public static string RepoRoot
        {
            get
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "EndPointThreatAnalysis.csproj"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>Runs the program on a job file (or on the given arguments) and returns its exit code.</summary>
        public int Run(JObject job, int timeoutSeconds = 120) => RunArgs(new[] { WriteJob(job) }, timeoutSeconds);

        public string WriteJob(JObject job)
        {
            string path = Path.Combine(Dir, "job-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, job.ToString());
            return path;
        }

        /// <summary>The program's last run, while it runs.</summary>
        public Process Program;

        /// <summary>Further environment variables of the program's runs, e.g. the machine's time zone (TZ).</summary>
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        /// <summary>The program runs in a session of its own (setsid), so a kill it sends to its process group reaches none of the test's.</summary>
        public int RunArgs(string[] args, int timeoutSeconds = 120, string workingFolder = null)
        {
            var psi = new ProcessStartInfo("setsid")
            {
                WorkingDirectory = workingFolder ?? "",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(ProgramFolder, "EndPointThreatAnalysis"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["WINDOWS_HOST_MACHINE"] = MachinePath;
            psi.Environment["programdata"] = ProgramData;
            string root = RepoRoot;
            psi.Environment["PATH"] = Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.Environment["PSModulePath"] = Path.Combine(root, "stubs", "WindowsHost", "Modules");
            foreach (var e in Env) psi.Environment[e.Key] = e.Value;
            using (var p = Process.Start(psi))
            {
                Program = p;
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutSeconds * 1000))
                {
                    p.Kill(true);
                    return -1;
                }
                return p.ExitCode;
            }
        }

        public List<JObject> Requests => Backend.Requests();

        public static string Log(string name)
        {
            string path = Path.Combine(ProgramFolder, "logs", name + ".log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Backend.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
