using EndPointDataCollector;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// autoruns_deep: what starts by itself on the host (Run and RunOnce values, services,
    /// scheduled tasks, startup folders) as AutorunsEntry records, with the hashes of the files
    /// that are there, sent as send_data_win_autoruns_deep.
    /// </summary>
    class AutorunsDeepCollector : CollectorBase
    {
        static readonly string[] RunKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        static readonly string StartupFolder = Path.Combine("Microsoft", "Windows", "Start Menu", "Programs", "Startup");

        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        public async Task<object> CollectAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "autoruns_deep", "forensics_autoruns_deep");
            if (running == null) return false;
            var entries = new List<AutorunsEntry>();

            // Run and RunOnce values of the machine and of each loaded user hive.
            var hives = new List<KeyValuePair<string, RegistryKey>> { new KeyValuePair<string, RegistryKey>("System-wide", Registry.LocalMachine) };
            hives.AddRange(Registry.Users.GetSubKeyNames().Select(sid => new KeyValuePair<string, RegistryKey>(sid, Registry.Users.OpenSubKey(sid))));
            foreach (var hive in hives)
            {
                foreach (var path in RunKeys)
                {
                    using (var key = hive.Value.OpenSubKey(path))
                    {
                        foreach (var name in key?.GetValueNames() ?? new string[0])
                        {
                            Add(entries, jo, "Logon", key.Name, name, key.GetValue(name)?.ToString(), hive.Key, true, null);
                        }
                    }
                }
            }

            try
            {
                foreach (var service in new ManagementObjectSearcher("select * from Win32_Service").Get().Cast<ManagementObject>())
                {
                    Add(entries, jo, "Services", @"HKLM\System\CurrentControlSet\Services", WmiHelper.ValueOfPropertyName(service, "Name"),
                        WmiHelper.ValueOfPropertyName(service, "PathName"), "System-wide",
                        WmiHelper.ValueOfPropertyName(service, "StartMode") != "Disabled", WmiHelper.ValueOfPropertyName(service, "DisplayName"));
                }
            }
            catch (Exception e)
            {
                JobResults.Error(log, e);
            }

            var tasks = JobResults.RunPowerShell("Get-ScheduledTask | Select-Object TaskName,TaskPath,State,Description,Actions | ConvertTo-Json -Depth 4", log);
            foreach (var task in tasks?.OfType<JObject>() ?? new JObject[0])
            {
                foreach (var action in JsonExtensions.JObjectExtensions.AsJArray(task["Actions"]).OfType<JObject>())
                {
                    var execute = (string)action["Execute"];
                    if (execute.IsEmptyOrNull()) continue;
                    string state = task["State"]?.ToString();
                    // Disabled is 1 in the ScheduledTasks enum.
                    Add(entries, jo, "Scheduled Tasks", "Task Scheduler", (string)task["TaskPath"] + (string)task["TaskName"],
                        (execute + " " + (string)action["Arguments"]).Trim(), "System-wide", state != "Disabled" && state != "1", (string)task["Description"]);
                }
            }

            var folders = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("System-wide", Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), StartupFolder)) };
            folders.AddRange(JobResults.Profiles().Select(p => new KeyValuePair<string, string>(p.Key, Path.Combine(p.Value, "AppData", "Roaming", StartupFolder))));
            foreach (var folder in folders.Where(f => Directory.Exists(f.Value)))
            {
                foreach (var file in Directory.GetFiles(folder.Value))
                {
                    Add(entries, jo, "Logon", folder.Value, Path.GetFileName(file), file, folder.Key, true, null);
                }
            }

            var result = await JobResults.SaveAndSend(jo, log, "autoruns_deep", "send_data_win_autoruns_deep", JArray.FromObject(entries));
            log.Add("autoruns_deep finished");
            return result;
        }

        static void Add(List<AutorunsEntry> entries, JObject jo, string category, string location, string name, string commandLine, string profile, bool enabled, string description)
        {
            var entry = new AutorunsEntry
            {
                time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                category = category,
                entry_location = location,
                entry = name,
                command_line = commandLine,
                file_path = FilePath(commandLine),
                profile = profile,
                enabled = enabled ? "enabled" : "disabled",
                description = description,
                device_id = jo.ItemOfPropertyName("asset_guid"),
                ps_computer_name = jo.ItemOfPropertyName("hostname") ?? Environment.MachineName,
            };
            // A file that is not there keeps its entry, without hashes.
            if (!entry.file_path.IsEmptyOrNull() && File.Exists(entry.file_path))
            {
                entry.hash_md5 = FileHasher.Md5File(entry.file_path);
                entry.hash_sha1 = FileHasher.Sha1File(entry.file_path);
                entry.hash_sha256 = FileHasher.Sha256File(entry.file_path);
            }
            entry.entry_guid = EntryHashing.HashString(entry.device_id + "¦¦" + category + "¦¦" + location + "¦¦" + name);
            entries.Add(entry);
        }

        /// <summary>The program a command line starts: the quoted part, or up to the first ".exe", or the first word.</summary>
        internal static string FilePath(string commandLine)
        {
            if (commandLine.IsEmptyOrNull()) return null;
            string line = Environment.ExpandEnvironmentVariables(commandLine.Trim());
            if (line.StartsWith("\"")) return line.Substring(1).Split('"')[0];
            if (File.Exists(line)) return line;
            int exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? line.Substring(0, exe + 4) : line.Split(' ')[0];
        }
    }
}
