/*
 * Gathers one inventory record about the local Windows computer and writes or sends it as JSON. A
 * named mutex first keeps a second run of the same collection from overlapping. The code then
 * reads the first Win32_ComputerSystem, Win32_OperatingSystem and Win32_SystemEnclosure instances
 * and queries BitLocker through PowerShell. Each source is wrapped in its own try/catch, so one
 * failing source is logged and leaves its fields empty instead of ending the run. The single entry
 * is then hashed into stable and change-tracking ids, serialized, saved to results_path, and
 * posted to results_url.
 */
using ForensicsCollector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using EndPointDataCollector.Collectors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Management.Automation;
using EndPointDataCollector;
using System.DirectoryServices.AccountManagement;

namespace App.ComputerInventory
{
    /// <summary>
    /// Single-shot collector: each call to CollectAsync builds at most one entry, so the entry list
    /// and the duplicate check never hold more than one item.
    /// </summary>
    internal class ComputerAnalysisCollector : CollectorBase
    {
        /// <summary>
        /// Entry point used by the base class; the configPath argument is ignored and the job's log
        /// from JobLog is passed on as the logger.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        /// <summary>
        /// Set at the start of each CollectAsync call and used by every logging step after it, so
        /// it reflects only the most recent run.
        /// </summary>
        private EndPointDataCollector.Log logger;

