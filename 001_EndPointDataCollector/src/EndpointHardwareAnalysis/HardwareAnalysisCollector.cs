/*
 * Gathers a hardware inventory of a Windows endpoint by running PowerShell commands and turning
 * their JSON output into entries tagged with the request's asset_guid, hostname and ip_address.
 * CollectHardwareAsync runs four sections in a fixed order: volumes, a system summary,
 * non-Microsoft drivers, then USB devices. Each section has its own try, so a failure in one does
 * not stop the next, and the summary reads the volume entries built earlier to fill in system
 * drive sizes. Every section hands its entries to SendData, which posts them in batches when the
 * request came from an agent and writes them as a JSON file under results_folder_path. For the
 * summary and USB sections, the file from the previous run is first read back, passed with the new
 * entries to ChangeTracker.Track, and deleted. The fields log, results_url and from_agent are set
 * at the start of CollectHardwareAsync and read by SendData and RunPowershellCommand, so those
 * only work after it has begun.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EndPointDataCollector;
using ForensicsCollector;
using EndPointThreatAnalysis.Helpers;
using TrackedMetric = InventoryModel.InventoryCategory;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace EndpointHardwareAnalysis
{
    /// <summary>
    /// State lives in fields that CollectHardwareAsync overwrites on each call, so SendData and
    /// RunPowershellCommand always read whatever the latest call set.
    /// </summary>
    class HardwareAnalysisCollector : CollectorBase
    {
        /// <summary>
        /// Assigned at the start of CollectHardwareAsync; SendData and RunPowershellCommand write
        /// to it with no null check, so they depend on that assignment having happened.
        /// </summary>
        Log log;
        /// <summary>
        /// Target of SendData's POSTs, and also copied into each ChangeTracker context object; null
        /// when the request has no results_url.
        /// </summary>
        string results_url;        
        /// <summary>
        /// When false, SendData skips posting entirely and only saves entries to file.
        /// </summary>
        bool from_agent = false;

        /// <summary>
        /// Passes the incoming config through as the request, together with the log that JobLog
        /// returns for it.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectHardwareAsync(config, JobLog(config));

        /// <summary>
        /// Returns boxed values of different types: false when the mutex is busy, 0 when asset_guid
        /// is missing, otherwise script_run_status. Request keys read are asset_guid, results_url,
        /// results_folder_path, hostname, ip_address, from_agent and
        /// activity_tracking_excluded_values.
        /// </summary>
        public async Task<object> CollectHardwareAsync(JObject request, Log logger)
        {
            // Set logger object
            log = logger;
            log.Add("Hardware analysis collector started");
            bool script_run_status = false;
            // Every run passes this same name to HeldMutex, which is what lets the wait below
            // notice another running instance.
            string mutex_name = "forensics_windows_hardware_analysis";

            using (HeldMutex mutex = new HeldMutex(mutex_name))
            {
                // Waits at most 1000 ms; if the wait fails, the run ends before any data is read
                // or any file is touched.
                if (!mutex.WaitOne(1000, false))
                {
                    log.Add("Canceled. Another instance of hardware analysis is running.");
                    return false;
                }

                // Set to true here, before any section runs, and not changed afterwards, so a run
                // that passes the guard checks returns true even when every section only logs
                // errors.
                script_run_status = await Task.FromResult(true);
                string asset_guid = request["asset_guid"]?.ToString();
                                
                // The run stops here before the cleanup call below and before any command runs;
                // asset_guid is copied into every entry and ends every entry_guid seed.
                if (StringChecks.IsNullOrEmpty(asset_guid))
                {
                    log.Add("asset_guid is empty or null. Terminating.");
                    return 0;
                }

                // Delete old collected data
                AnalysisHelpers.DeleteOldCollectedData(log);

                results_url = request["results_url"]?.ToString();

                string results_folder_path = request["results_folder_path"]?.ToString();
                string hostname = request["hostname"]?.ToString();
                string ip_address = request["ip_address"]?.ToString();
                // TryParse leaves from_agent false when the value is missing or is not
                // "true"/"false" text; case is ignored.
                bool.TryParse(request["from_agent"]?.ToString(), out from_agent);
                JArray activity_tracking_excluded_values = new JArray();
                try
                {
                    // A missing key or a value that is not a JSON array makes the as-cast give
                    // null, which is replaced by an empty array so the trackers always receive a
                    // list.
                    activity_tracking_excluded_values = request["activity_tracking_excluded_values"] as JArray;
                    if (activity_tracking_excluded_values == null)
                    {
                        activity_tracking_excluded_values = new JArray();
                    }
                }
                catch
                {

                }

                #region asset_hardware_disk_drives
                log.Add("Collecting asset_hardware_disk_drives data...");

                JArray asset_hardware_disk_drives_entries = new JArray();
                try
                {
                    // do { } while (false) runs once and lets break jump past the rest of the
                    // section, so a command error skips the old-file deletion and SendData.
                    do
                    {
                        // Get-Volume returns volumes with and without a drive letter; Size and
                        // SizeRemaining come back in bytes.
                        JObject temp_result = RunPowershellCommand("Get-Volume | Select-Object DriveLetter, FileSystemLabel, FileSystemType, DriveType, HealthStatus, OperationalStatus, SizeRemaining, Size | ConvertTo-Json");
                        // An "error" key means the command threw or wrote to the error stream; the
                        // section then sends and saves nothing, and any earlier results file stays
                        // as it was.
                        if (temp_result.ContainsKey("error"))
                        {
                            log.Add(String.Format("Error occurred while getting hardware disk drives. Error: \"{0}\"", temp_result["error"]));
                            break;
                        }
                        else
                        {
                            JArray temp_result_array = new JArray();
                            try
                            {
                                // ConvertTo-Json emits a single object, not an array, when exactly
                                // one volume is returned; it is read as a list of one. When the
                                // command produces no output, "result" is absent and ToString on
                                // null throws into the catch.
                                JToken parsed_result = JToken.Parse(temp_result["result"].ToString());
                                temp_result_array = parsed_result as JArray ?? new JArray(parsed_result);
                            }
                            catch (Exception ex)
                            {
                                log.AddException(ex);
                                log.Add(string.Format("Error occurred while parsing hardware disk drives results: {0}{1}{2}{3}",
                                    ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                // A parse failure leaves an empty array, so the count logged next
                                // is 0 and SendData receives nothing.
                                temp_result_array = new JArray();
                            }

                            // Counts every parsed volume, including those without a letter that
                            // the loop skips.
                            log.Add(String.Format("{0} disk drive found.", temp_result_array.Count));
                            
                            foreach (var result_item in temp_result_array)
                            {
                                // Volumes with a null DriveLetter are dropped, so every kept entry
                                // has a letter the summary section can match against.
                                if (result_item["DriveLetter"].Value<string>() == null)
                                {
                                    continue;
                                }
                                JObject asset_hardware_disk_drives_entry = new JObject();                                                        
                                asset_hardware_disk_drives_entry.Add("asset_guid", asset_guid);
                                asset_hardware_disk_drives_entry.Add("hostname", hostname);
                                asset_hardware_disk_drives_entry.Add("ip_address", ip_address);
                                asset_hardware_disk_drives_entry.Add("drive_letter", result_item["DriveLetter"]);
                                asset_hardware_disk_drives_entry.Add("file_system_label", result_item["FileSystemLabel"]);
                                asset_hardware_disk_drives_entry.Add("file_system_type", result_item["FileSystemType"]);
                                asset_hardware_disk_drives_entry.Add("drive_type", result_item["DriveType"]);
                                asset_hardware_disk_drives_entry.Add("health_status", result_item["HealthStatus"]);
                                asset_hardware_disk_drives_entry.Add("operational_status", result_item["OperationalStatus"]);
                                // A missing or non-numeric Size leaves size at 0. Integer division
                                // truncates: 5368709120 bytes / 1024 / 1024 = 5120 MB, and 1572864
                                // bytes (1.5 MB) becomes 1.
                                long.TryParse(result_item["Size"]?.ToString(), out long size);
                                asset_hardware_disk_drives_entry.Add("total_drive_size_mb", size / 1024 / 1024);
                                long.TryParse(result_item["SizeRemaining"]?.ToString(), out long size_remaining);
                                asset_hardware_disk_drives_entry.Add("available_drive_size_mb", size_remaining / 1024 / 1024);

                                // The seed joins letter, label and file system type, each followed
                                // by an underscore, then the asset_guid, e.g. "C_OS_NTFS_" plus
                                // the guid; a null label formats as empty text, giving "C__NTFS_"
                                // plus the guid.
                                string entry_guid = EntryIdentity.CreateEntryGuid(
                                    string.Format("{0}_", asset_hardware_disk_drives_entry["drive_letter"]) +
                                    string.Format("{0}_", asset_hardware_disk_drives_entry["file_system_label"]) +
                                    string.Format("{0}_", asset_hardware_disk_drives_entry["file_system_type"]) +
                                    asset_guid);

                                asset_hardware_disk_drives_entry.Add("entry_guid", entry_guid);
                                asset_hardware_disk_drives_entries.Add(asset_hardware_disk_drives_entry);
                            }
                        }

                        // Delete previous results
                        string asset_hardware_disk_drives_entries_output_file_path_tmp = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_Disk_Drive_Results.txt");
                        // Removed before sending because SendData writes a new file only when
                        // there is at least one entry; with no lettered volumes the file ends up
                        // absent rather than stale.
                        if (System.IO.File.Exists(asset_hardware_disk_drives_entries_output_file_path_tmp))
                        {
                            try
                            {
                                System.IO.File.Delete(asset_hardware_disk_drives_entries_output_file_path_tmp);
                            }
                            catch { }
                        }
                        await SendData(asset_hardware_disk_drives_entries, "send_data_asset_hardware_disk_drives_results", "asset_hardware_disk_drives", asset_hardware_disk_drives_entries_output_file_path_tmp);

                    } while (false);
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add(string.Format("Error occurred while getting disk drives results: {0}{1}{2}{3}",
                        ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                }
                #endregion

                #region asset_hardware_summary
                log.Add("Collecting asset_hardware_summary data...");

                // Declared outside the loop so the summary entry can embed it; it stays empty when
                // the query errors, returns nothing or cannot be parsed.
                JArray problem_devices = new JArray();
                try
                {
                    do
                    {
                        // Lists Plug and Play devices whose ConfigManagerErrorCode is not 0, i.e.
                        // devices Windows reports a configuration problem for.
                        string command = "Get-WmiObject -Class Win32_PnPEntity | Where-Object { $_.ConfigManagerErrorCode -ne 0 } | Select-Object Name, Manufacturer, Caption | ConvertTo-Json";
                        JObject temp_result = RunPowershellCommand(command);

                        // Unlike the other sections, an error here only ends this inner loop; the
                        // summary below is still built, with an empty problem_devices list.
                        if (temp_result.ContainsKey("error"))
                        {
                            log.Add(String.Format("Error occurred while getting problem devices. Error: \"{0}\"", temp_result["error"]));
                            break;
                        }
                        else
                        {
                            try
                            {
                                // No output means no device reports a ConfigManagerErrorCode, so
                                // problem_devices stays empty. A single problem device produces
                                // one object from ConvertTo-Json, which is read as a list of one.
                                if (temp_result["result"] != null)
                                {
                                    JToken parsed_result = JToken.Parse(temp_result["result"].ToString());
                                    problem_devices = parsed_result as JArray ?? new JArray(parsed_result);
                                }
                            }
                            catch (Exception ex)
                            {
                                log.AddException(ex);
                                log.Add(string.Format("Error occurred while parsing problem devices results: {0}{1}{2}{3}",
                                    ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                problem_devices = new JArray();
                            }

                        }
                    } while (false);

                    JArray asset_hardware_summary_entries = new JArray();
                    do
                    {
                        // systeminfo prints one CSV row with no header; ConvertFrom-Csv names its
                        // columns "0" through "32", so the row becomes one JSON object whose
                        // fields are read below by column position.
                        string command = "systeminfo.exe /FO csv /NH |ConvertFrom-Csv -Header (0..32|%{\"$_\"}) | ConvertTo-Json";
                        JObject temp_result = RunPowershellCommand(command);

                        // Breaking out here skips tracking and SendData, so the previous run's
                        // summary file stays in place for the next comparison.
                        if (temp_result.ContainsKey("error"))
                        {
                            log.Add(String.Format("Error occurred while getting system info. Error: \"{0}\"", temp_result["error"]));
                            break;
                        }
                        else
                        {
                            // Starts as an empty object, so a parse failure leaves an object with
                            // no columns rather than null.
                            JObject temp_result_object = new JObject();
                            try
                            {
                                temp_result_object = JObject.Parse(temp_result["result"].ToString());
                            }
                            catch (Exception ex)
                            {
                                log.AddException(ex);
                                log.Add(string.Format("Error occurred while parsing system info results: {0}{1}{2}{3}",
                                    ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                            }

                            if (temp_result_object != null)
                            {
                                // Matches the first run of digits; used to pull the number out of
                                // the memory columns.
                                var adjust_pattern = new Regex(@"\d+");

                                JObject asset_hardware_summary_entry = new JObject();
                                {
                                    if (temp_result_object != null)
                                    {
                                        asset_hardware_summary_entry.Add("asset_guid", asset_guid);
                                        asset_hardware_summary_entry.Add("hostname", hostname);
                                        asset_hardware_summary_entry.Add("ip_address", ip_address);
                                        asset_hardware_summary_entry.Add("os_name", temp_result_object["1"]);
                                        asset_hardware_summary_entry.Add("os_version", temp_result_object["2"]);
                                        asset_hardware_summary_entry.Add("cpu", temp_result_object["14"]);
                                        asset_hardware_summary_entry.Add("os_manufacturer", temp_result_object["3"]);
                                        asset_hardware_summary_entry.Add("system_manufacturer", temp_result_object["11"]);
                                        // Dots and commas are removed first so a grouped number
                                        // stays one run of digits: "16,250 MB" becomes "16250 MB"
                                        // and the match is "16250", where otherwise only "16"
                                        // would match. The value is stored as a string.
                                        asset_hardware_summary_entry.Add("installed_physical_memory_mb", adjust_pattern.Match(temp_result_object["22"]?.ToString().Replace(".", "").Replace(",", "")).Value);
                                        asset_hardware_summary_entry.Add("available_physical_memory_mb", adjust_pattern.Match(temp_result_object["23"]?.ToString().Replace(".", "").Replace(",", "")).Value);
                                        // Stored as the JSON text of the array, not as a nested
                                        // array.
                                        asset_hardware_summary_entry.Add("problem_devices", problem_devices.ToString());
                                        // Column 16 holds a path; the text before the first colon
                                        // is taken as the drive letter, e.g. "C:\Windows" gives
                                        // "C", which must equal a drive_letter from the volume
                                        // section.
                                        var drive_letter = temp_result_object["16"].ToString().Split(':')[0];
                                        // Reads the volume entries built in the first section, so
                                        // the summary depends on that section having run earlier
                                        // in this method; if it failed or no letter matches, the
                                        // else branch applies.
                                        var drive_info = asset_hardware_disk_drives_entries.Where(x => x["drive_letter"] != null && x["drive_letter"].ToString().Equals(drive_letter)).FirstOrDefault();
                                        if (drive_info != null)
                                        {
                                            asset_hardware_summary_entry.Add("total_system_drive_size_mb", drive_info["total_drive_size_mb"]);
                                            asset_hardware_summary_entry.Add("available_system_drive_size_mb", drive_info["available_drive_size_mb"]);
                                        }
                                        else
                                        {
                                            Console.WriteLine("system_drive info could not found.");
                                            // Zeros are written rather than leaving the keys out,
                                            // so every summary entry carries both size fields.
                                            asset_hardware_summary_entry.Add("total_system_drive_size_mb", 0);
                                            asset_hardware_summary_entry.Add("available_system_drive_size_mb", 0);
                                        }

                                        // Seeded from OS name, OS version and CPU plus asset_guid,
                                        // so the seed changes only when one of those changes, not
                                        // when memory or disk sizes do.
                                        string entry_guid = EntryIdentity.CreateEntryGuid(
                                            string.Format("{0}_", asset_hardware_summary_entry["os_name"]) +
                                            string.Format("{0}_", asset_hardware_summary_entry["os_version"]) +
                                            string.Format("{0}_", asset_hardware_summary_entry["cpu"]) +
                                            asset_guid);

                                        asset_hardware_summary_entry.Add("entry_guid", entry_guid);

                                        asset_hardware_summary_entries.Add(asset_hardware_summary_entry);
                                    }
                                }

                                #region csv physical memory, total disk size
                                // Output path handed to the tracker as results_path; it is
                                // separate from the summary results file that is read and then
                                // rewritten.
                                var physical_memory_tracking_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_Physical_Memory_Tracking.txt");
                                {
                                    // This is the same path the SendData call after this block
                                    // writes, so what is read here is the previous run's summary;
                                    // on a first run the file is absent and no tracking happens.
                                    var old_asset_hardware_summary_entries_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_System_Info_Results.txt");
                                    if (System.IO.File.Exists(old_asset_hardware_summary_entries_file_path))
                                    {
                                        JArray old_asset_hardware_summary_entries = new JArray();
                                        try
                                        {
                                            // On a parse failure the empty array from the line
                                            // above is kept, so tracking still runs, against an
                                            // empty baseline.
                                            old_asset_hardware_summary_entries = JArray.Parse(System.IO.File.ReadAllText(old_asset_hardware_summary_entries_file_path));
                                        }
                                        catch (Exception ex)
                                        {
                                            log.AddException(ex);
                                            log.Add(string.Format("Error occurred while parsing old system info results: {0}{1}{2}{3}",
                                                ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                        }

                                        if (old_asset_hardware_summary_entries != null)
                                        {
                                            // Gives the tracker the run context: asset identity,
                                            // where to send (results_url), where to write
                                            // (results_path) and whether the run came from an
                                            // agent.
                                            JObject csv_summary_entry = new JObject();
                                            csv_summary_entry.Add("asset_guid", asset_guid);
                                            csv_summary_entry.Add("hostname", hostname);
                                            csv_summary_entry.Add("ip_address", ip_address);
                                            csv_summary_entry.Add("results_url", results_url);
                                            csv_summary_entry.Add("results_path", physical_memory_tracking_file_path);
                                            csv_summary_entry.Add("agent", from_agent);

                                            // activity_tracking_excluded_values is passed on as
                                            // received from the request.
                                            ChangeTracker asset_hardware_summary_tracker = new ChangeTracker(log, csv_summary_entry, activity_tracking_excluded_values);
                                            // Memory and total disk size are compared against the
                                            // previous run's summary by one tracker: each call
                                            // sends its own change events, and the tracking file
                                            // keeps the events of both.
                                            await asset_hardware_summary_tracker.Track(TrackedMetric.Physical_Memory, old_asset_hardware_summary_entries, asset_hardware_summary_entries);
                                            await asset_hardware_summary_tracker.Track(TrackedMetric.Total_Disk_Size, old_asset_hardware_summary_entries, asset_hardware_summary_entries);
                                        }

                                        // Delete old asset_hardware_summary results
                                        try
                                        {
                                            // Deleted after tracking and before the new file is
                                            // written; if SendData later fails to save, no
                                            // baseline remains for the next run.
                                            System.IO.File.Delete(old_asset_hardware_summary_entries_file_path);
                                        }
                                        catch { }
                                    }
                                }
                                #endregion
                            }
                        }

                        string asset_hardware_summary_entries_output_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_System_Info_Results.txt");
                        // Reached even when the systeminfo output could not be parsed, since only
                        // a command error breaks out of this loop.
                        await SendData(asset_hardware_summary_entries, "send_data_asset_hardware_summary_results", "asset_hardware_summary", asset_hardware_summary_entries_output_file_path);

                    } while (false);
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add(string.Format("Error occurred while getting hardware summary results: {0}{1}{2}{3}",
                        ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                }
                #endregion

                #region asset_software_system_drivers
                log.Add("Collecting asset_software_system_drivers data...");

                JArray asset_software_system_driver_entries = new JArray();
                try
                {
                    do
                    {
                        // -All includes the default inbox drivers as well as third-party ones;
                        // Microsoft-provided entries are filtered out below.
                        JObject temp_result = RunPowershellCommand("Get-WindowsDriver –Online -All | ConvertTo-Json");

                        if (temp_result.ContainsKey("error"))
                        {
                            log.Add(String.Format("Error occurred while getting drivers. Error: \"{0}\"", temp_result["error"]));
                            break;
                        }
                        else
                        {
                            JArray temp_result_array = new JArray();

                            try
                            {
                                JToken parsed_result = JToken.Parse(temp_result["result"].ToString());
                                temp_result_array = parsed_result as JArray ?? new JArray(parsed_result);
                            }
                            catch (Exception ex)
                            {
                                log.AddException(ex);
                                log.Add(string.Format("Error occurred while parsing driver results: {0}{1}{2}{3}",
                                    ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                temp_result_array = new JArray();
                            }

                            // Counts every driver returned, before the Microsoft filter is
                            // applied.
                            log.Add(String.Format("{0} drivers found.", temp_result_array.Count));

                            foreach (var result_item in temp_result_array)
                            {
                                // Only an exact, case-sensitive "Microsoft" provider is skipped;
                                // any other spelling, or a missing ProviderName, is kept.
                                if (result_item["ProviderName"]?.ToString().Equals("Microsoft") == true)
                                {
                                    continue;
                                }

                                JObject asset_software_system_driver_entry = new JObject();
                                {
                                    asset_software_system_driver_entry.Add("asset_guid", asset_guid);
                                    asset_software_system_driver_entry.Add("hostname", hostname);
                                    asset_software_system_driver_entry.Add("ip_address", ip_address);
                                    asset_software_system_driver_entry.Add("name", result_item["Driver"]);
                                    asset_software_system_driver_entry.Add("description", result_item["ClassDescription"]);
                                    asset_software_system_driver_entry.Add("file_path", result_item["OriginalFileName"]);
                                    asset_software_system_driver_entry.Add("provider_name", result_item["ProviderName"]);
                                    // The same OriginalFileName path is hashed three times, once
                                    // per algorithm.
                                    asset_software_system_driver_entry.Add("hash_md5", AnalysisHelpers.ComputeFileHash(result_item["OriginalFileName"]?.ToString(), FileHashType.MD5));
                                    asset_software_system_driver_entry.Add("hash_sha1", AnalysisHelpers.ComputeFileHash(result_item["OriginalFileName"]?.ToString(), FileHashType.SHA1));
                                    asset_software_system_driver_entry.Add("hash_sha256", AnalysisHelpers.ComputeFileHash(result_item["OriginalFileName"]?.ToString(), FileHashType.SHA256));

                                    // The seed uses the SHA-256 value and class description rather
                                    // than the driver name, so two drivers with identical file
                                    // content and class get the same seed.
                                    string entry_guid = EntryIdentity.CreateEntryGuid(
                                        string.Format("{0}_", asset_software_system_driver_entry["hash_sha256"]) +
                                        string.Format("{0}_", asset_software_system_driver_entry["description"]) +
                                        asset_guid);

                                    asset_software_system_driver_entry.Add("entry_guid", entry_guid);

                                    asset_software_system_driver_entries.Add(asset_software_system_driver_entry);
                                }
                            }
                        }

                        // Drivers have no change tracking and no deletion before this write, so
                        // when no non-Microsoft driver is found SendData writes nothing and the
                        // previous run's file remains.
                        string asset_software_system_driver_entries_output_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_System_Driver_Results.txt");
                        await SendData(asset_software_system_driver_entries, "send_data_asset_software_system_drivers_results", "asset_software_system_drivers", asset_software_system_driver_entries_output_file_path);

                    } while (false);
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add(string.Format("Error occurred while getting system drivers results: {0}{1}{2}{3}",
                        ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                }
                #endregion

                #region asset_hardware_usb_devices
                log.Add("Collecting asset_hardware_usb_devices data...");

                JArray asset_hardware_usb_devices_entries = new JArray();
                try
                {
                    do
                    {
                        string command = "Get-PnpDevice | Where-Object {$_.Class -eq 'USB'} | Select-Object Name, Manufacturer, FriendlyName, PNPDeviceID, Description | ConvertTo-Json";
                        JObject temp_result = RunPowershellCommand(command);

                        // Breaking out here skips tracking and SendData, so the previous USB
                        // results file is kept.
                        if (temp_result.ContainsKey("error"))
                        {
                            log.Add(String.Format("Error occurred while getting usb devices. Error: \"{0}\"", temp_result["error"]));
                            break;
                        }
                        else
                        {
                            JArray temp_result_array = new JArray();

                            try
                            {
                                // When no USB device is present, "result" is absent and ToString
                                // on null throws into the catch below, leaving an empty array.
                                JToken parsed_result = JToken.Parse(temp_result["result"].ToString());
                                // A single device comes back from ConvertTo-Json as one object and
                                // is wrapped as a list of one.
                                temp_result_array = parsed_result as JArray ?? new JArray(parsed_result);
                            }
                            catch (Exception ex)
                            {
                                log.AddException(ex);
                                log.Add(string.Format("Error occurred while parsing usb devices results: {0}{1}{2}{3}",
                                    ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                temp_result_array = new JArray();
                            }

                            log.Add(String.Format("{0} usb devices found.", temp_result_array.Count));

                            foreach (var result_item in temp_result_array)
                            {
                                JObject asset_hardware_usb_devices_entry = new JObject();
                                {
                                    asset_hardware_usb_devices_entry.Add("asset_guid", asset_guid);
                                    asset_hardware_usb_devices_entry.Add("hostname", hostname);
                                    asset_hardware_usb_devices_entry.Add("ip_address", ip_address);
                                    asset_hardware_usb_devices_entry.Add("device", result_item["Name"]);
                                    asset_hardware_usb_devices_entry.Add("pnp_device_id", result_item["PNPDeviceID"]);

                                    // Seeded from the device name and PnP device ID, each followed
                                    // by an underscore, then the asset_guid.
                                    string entry_guid = EntryIdentity.CreateEntryGuid(
                                        string.Format("{0}_", asset_hardware_usb_devices_entry["device"]) +
                                        string.Format("{0}_", asset_hardware_usb_devices_entry["pnp_device_id"]) +
                                        asset_guid);

                                    asset_hardware_usb_devices_entry.Add("entry_guid", entry_guid);

                                    asset_hardware_usb_devices_entries.Add(asset_hardware_usb_devices_entry);
                                }
                            }

                            #region csv usb device
                            var asset_usb_tracking_output_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_USB_Devices_Tracking.txt");
                            {
                                // Same file the SendData call below writes, so this is the
                                // previous run's list; it is read, tracked and deleted in that
                                // order.
                                var old_asset_hardware_usb_devices_entries_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_USB_Device_Results.txt");
                                if (System.IO.File.Exists(old_asset_hardware_usb_devices_entries_file_path))
                                {
                                    JArray old_asset_hardware_usb_devices_entries = new JArray();
                                    try
                                    {
                                        old_asset_hardware_usb_devices_entries = JArray.Parse(System.IO.File.ReadAllText(old_asset_hardware_usb_devices_entries_file_path));
                                    }
                                    catch (Exception ex)
                                    {
                                        log.AddException(ex);
                                        log.Add(string.Format("Error occurred while parsing old system driver results: {0}{1}{2}{3}",
                                            ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                    }

                                    if (old_asset_hardware_usb_devices_entries != null)
                                    {
                                        JObject csv_entry = new JObject();

                                        csv_entry.Add("asset_guid", asset_guid);
                                        csv_entry.Add("hostname", hostname);
                                        csv_entry.Add("ip_address", ip_address);
                                        csv_entry.Add("results_url", results_url);
                                        csv_entry.Add("results_path", asset_usb_tracking_output_file_path);
                                        csv_entry.Add("agent", from_agent);

                                        ChangeTracker usb_device_tracker = new ChangeTracker(log, csv_entry, activity_tracking_excluded_values);
                                        // Only USB_Device is tracked here; when this run found no
                                        // devices, the new list passed in is empty.
                                        await usb_device_tracker.Track(TrackedMetric.USB_Device, old_asset_hardware_usb_devices_entries, asset_hardware_usb_devices_entries);
                                    }

                                    // Delete old asset_hardware_usb_devices results
                                    try
                                    {
                                        // If this run found no devices, SendData writes no file
                                        // after this deletion, so the next run has no baseline and
                                        // skips tracking.
                                        System.IO.File.Delete(old_asset_hardware_usb_devices_entries_file_path);
                                    }
                                    catch { }
                                }
                            }
                            #endregion
                        }

                        string asset_hardware_usb_devices_entries_output_file_path = System.IO.Path.Combine(results_folder_path, "Hardware_Analysis_USB_Device_Results.txt");
                        await SendData(asset_hardware_usb_devices_entries, "send_data_asset_hardware_usb_devices_results", "asset_hardware_usb_devices", asset_hardware_usb_devices_entries_output_file_path);

                    } while (false);
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add(string.Format("Error occurred while getting usb devices results: {0}{1}{2}{3}",
                        ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                }
                #endregion              
            }

            // Reached after all four sections, whatever each one logged; the mutex object was
            // disposed at the end of the using block above.
            log.Add("Hardware analysis finished");
            return script_run_status;
        }

        /// <summary>
        /// Does nothing when ja_entries is empty: no POST and no file write, so an existing file at
        /// file_path_to_save is left as it is. Every entry must be a JObject; any other token makes
        /// the cast throw, and the outer catch ends the call with nothing sent or saved.
        /// </summary>
        private async Task SendData(JArray ja_entries, string command, string data_type, string file_path_to_save)
        {
            log.Add(string.Format("SendData -> Sending collected data for: {0}...", data_type));
            try
            {
                if (ja_entries.Count > 0)
                {
                    // Entries are split into lists of 100: 250 entries become 100, 100 and 50, the
                    // last partial list being added after the loop.
                    int item_count_per_post = 100;
                    List<List<JObject>> jo_entries_list = new List<List<JObject>>();
                    List<JObject> jo_temp_entries = new List<JObject>();
                    foreach (var ja_entries_entry in ja_entries)
                    {
                        jo_temp_entries.Add((JObject)ja_entries_entry);

                        if (jo_temp_entries.Count >= item_count_per_post)
                        {
                            jo_entries_list.Add(jo_temp_entries);
                            jo_temp_entries = new List<JObject>();
                        }
                    }
                    if (jo_temp_entries.Count > 0)
                    {
                        jo_entries_list.Add(jo_temp_entries);
                    }

                    // Only agent runs post; otherwise the loop below writes one log line per batch
                    // and sends nothing.
                    if (from_agent)
                    {
                        foreach (var jo_entries in jo_entries_list)
                        {
                            {
                                JObject send_entries_object = new JObject();
                                {
                                    send_entries_object.Add("cmd", command);
                                    // Each POST carries the section's command name as "cmd" and
                                    // one batch as "entries".
                                    send_entries_object.Add("entries", new JArray(jo_entries));
                                }

                                // A failed batch is logged and the loop moves on, so later batches
                                // are still sent and the file is still written.
                                try
                                {
                                    await APIClient.POST(results_url, send_entries_object);
                                    log.Add(string.Format("SendData -> Sent entries: {0}", jo_entries.Count));
                                }
                                catch (Exception ex)
                                {
                                    log.AddException(ex);
                                    log.Add(string.Format("SendData -> Error on sending data: {0}{1}{2}{3}",
                                        ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                                }
                            }
                            log.Add(string.Format("SendData -> Data sending completed"));
                        }
                    }
                    else
                    {
                        foreach (var jo_entries in jo_entries_list)
                        {
                            log.Add(string.Format("SendData -> Data sending completed"));
                        }
                    }

                    // The file receives all entries as one indented array, not as batches, and
                    // WriteAllText replaces any earlier content.
                    if (!StringChecks.IsNullOrEmpty(file_path_to_save))
                    {
                        log.Add("SendData -> Saving entries...");
                        try
                        {
                            var file_info = new FileInfo(file_path_to_save);
                            // Creates the folder when it is missing, so saving into a new results
                            // folder works.
                            file_info.Directory.Create();
                            System.IO.File.WriteAllText(file_path_to_save, new JArray(ja_entries).ToString(Formatting.Indented));
                            log.Add(string.Format("SendData -> Saved entries: {0}", ja_entries.Count));
                        }
                        catch (Exception ex)
                        {
                            log.AddException(ex);
                            log.Add(string.Format("SendData -> Error on saving entries: {0}{1}{2}{3}",
                                ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
                        }
                    }
                    else
                    {
                        log.Add("SendData -> Setting file_path_to_save not found. Data saving skipped.");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Add("SendData -> SendData error:");
                log.Add(string.Format("{0}{1}{2}{3}",
                   ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
            }
        }

        // Functions
        JObject RunPowershellCommand(string script)
        {
            // Callers see an "error" key, a "result" key, or neither when the script succeeded
            // with no output; each section checks "error" first.
            JObject result = new JObject();

            try
            {
                if (StringChecks.IsNullOrEmpty(script))
                {
                    log.Add("script is null or empty!");
                    result.Add("error", "script is null or empty!");

                    return result;
                }

                log.Add("script to run: \"" + script + "\"");
                // Each call creates a fresh runspace and disposes it afterwards, so nothing set by
                // one command carries into the next.
                using (var PowerShell = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace))
                {
                    PowerShell.AddScript(script);

                    // Invoke runs the script synchronously; non-terminating errors go to
                    // Streams.Error instead of throwing.
                    var temp_results = PowerShell.Invoke().ToList();
                    string errors = null;

                    // Errors take precedence over output: if any error was recorded, whatever
                    // output came back is dropped and the caller sees only "error".
                    if (PowerShell.HadErrors)
                    {
                        log.Add("script executed with errors.");

                        foreach (var item in PowerShell.Streams.Error.ToList())
                        {
                            log.AddException(item.Exception);
                            log.Add(string.Format("RunPowershellCommand: error: {0}{1}{2}{3}",
                                item.Exception.Message, item.Exception.InnerException != null ? "\n\tinner message: " + item.Exception.InnerException.Message : "", "\n\tstack trace: ", item.Exception.StackTrace));
                            // errors starts as null, which C# string concatenation treats as
                            // empty, so the first message starts the text; each message ends with
                            // a newline.
                            errors += item.Exception.Message + "\n";
                        }
                        result.Add("error", errors);
                    }
                    else if (temp_results.Count > 0)
                    {
                        log.Add("script executed successfuly.");

                        StringBuilder sBuilder = new StringBuilder();
                        // Output objects are joined with no separator; ConvertTo-Json returns its
                        // JSON as one string, so the joined text is that JSON.
                        foreach (var item in temp_results)
                        {
                            sBuilder.Append(item.ToString());
                        }
                        result.Add("result", sBuilder.ToString().Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions while creating or running PowerShell become an "error" entry, so
                // callers skip the section the same way they do for script errors.
                result.Add("error", ex.Message);
                log.AddException(ex);
                log.Add(string.Format("RunPowershellCommand: error: {0}{1}{2}{3}",
                    ex.Message, ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "", "\n\tstack trace: ", ex.StackTrace));
            }

            return result;
        }
    }
}
