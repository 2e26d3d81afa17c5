using EndPointDataCollector;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// windows_updater: scans for the updates the host offers (MSFT_WUOperations.ScanForUpdates),
    /// installs them (InstallUpdates) and reports which were installed.
    /// </summary>
    class WindowsUpdater : JobHandlerBase
    {
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

        public async Task<object> RunAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "windows_updater", "windows_updater");
            if (running == null) return false;
            var entries = new JArray();
            try
            {
                var operations = new ManagementClass(@"root\Microsoft\Windows\WindowsUpdate", "MSFT_WUOperations", null);
                // Out parameters come back in the argument array.
                var scan = new object[] { "IsInstalled=0", null };
                operations.InvokeMethod("ScanForUpdates", scan);
                var updates = scan[1] as ManagementBaseObject[] ?? new ManagementBaseObject[0];
                log.Add(string.Format("updates offered: {0}", updates.Length));
                if (updates.Length > 0)
                {
                    var install = new object[] { updates, null };
                    var code = Convert.ToUInt32(operations.InvokeMethod("InstallUpdates", install));
                    log.Add(string.Format("install result: {0}, reboot required: {1}", code, install[1]));
                    if (code == 0)
                    {
                        foreach (var update in updates)
                        {
                            var entry = JobResults.Entry(jo, update["UpdateID"]?.ToString());
                            entry["update_id"] = update["UpdateID"]?.ToString();
                            entry["title"] = update["Title"]?.ToString();
                            entry["kb_article_ids"] = new JArray((update["KBArticleIDs"] as string[] ?? new string[0]).Cast<object>().ToArray());
                            entry["installed_date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            entry["reboot_required"] = install[1] as bool? ?? false;
                            entries.Add(entry);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                JobResults.Error(log, e);
            }

            var result = await JobResults.SaveAndSend(jo, log, null, "send_data_windows_updater_results", entries);
            log.Add("windows_updater finished");
            return result;
        }
    }
}
