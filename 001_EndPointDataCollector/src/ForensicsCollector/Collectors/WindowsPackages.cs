using EndPointDataCollector;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>windows_packages: the installed Windows (Appx) packages of all users, as an inventory.</summary>
    class WindowsPackages : CollectorBase
    {
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        public async Task<object> CollectAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "inventory_windows_packages", "windows_packages");
            if (running == null) return false;
            var packages = JobResults.RunPowerShell("Get-AppxPackage -AllUsers | Select-Object Name,PackageFullName,Version,Publisher,Architecture,InstallLocation,SignatureKind,IsFramework | ConvertTo-Json", log);
            if (packages == null) return false;
            var entries = new JArray();
            foreach (var package in packages.OfType<JObject>())
            {
                string fullName = (string)package["PackageFullName"];
                // A package without its full name can't be told apart from others: it is skipped.
                if (fullName.IsEmptyOrNull()) continue;
                var entry = JobResults.Entry(jo, fullName);
                entry["name"] = package["Name"];
                entry["package_full_name"] = fullName;
                entry["version"] = package["Version"];
                entry["publisher"] = package["Publisher"];
                entry["architecture"] = package["Architecture"]?.ToString();
                entry["install_location"] = package["InstallLocation"];
                entry["signature_kind"] = package["SignatureKind"]?.ToString();
                entry["is_framework"] = package["IsFramework"];
                entries.Add(entry);
            }

            var result = await JobResults.SaveAndSend(jo, log, "windows_packages", "send_data_win_inventory", entries);
            log.Add("inventory_windows_packages finished");
            return result;
        }
    }
}
