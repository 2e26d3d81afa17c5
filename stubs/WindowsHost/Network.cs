// Stand-in for the Windows host (see README): the network configuration method the network jobs
// call through WMI. The adapter's DNS servers are written back to its
// Win32_NetworkAdapterConfiguration instance in the machine description.
using System.Linq;
using System.Management;

namespace WindowsHost
{
    static class NetworkMethods
    {
        /// <summary>Sets the adapter's DNS server list; a null list leaves it to DHCP (none here).</summary>
        [WmiMethod("Win32_NetworkAdapterConfiguration.SetDNSServerSearchOrder")]
        static object SetDNSServerSearchOrder(ManagementObject target, object[] args, ManagementBaseObject inParams)
        {
            object servers = inParams != null ? inParams["DNSServerSearchOrder"] : args.FirstOrDefault();
            lock (Machine.Root)
            {
                target["DNSServerSearchOrder"] = servers;
            }
            return 0u;
        }
    }
}
