/*
 * Runs one forensic collection job described by a JSON config file named in the first command-line
 * argument. Startup fixes the thread cultures to en-US, sets a certificate validation callback,
 * passes the executable's folder and a logs path to PathHelpers, unpacks the SQLite native
 * libraries and deletes other EndPointThreatAnalysis*.exe files. It then reads and parses the
 * config. Unless from_agent is true, it refuses to run while the icsfagentservice service is
 * running. Finally it creates the module named by forensics_type and awaits it. Each early exit
 * returns 1; reaching the module returns 0, even if the module throws.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

class Program
{
    /// <summary>
    /// Holds the raw command-line arguments; only the first element is read.
    /// </summary>
    static string[] arguments;

    internal static int Main(string[] args)
    {
        // Blocks on the async work so that the process exit code is the value RunAsync returns.
        return RunAsync(args).GetAwaiter().GetResult();
    }

    static async Task<int> RunAsync(string[] args)
    {
        arguments = args;

        // Fixing both cultures keeps parsing, formatting and messages independent of the host's
        // regional settings.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        // Process-wide: ServicePointManager-based HTTPS connections are accepted only when there
        // are no certificate errors of any kind.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        };
        {
            string currentExePath = Process.GetCurrentProcess()?.MainModule?.FileName;
            PathHelpers.H1ScTHm9cj(Path.GetDirectoryName(currentExePath));
            PathHelpers.XkHcQYMJEl(Path.Combine(PathHelpers.z8DcgSj5Qa(), "logs"));
            // Writes the native interop DLLs out before the config is read or any module runs.
            ExtractEmbeddedResources();
            try
            {
                var directory = new DirectoryInfo(PathHelpers.z8DcgSj5Qa());

                // Only the top level of the folder is searched. The running executable is skipped
                // by full path, and each failed delete is ignored so that a locked file doesn't
                // stop startup.
                foreach (var file in directory.GetFiles("EndPointThreatAnalysis*.exe", SearchOption.TopDirectoryOnly))
                {
                    if (file.FullName != currentExePath)
                    {
                        try { File.Delete(file.FullName); } catch { }
                    }
                }
            }
            catch { }
        }
        string configPath = null;

        if (arguments.Length > 0)
        {
            configPath = arguments[0];
        }

        // Without a config path there is nothing to run, so the process exits with 1 and logs
        // nothing.
        if (StringHelpers.flMutiRHG2(configPath))
        {
            return 1;

        }

        string configText = null;
        try
        {
            configText = File.ReadAllText(configPath);
        }
        catch (Exception ex)
        {
            // A read failure is only logged; configText stays null and the next check returns 1.
            Logger.RgL4dG5rk("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace, false);
        }

        JObject config = null;

        if (StringHelpers.flMutiRHG2(configText))
        {
            return 1;
        }

        // Malformed JSON, or JSON whose root is not an object, leaves config null.
        try { config = JObject.Parse(configText); } catch { }

        if (config == null)
        {
            return 1;
        }

        bool fromAgent = false;
        // Accepts JSON true as well as strings such as " TRUE ": ToString gives "True" or " TRUE
        // ", and lowercasing plus trimming turns either into "true".
        if (config["from_agent"]?.ToString()?.ToLower()?.Trim() == "true")
        {
            fromAgent = true;
        }

        if (!fromAgent)
        {
            // When not launched by the agent, the job is cancelled while the agent service runs,
            // and the cancellation is logged with its forensics_type.
            if (IsAgentRunning())
            {
                Logger.RgL4dG5rk("[" + JsonHelpers.zysKDP64hI(config, "forensics_type") + "]: canceled. Agent is running.", false);
                Logger.yMxb95FkP();
                return 1;
            }
        }

        ForensicModuleBase module = ForensicsCollectors.CheckRegistry.CreateCheck(JsonHelpers.zysKDP64hI(config, "forensics_type"));

        // A null module ends the run with 1 before any collection starts.
        if (module == null)
        {
            return 1;
        }

        // run business logic
        try
        {
            // The module receives both the parsed config and the path it came from.
            await module.VjkYVBqIJs(config, configPath);
        }
        catch (Exception ex)
        {
            // Module failures are logged and followed by Logger.yMxb95FkP, and the method still
            // falls through to return 0.
            Logger.mVVMDAACf("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            Logger.yMxb95FkP();
        }
        return 0;
    }
    static bool IsAgentRunning()
    {
        bool isRunning = false;

        string serviceName = "icsfagentservice";
        if (!StringHelpers.flMutiRHG2(serviceName))
        {
            // Names are compared after lowercasing, so any casing matches; a service whose name
            // can't be read counts as no match, and only the first match is checked.
            var service = ServiceController.GetServices().ToList().Where(x => { bool matches = false; try { matches = x.ServiceName.ToLower() == serviceName; } catch { } return matches; }).FirstOrDefault();

            // A stopped, paused or absent service counts as not running.
            if (service != null && service.Status == ServiceControllerStatus.Running)
            {
                isRunning = true;
            }
        }
        return isRunning;
    }
    static void ExtractEmbeddedResources()
    {
        try
        {
            // Keys are manifest resource names; values are paths relative to the folder from
            // PathHelpers.z8DcgSj5Qa.
            var files = new Dictionary<string, string>
            {
                { "EndPointThreatAnalysis.Resources.x64.SQLite.Interop.dll", @"x64\SQLite.Interop.dll" },
                { "EndPointThreatAnalysis.Resources.x86.SQLite.Interop.dll", @"x86\SQLite.Interop.dll" }
            };

            foreach (var resource in files)
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource.Key))
                {
                    if (stream == null)
                    {
                        // Throwing here jumps to the outer catch, so any remaining resources are
                        // skipped for this run.
                        throw new Exception("Could not find resource with name: " + resource.Key);
                    }
                    string targetPath = Path.Combine(PathHelpers.z8DcgSj5Qa(), resource.Value);

                    // An existing file is kept as it is, even if it differs from the embedded
                    // copy, so each target is written only when it is missing.
                    if (File.Exists(targetPath))
                    {
                        continue;
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(targetPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    }
                    using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(output);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Extraction errors are logged and don't stop the program.
            Logger.RgL4dG5rk("ExtractEmbeddedResources -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace, false);
            Logger.yMxb95FkP();
        }
    }
}