        /// <summary>
        /// Returns a boxed false when another run holds the mutex, and otherwise a boxed true, even
        /// if individual sources or the save and send steps failed; those failures appear only in
        /// the log.
        /// </summary>
        public async Task<object> CollectAsync(JObject jo, EndPointDataCollector.Log logger)
        {
            this.logger = logger;
            this.logger.Add("inventory_computer_analysis started");
            List<InventoryComputerAnalysisEntry> entries = new List<InventoryComputerAnalysisEntry>();
            List<string> entry_guids = new List<string>();

            string mutexId = string.Format("forensics_{0}", "inventory_computer_analysis");
            // The using declaration releases the mutex when the method returns, so it stays held
            // across the awaits below.
            using var mutex = new HeldMutex(mutexId);
            // Waits only one millisecond, so a concurrent run is cancelled almost at once instead
            // of queuing behind the one holding the mutex.
            if (!mutex.WaitOne(TimeSpan.FromMilliseconds(1)))
            {
                this.logger.Add("Canceled. Another instance of inventory_computer_analysis running.");
                return false;
            }

            this.logger.Add("Started collecting");

            bool success = await Task.FromResult(true);

            // A missing or unparsable "from_agent" value leaves from_agent false, which selects
            // the standalone output format and the plain POST path.
            Boolean.TryParse((String)jo["from_agent"]?.ToString(),out bool from_agent);

            ManagementObjectSearcher computerSystemSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
            ManagementObject computerSystem = null;
            try
            {
                // Only the first instance returned is kept; if the query throws or returns
                // nothing, computerSystem stays null.
                ManagementObject computerSystemFound = computerSystemSearcher.Get().Cast<ManagementObject>().ToList().FirstOrDefault();
                if (computerSystemFound != null)
                {
                    computerSystem = computerSystemFound;
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("Error: " + ex.Message +
                    (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                    "\n\tstack trace: " + ex.StackTrace);
            }

            ManagementObjectSearcher operatingSystemSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
            ManagementObject operatingSystem = null;
            try
            {
                ManagementObject operatingSystemFound = operatingSystemSearcher.Get().Cast<ManagementObject>().ToList().FirstOrDefault();
                if (operatingSystemFound != null)
                {
                    operatingSystem = operatingSystemFound;
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("Error: " + ex.Message +
                    (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                    "\n\tstack trace: " + ex.StackTrace);
            }

            ManagementObjectSearcher systemEnclosureSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_SystemEnclosure");
            ManagementObject systemEnclosure = null;
            try
            {
                ManagementObject systemEnclosureFound = systemEnclosureSearcher.Get().Cast<ManagementObject>().ToList().FirstOrDefault();
                if (systemEnclosureFound != null)
                {
                    systemEnclosure = systemEnclosureFound;
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("Error: " + ex.Message +
                    (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                    "\n\tstack trace: " + ex.StackTrace);
            }

            // Stays null when PowerShell fails or no volume qualifies, so an unknown status can be
            // told apart from a status of 0.
            int? bitlocker_status = null;
            try
            {
                using PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace);
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create("$(Get-BitLockerVolume);"));
                // Every volume returned is examined; if several have VolumeType 0, the last one
                // processed decides the status.
                foreach (PSObject PSResult in ps.Invoke().ToList())
                {
                    // Starts at -1 so that a missing value, or a read or cast that throws, skips
                    // this volume in the check below.
                    int volume_type = -1;
                    try
                    {
                        object volume_type_obj = PowerShellPropertyReader.GetValue(PSResult, "VolumeType");
                        if (volume_type_obj != null)
                        {
                            volume_type = (int)volume_type_obj;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("Error: " + ex.Message +
                            (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                            "\n\tstack trace: " + ex.StackTrace);
                    }
                    if (volume_type == 0)
                    {
                        // Trimming and lowercasing the text means " On " and "ON" both give 1; any
                        // other text, or a null string, gives 0.
                        bitlocker_status = PowerShellPropertyReader.GetString(PSResult, "ProtectionStatus")?.Trim()?.ToLower() == "on" ? 1 : 0;
                    }

                }

            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("Error: " + ex.Message +
                    (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                    "\n\tstack trace: " + ex.StackTrace);
            }

            InventoryComputerAnalysisEntry entry = new InventoryComputerAnalysisEntry();

            // device and hostname both take the local NetBIOS machine name and not a WMI value, so
            // they are filled even when every WMI query failed.
            entry.device = Environment.MachineName;

            entry.hostname = Environment.MachineName;

            entry.name = WmiPropertyReader.GetString(computerSystem, "Name");

            entry.caption = WmiPropertyReader.GetString(computerSystem, "Caption");

            entry.description = WmiPropertyReader.GetString(computerSystem, "Description");

            entry.status = WmiPropertyReader.GetString(computerSystem, "Status");

            entry.dns_hostname = WmiPropertyReader.GetString(computerSystem, "DNSHostName");

            entry.domain = WmiPropertyReader.GetString(computerSystem, "Domain");

            entry.manufacturer = WmiPropertyReader.GetString(computerSystem, "Manufacturer");

            entry.model = WmiPropertyReader.GetString(computerSystem, "Model");

            entry.system_type = WmiPropertyReader.GetString(computerSystem, "SystemType");

            // WMI values are read as strings and parsed, so a missing or non-numeric value keeps
            // 0; for example "17179869184" parses to 17179869184.
            entry.total_physical_memory = 0l;
            long total_physical_memory = 0l;
            if (long.TryParse(WmiPropertyReader.GetString(computerSystem, "TotalPhysicalMemory"), out total_physical_memory))
            {
                entry.total_physical_memory = total_physical_memory;
            }

            entry.username = WmiPropertyReader.GetString(computerSystem, "UserName");

            entry.bitlocker_status = bitlocker_status;

            List<int> chassis_types = new List<int>();
            try
            {
                object systemEnclosureProp_ChassisTypes = WmiPropertyReader.GetValue(systemEnclosure, "ChassisTypes");
                if (systemEnclosureProp_ChassisTypes != null && systemEnclosureProp_ChassisTypes is UInt16[])
                {
                    foreach (UInt16 chassis_type in (UInt16[])systemEnclosureProp_ChassisTypes)
                    {
                        chassis_types.Add((int)chassis_type);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("Error: " + ex.Message +
                    (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                    "\n\tstack trace: " + ex.StackTrace);
            }

            entry.os_name = WmiPropertyReader.GetString(operatingSystem, "Name");

            entry.serial_number = WmiPropertyReader.GetString(operatingSystem, "SerialNumber");

            entry.version = WmiPropertyReader.GetString(operatingSystem, "Version");

            entry.build_number = WmiPropertyReader.GetString(operatingSystem, "BuildNumber");

            entry.codeset = WmiPropertyReader.GetString(operatingSystem, "CodeSet");

            entry.csd_version = WmiPropertyReader.GetString(operatingSystem, "CSDVersion");

            // Same parse-or-zero pattern as total_physical_memory, applied to both free memory
            // counters.
            entry.free_physical_memory = 0l;
            long free_physical_memory = 0l;
            if (long.TryParse(WmiPropertyReader.GetString(operatingSystem, "FreePhysicalMemory"), out free_physical_memory))
            {
                entry.free_physical_memory = free_physical_memory;
            }

            entry.free_space_in_paging_files = 0l;
            long free_space_in_paging_files = 0l;
            if (long.TryParse(WmiPropertyReader.GetString(operatingSystem, "FreeSpaceInPagingFiles"), out free_space_in_paging_files))
            {
                entry.free_space_in_paging_files = free_space_in_paging_files;
            }

            // LastBootUpTime arrives in WMI's DMTF datetime text form and is converted below.
            string last_boot_up_time = WmiPropertyReader.GetString(operatingSystem, "LastBootUpTime");
            try
            {
                // Converted to UTC and written as an ISO-style string with milliseconds and a Z
                // suffix; a null or malformed value makes the converter throw, which is logged and
                // leaves last_boot_time unset.
                entry.last_boot_time = ManagementDateTimeConverter.ToDateTime(last_boot_up_time).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            }
            catch (Exception ex)
            {
                this.logger.AddException(ex);
                this.logger.Add("Error: " + ex.Message +
                    (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                    "\n\tstack trace: " + ex.StackTrace);
            }

            entry.device_guid = jo["asset_guid"].ToString();
            // The stable id hashes the asset guid with the OS name, joined by a "¦¦" separator, so
            // the same device and OS produce the same entry_guid on every run.
            entry.entry_guid = EntryIdGenerator.md5(string.Format("{0}¦¦{1}", jo["asset_guid"], entry.os_name));
            // This second hash adds fields that can change between runs, so a changed status,
            // domain, BitLocker state or OS version gives a new modified_entry_guid while
            // entry_guid stays the same; a null bitlocker_status formats as an empty string.
            entry.modified_entry_guid = EntryIdGenerator.md5(entry.entry_guid + "¦¦" + entry.status + "¦¦" + entry.dns_hostname + "¦¦" + entry.domain + "¦¦" + entry.domain + string.Format("¦¦{0}", entry.bitlocker_status) + "¦¦" + entry.version + "¦¦" + entry.build_number + "¦¦" + entry.codeset + "¦¦" + entry.csd_version);
            // The entry is kept only when the asset guid is non-empty, which in turn decides
            // whether the send step below has anything to send.
            if (!StringChecks.IsNullOrEmpty(entry.device_guid) && !entry_guids.Contains(entry.entry_guid))
            {
                entry_guids.Add(entry.entry_guid);
                entries.Add(entry);
            }

            this.logger.Add(String.Format("Collected entries: {0}", entries.Count));

            string data_json = JsonConvert.SerializeObject(entries, Formatting.None);
            // The JSON text is only Base64-encoded from its UTF-8 bytes; the receiver must decode
            // Base64 and then parse JSON to get the entries back.
            string data_json_compressed = Convert.ToBase64String(Encoding.UTF8.GetBytes(data_json));

            // Envelope shared by the agent-mode file output and both send paths; "host" is null
            // when the config has no ip_address.
            JObject compressed_data = new JObject();
            compressed_data.Add("value", data_json_compressed);
            compressed_data.Add("device_id", jo["asset_guid"].ToString());
            compressed_data.Add("host", jo["ip_address"]?.ToString());
            compressed_data.Add("inventory", "computer_analysis");
            compressed_data.Add("broker_callback_url", JsonFieldReader.JString(jo, "broker_callback_url"));
            string results_path = JsonFieldReader.JString(jo, "results_path");
            string results_url = JsonFieldReader.JString(jo, "results_url");

            // Any earlier results file is removed first, so a failed save below leaves no stale
            // data behind; a failed delete is ignored, and the existence check uses the path
            // before environment variables are expanded.
            if (File.Exists(results_path))
            {
                try
                {
                    File.Delete(results_path);
                }
                catch { }
            }

            if (!StringChecks.IsNullOrEmpty(results_path))
            {
                this.logger.Add("Saving results");
                try
                {              

                    // Variables such as %TEMP% are expanded before the path is used, and the
                    // parent directory is created so that the write below does not fail on a new
                    // folder.
                    string expanded_results_path = Environment.ExpandEnvironmentVariables(results_path);
                    new FileInfo(expanded_results_path).Directory.Create();

                    JObject okdata_json = new JObject();
                    try
                    {
                        // In standalone mode the file holds an object with the entries under
                        // "entries"; if parsing fails, the object is written without that key.
                        okdata_json.Add("entries", JArray.Parse(data_json));
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("Saving error: " + ex.Message +
                            (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                            "\n\tstack trace: " + ex.StackTrace);
                    }

                    //overwrite okdata_json with compressed_data if collecting from agent
                    if (from_agent)
                    {
                        okdata_json = compressed_data;
                    }

                    // Any exception from expansion, directory creation or writing is caught and
                    // logged below, so a failed save does not stop the send step.
                    File.WriteAllText(expanded_results_path, okdata_json.ToString(Formatting.Indented));

                }
                catch (Exception ex)
                {
                    this.logger.AddException(ex);
                    this.logger.Add("Saving error: " + ex.Message +
                        (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                        "\n\tstack trace: " + ex.StackTrace);
                }
            }

            if (!StringChecks.IsNullOrEmpty(results_url))
            {
                // Nothing is sent when the entry was dropped for having an empty asset guid.
                if (entries.Count > 0)
                {
                    this.logger.Add("Sending data");

                    try
                    {
                        if (from_agent)
                        {
                            //call from agent
                            JObject jo_to_collector = new JObject();
                            // Agent mode wraps the envelope in a command object, and the receiver
                            // dispatches on the "cmd" value.
                            jo_to_collector.Add("cmd", "send_data_win_inventory");
                            jo_to_collector.Add("content", compressed_data);


                            ApiResult apiResult = new APIClient(results_url).Call(jo_to_collector);
                            if (!apiResult.Success)
                            {
                                this.logger.Add("Data sending error:");
                                // Logs the result text, falling back to the raw response and then
                                // to an empty string, so an error with no body still logs a line.
                                this.logger.Add(apiResult.Result ?? apiResult.Raw ?? "");
                            }
                            else
                            {
                                this.logger.Add(String.Format("Data was sent including entries: {0}", entries.Count));
                            }
                        }
                        else
                        {
                            //call from standalone collector
                            JToken resp = await ForensicsCollector.APIClient.POST(results_url, compressed_data);
                            if (resp != null)
                            {
                                this.logger.Add(String.Format("Data was sent including entries: {0}", entries.Count));
                            }
                        }                            
                    }
                    catch (Exception ex)
                    {
                        this.logger.AddException(ex);
                        this.logger.Add("Data sending error: " + ex.Message +
                            (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") +
                            "\n\tstack trace: " + ex.StackTrace);
                    }

                }
                else
                {
                    this.logger.Add("There is no logs found to be sent. Data sending skipped.");
                }

            }
            else
            {
                this.logger.Add("Setting results_url not found. Data sending skipped");
            }

            this.logger.Add("inventory_computer_analysis finished");

            return success;
        }
    }
}
