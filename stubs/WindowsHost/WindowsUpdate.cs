// Stand-in for the Windows Update client's WMI methods on the Windows host: the updates it offers
// are the machine description's root\Microsoft\Windows\WindowsUpdate MSFT_WUUpdate instances;
// installing one sets its IsInstalled, which is written back.
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Management;

namespace WindowsHost
{
    static class WindowsUpdate
    {
        const string Namespace = @"root\Microsoft\Windows\WindowsUpdate";

        /// <summary>ScanForUpdates(SearchCriteria, out Updates): "IsInstalled=0" or "IsInstalled=1".</summary>
        [WmiMethod("MSFT_WUOperations.ScanForUpdates")]
        static object ScanForUpdates(ManagementObject target, object[] args, ManagementBaseObject inParams)
        {
            string criteria = (args.Length > 0 ? args[0] : inParams?["SearchCriteria"])?.ToString().Replace(" ", "") ?? "IsInstalled=0";
            bool installed = criteria.Contains("IsInstalled=1");
            var found = Wmi.Instances(Namespace, "MSFT_WUUpdate").Where(u => ((bool?)u["IsInstalled"] ?? false) == installed)
                .Select(u => new ManagementBaseObject(Namespace, "MSFT_WUUpdate", u)).ToArray();
            if (args.Length > 1) args[1] = found;
            return 0u;
        }

        /// <summary>InstallUpdates(Updates, out RebootRequired).</summary>
        [WmiMethod("MSFT_WUOperations.InstallUpdates")]
        static object InstallUpdates(ManagementObject target, object[] args, ManagementBaseObject inParams)
        {
            if (!(args.Length > 0 && args[0] is ManagementBaseObject[] updates)) return 0x80070057u;
            foreach (var update in updates) update.Data["IsInstalled"] = true;
            if (args.Length > 1) args[1] = updates.Any(u => (bool?)u.Data["RebootRequired"] ?? false);
            return 0u;
        }
    }
}
