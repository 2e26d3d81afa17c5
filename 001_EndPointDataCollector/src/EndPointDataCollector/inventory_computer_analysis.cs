/*
 * Collects one computer-inventory record from the local Windows machine, then saves it to a file,
 * posts it, or both. VjkYVBqIJs passes the config and its job log to Run. Run takes a HeldMutex
 * keyed by a fixed id so that overlapping runs give up, queries three WMI classes and a PowerShell
 * BitLocker listing, and merges their properties into a single InventoryComputerAnalysisEntry
 * keyed by the config's device_guid. The entry list is serialized to JSON, Base64-wrapped into a
 * payload object alongside host and callback settings, then optionally written to results_path and
 * posted to results_url. Most steps catch and log their own exceptions, so one failed source
 * leaves the rest of the run going.
 */
using ForensicsCollector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Management.Automation;
using System.Threading.Tasks;
using EndPointDataCollector.Collectors;
using System.IO;

namespace EndPointDataCollector
{
    class inventory_computer_analysis : AgentCollector
    {
        /// <summary>
        /// Adapts the collector entry point to Run by creating the job log from the same config;
        /// configPath is not used here.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Run(config, JobLog(config));

        /// <summary>
        /// Set at the start of Run; every later log call in the run goes through this property.
        /// </summary>
        Log Logger { get; set; }
        /// <summary>
        /// Returns true whenever collection gets past the mutex, even if individual queries, the
        /// file write or the POST failed; false only when another run holds the mutex.
        /// </summary>
        public async Task<dynamic> Run(JObject settings, Log logger)
        {

            this.Logger = logger;
            Logger.Add("inventory_computer_analysis started");

            List<InventoryComputerAnalysisEntry> entries = new List<InventoryComputerAnalysisEntry> { };
            List<string> entry_guids = new List<string> { };

            const string appGuid = "forensics_inventory_computer_analysis";
            // The using declaration keeps the mutex object alive until Run returns, so the guard
            // covers the whole collection, file write and POST.
            using var mutex = new HeldMutex(appGuid);
            // WaitOne(1) waits only briefly; a run that cannot get the mutex logs the cancel and
            // returns false without collecting anything.
            if (!mutex.WaitOne(1))
            {
                Logger.Add("canceled. another instance of inventory_computer_analysis running.");
                return false;
            }
            Logger.Add("started collecting");
            // Awaiting a completed task just yields true; it is the value returned at the end
            // regardless of which steps failed.
            dynamic success = await Task.FromResult(true);
            #region cwindows

            ManagementObjectSearcher win32ComputerSystemSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
            ManagementObject win32ComputerSystemManagementObject = null;
            try
            {
                // Only the first Win32_ComputerSystem instance is kept; if the query returns none
                // or throws, the variable stays null.
                ManagementObject managementObject = win32ComputerSystemSearcher.Get().Cast<ManagementObject>().ToList().FirstOrDefault();
                if (managementObject != null)
                {
                    win32ComputerSystemManagementObject = managementObject;
                }

            }
            catch (Exception ex)
            {
                Logger.AddException(ex);
                Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // Get Win32_OperatingSystem
            ManagementObjectSearcher win32OperatingSystemsSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
            ManagementObject win32OperatingSystemManagementObject = null;
            try
            {
                // Same pattern as the computer-system query: first instance or null, errors
                // logged.
                ManagementObject managementObject = win32OperatingSystemsSearcher.Get().Cast<ManagementObject>().ToList().FirstOrDefault();
                if (managementObject != null)
                {
                    win32OperatingSystemManagementObject = managementObject;
                }

            }
            catch (Exception ex)
            {
                Logger.AddException(ex);
                Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // get enclosure
            ManagementObjectSearcher win32EnclosureSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_SystemEnclosure");
            ManagementObject win32EnclosureManagementObject = null;
            try
            {
                // Only the first enclosure is used, so on machines reporting several, the rest are
                // ignored.
                var systemEnclosure = win32EnclosureSearcher.Get().Cast<ManagementObject>().ToList().FirstOrDefault();
                if (systemEnclosure != null)
                {
                    win32EnclosureManagementObject = systemEnclosure;
                }
            }
            catch (Exception ex)
            {
                Logger.AddException(ex);
                Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // Stays null unless some BitLocker output item has VolumeType 0, so the entry can tell
            // "unknown" apart from 0 and 1.
            int? bitlockerStatus = null;
            try
            {
                using PowerShell PowerShellInstance = PowerShell.Create(RunspaceMode.NewRunspace);
                PowerShellInstance.AddCommand("Invoke-Command");
                // Get-BitLockerVolume runs in a fresh runspace wrapped in Invoke-Command; if the
                // cmdlet is unavailable or access is denied, the exception is logged and
                // bitlockerStatus stays null.
                PowerShellInstance.AddParameter("ScriptBlock", ScriptBlock.Create("$(Get-BitLockerVolume);"));
                Collection<PSObject> PSOutput = PowerShellInstance.Invoke();
                foreach (PSObject outputItem in PSOutput.ToList())
                {
                    // Starts at -1 so that a missing property or a failed unboxing cast leaves the
                    // item skipped by the check below.
                    int volumeType = -1;
                    try
                    {
                        var volumeTypeObj = outputItem.GetPropertyValue("VolumeType");
                        if (volumeTypeObj != null)
                        {
                            volumeType = (int)volumeTypeObj;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.AddException(ex);
                        Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // If several items have VolumeType 0, each overwrites bitlockerStatus and the
                    // last one wins.
                    if (volumeType == 0)
                    {
                        // Example: " On " trims and lowercases to "on" and gives 1; "Off", any
                        // other text or null gives 0.
                        string statusString = outputItem.GetStringPropertyValue("ProtectionStatus");
                        // 1 - Encrypted     ProtectionStatus - On(unlocked)
                        // 0 - Not Encrypted ProtectionStatus - Off(locked)
                        bitlockerStatus = statusString?.Trim()?.ToLower() == "on" ? 1 : 0;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.AddException(ex);
                Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);

            }
            #endregion

            // device and hostname both take the local machine name, independent of the WMI Name
            // value below.
            var entry = new InventoryComputerAnalysisEntry();
            entry.device = Environment.MachineName;
            entry.hostname = Environment.MachineName;
            entry.name = win32ComputerSystemManagementObject.GetStringPropertyValue("Name");
            entry.caption = win32ComputerSystemManagementObject.GetStringPropertyValue("Caption");
            entry.description = win32ComputerSystemManagementObject.GetStringPropertyValue("Description");
            entry.status = win32ComputerSystemManagementObject.GetStringPropertyValue("Status");
            entry.dns_hostname = win32ComputerSystemManagementObject.GetStringPropertyValue("DNSHostName");
            entry.domain = win32ComputerSystemManagementObject.GetStringPropertyValue("Domain");
            entry.manufacturer = win32ComputerSystemManagementObject.GetStringPropertyValue("Manufacturer");
            entry.model = win32ComputerSystemManagementObject.GetStringPropertyValue("Model");
            entry.system_type = win32ComputerSystemManagementObject.GetStringPropertyValue("SystemType");
            // Defaults to 0 so that a missing or non-numeric TotalPhysicalMemory string leaves 0;
            // for example "17179869184" parses to that long value.
            entry.total_physical_memory = 0;
            long totalPhysicalMemVal = 0;
            if (long.TryParse(win32ComputerSystemManagementObject.GetStringPropertyValue("TotalPhysicalMemory"), out totalPhysicalMemVal))
            {
                entry.total_physical_memory = totalPhysicalMemVal;
            }
            entry.username = win32ComputerSystemManagementObject.GetStringPropertyValue("UserName");
            entry.bitlocker_status = bitlockerStatus;

            // Only filled when ChassisTypes comes back as a UInt16 array; any other shape leaves
            // the list empty without an error.
            List<int> ChassisTypes = new List<int> { };
            try
            {
                var ChassisTypes_prop = win32EnclosureManagementObject.GetManagementPropertyValue("ChassisTypes");
                if (ChassisTypes_prop != null)
                {
                    if (ChassisTypes_prop is UInt16[])
                    {
                        foreach (var chassis_type in (UInt16[])ChassisTypes_prop)
                        {
                            ChassisTypes.Add(chassis_type);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddException(ex);
                Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // OS fields come from the Win32_OperatingSystem instance picked above.
            entry.os_name = win32OperatingSystemManagementObject.GetStringPropertyValue("Name"); ;
            entry.serial_number = win32OperatingSystemManagementObject.GetStringPropertyValue("SerialNumber");
            entry.version = win32OperatingSystemManagementObject.GetStringPropertyValue("Version");
            entry.build_number = win32OperatingSystemManagementObject.GetStringPropertyValue("BuildNumber");
            entry.codeset = win32OperatingSystemManagementObject.GetStringPropertyValue("CodeSet");
            entry.csd_version = win32OperatingSystemManagementObject.GetStringPropertyValue("CSDVersion");
            // Same parse-or-zero rule as total_physical_memory, applied to FreePhysicalMemory and
            // then FreeSpaceInPagingFiles.
            entry.free_physical_memory = 0;
            long freePhysicalMemVal = 0;

            if (long.TryParse(win32OperatingSystemManagementObject.GetStringPropertyValue("FreePhysicalMemory"), out freePhysicalMemVal))
            {
                entry.free_physical_memory = freePhysicalMemVal;
            }
            entry.free_space_in_paging_files = 0;
            long freeSpaceInPagingFilesVal = 0;
            if (long.TryParse(win32OperatingSystemManagementObject.GetStringPropertyValue("FreeSpaceInPagingFiles"), out freeSpaceInPagingFilesVal))
            {
                entry.free_space_in_paging_files = freeSpaceInPagingFilesVal;
            }

            var lastBootUpTimeStr = win32OperatingSystemManagementObject.GetStringPropertyValue("LastBootUpTime");
            try
            {
                // The WMI datetime string is converted to a DateTime, shifted to UTC and formatted
                // with millisecond precision and a trailing Z; a null or malformed string throws,
                // is logged, and leaves last_boot_time unset.
                entry.last_boot_time = ManagementDateTimeConverter.ToDateTime(lastBootUpTimeStr).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            }
            catch (Exception ex)
            {
                Logger.AddException(ex);
                Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // entry_guid and device_guid both take the config's device_guid, so the entry's
            // identity is the device itself.
            entry.entry_guid = settings["device_guid"].ToString();
            entry.device_guid = settings["device_guid"].ToString();

            // check for duplicate entries. if they are duplicate, skip it
            if (!String.IsNullOrEmpty(entry.device_guid) && !entry_guids.Contains(entry.entry_guid))
            {
                entry_guids.Add(entry.entry_guid);
                entries.Add(entry);
            }

            Logger.Add(string.Format("collected entries: {0}", entries.Count));

            // With no entries the JSON is "[]"; the compact JSON is UTF-8 encoded and Base64
            // stored under "value" in the payload.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(entries, Formatting.None);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
            string enc = Convert.ToBase64String(bytes);
            JObject newSettings = new JObject();
            newSettings.Add("value", enc);
            newSettings.Add("device_id", settings["device_guid"].ToString());

            // ip
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                      .Where(nic => nic != null && nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                      .Select(nic => nic.GetIPProperties().UnicastAddresses)
                      .FirstOrDefault();
            if (addresses != null)
            {
                //internetworkV4 IP
                var ip = addresses.Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).FirstOrDefault()?.Address?.ToString();
            }


            // The host value is copied from settings as a JSON token, so it keeps whatever type it
            // had in the config.
            newSettings.Add("host", settings?["host"]);
            newSettings.Add("inventory", "computer_analysis");
            newSettings.Add("broker_callback_url", settings.GetSettingString("broker_callback_url"));

            var results_path = settings.GetSettingString("results_path");
            var results_url = settings.GetSettingString("results_url");

            // clear out old results
            if (File.Exists(results_path))
            {
                try
                {
                    File.Delete(results_path);
                }
                catch { }
            }

            // overwrite results_path

            if (!String.IsNullOrEmpty(results_path))
            {
                Logger.Add("saving results");
                try
                {
                    var new_path = Environment.ExpandEnvironmentVariables(results_path);
                    // Creates the parent directory chain of the expanded path so that WriteAllText
                    // does not fail on a missing folder.
                    new FileInfo(new_path).Directory.Create();
                    var j = new JObject();
                    try
                    {
                        // The file form holds the entries as a readable JSON array under
                        // "entries", parsed back from the same JSON string that was
                        // Base64-encoded.
                        j.Add("entries", JArray.Parse(json));
                    }
                    catch (Exception ex)
                    {
                        Logger.AddException(ex);
                        Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }


                    // When from_agent is "true" in any case and spacing, the file gets the Base64
                    // payload object instead of the readable entries.
                    if (settings.GetSettingString("from_agent")?.ToString()?.ToLower()?.Trim() == "true")
                    {
                        j = newSettings;
                    }
                    File.WriteAllText(new_path, j.ToString(Formatting.Indented));
                }
                catch (Exception ex)
                {
                    Logger.AddException(ex);
                    Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }


            }
            // send to api to save in db
            if (!String.IsNullOrEmpty(results_url) && entries.Count > 0)
            {
                Logger.Add("sending data");
                try
                {
                    await APIClient.POST(results_url, newSettings);
                }
                catch (Exception ex)
                {
                    Logger.AddException(ex);
                    Logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }


            }
            Logger.Add("inventory_computer_analysis finished");
            return success;
        }
    }
}
