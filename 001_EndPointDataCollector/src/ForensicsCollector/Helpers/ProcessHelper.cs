using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace ForensicsCollector.Helpers
{
    /// <summary>
    /// Looks up the host's processes (through WMI's Win32_Process) and services by name.
    /// </summary>
    internal static class ProcessHelper
    {
        /// <summary>The first running process of that name (without .exe) that the filter accepts, or null.</summary>
        public static Process FindProcess(EndPointDataCollector.Log logger, string processName, Func<Process, bool> filter)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT ProcessId FROM Win32_Process WHERE Name = '" + processName + ".exe'"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        try
                        {
                            var process = Process.GetProcessById(Convert.ToInt32(item["ProcessId"]));
                            if (filter == null || filter(process))
                            {
                                return process;
                            }
                        }
                        catch (ArgumentException)
                        {
                            // the process has exited
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.AddException(ex);
            }
            return null;
        }

        /// <summary>The command line the process was started with, or null.</summary>
        public static string GetCommandLine(EndPointDataCollector.Log logger, int processId)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + processId))
                {
                    return searcher.Get().Cast<ManagementObject>().Select(item => item["CommandLine"]?.ToString()).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                logger.AddException(ex);
            }
            return null;
        }

        /// <summary>The service of that name, or null when the host has none.</summary>
        public static ServiceController GetService(EndPointDataCollector.Log logger, string serviceName)
        {
            try
            {
                var service = new ServiceController(serviceName);
                return service.ServiceName != null ? service : null;
            }
            catch (Exception ex)
            {
                logger.Add("service not found: " + serviceName + ": " + ex.Message);
            }
            return null;
        }
    }
}
