/*
 * Holds one monitored process's data: a Process, its WMI ManagementObject, and user name and path
 * strings, each set and read on its own with no validation or link between them.
 */
using System.Diagnostics;
using System.Management;

namespace ProcessMonitoring
{
    internal class ProcessInfo
    {
        private Process process;                       // Associated process if any
        private ManagementObject managementObject;     // Corresponding WMI object

        public Process GetProcess()
        {
            return process;
        }

        /// <summary>
        /// Stores the reference as given; null is accepted and is returned as is by GetProcess.
        /// </summary>
        public void SetProcess(Process value)
        {
            process = value;
        }

        public ManagementObject GetManagementObject()
        {
            return managementObject;
        }

        public void SetManagementObject(ManagementObject value)
        {
            managementObject = value;
        }

        public string UserName { get; set; }

        public string path { get; set; }
    }
}
