/*
 * Lists the TCP ports this machine is listening on, pairs each one with the process that owns it,
 * and delivers the list as JSON. A single-instance mutex guards the run. All Win32_Process objects
 * are loaded through WMI, then `netstat -aon` runs through PowerShell and only its LISTENING lines
 * are kept. Each kept line is parsed for address, port and PID, and the PID is matched to a
 * process name and path. Entries are deduplicated, serialized, Base64-encoded into a result
 * envelope, and then written to results_path and/or sent to results_url, with from_agent choosing
 * the file format and the send route.
 */
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Threading.Tasks;

namespace PortsListingInventory
{
    #region -   InventoryPortsListeningCollector   -

    class InventoryPortsListeningCollector : CollectorBase
    {
        /// <summary>
        /// The override forwards to CollectAsync with a logger built by JobLog from the same
        /// config; configPath is not used.
        /// </summary>
        public override Task<object> VjkYVBqIJs(Newtonsoft.Json.Linq.JObject config, string configPath) => CollectAsync(config, JobLog(config));

        /// <summary>
        /// Assigned at the start of every CollectAsync call and used by the rest of that call.
        /// </summary>
        Log log;
        public async Task<Object> CollectAsync(Newtonsoft.Json.Linq.JObject data, Log logger)
        {
            log = logger;

            log.Add("inventory_ports_listening started");
            var entries = new List<InventoryPortsListeningEntry>();
            var tempEntryGuids = new List<string>();

            #region -   Detect if another process started   -

            string mutexId = "forensics_inventory_ports_listening";

            using var createdNew = new HeldMutex(mutexId);
            // WaitOne(1) waits only 1 ms; if the mutex isn't obtained, the run returns false at
            // once with nothing collected, written or sent. The using disposes the mutex when the
            // method exits.
            if (!createdNew.WaitOne(1))
            {
                log.Add("Canceled. Another instance of inventory_ports_listening running.");
                return false;
            }

            #endregion

            // Always true, and returned at the end whatever happens after the mutex check.
            bool testJob = await Task.FromResult(true);

            // read parameters
            bool fromAgent = false;
            // A missing or unparsable from_agent leaves fromAgent false.
            bool.TryParse(data["from_agent"]?.ToString(), out fromAgent);

            log.Add("Started collecting");

            // detect Win32_Process items
            var _wmi = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_Process");
            // The process snapshot is taken before netstat runs, so a listener whose process
            // started after this point finds no match and is dropped.
            var _processes = _wmi.Get().Cast<ManagementObject>().ToList();

            // detect listening ports
            List<string> _listening = new List<string>();
            using PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace);
            // The output of chcp is assigned to $_x so that only netstat's own lines come back
            // from Invoke.
            ps.AddCommand("Invoke-Command")
              .AddParameter("ScriptBlock", ScriptBlock.Create($@"$_x = $(chcp 437); $(netstat -aon);"));

            List<PSObject> results = ps.Invoke().Cast<PSObject>().ToList();
            foreach (PSObject line in results)
                if (line != null && !StringChecks.NqPlJi9Gcs(line.ToString()))
                {
                    string key = line.ToString();
                    // The match ignores case; header lines and UDP lines, which have no state
                    // column, never contain it.
                    if (key.ToLower().Contains("listening"))
                    {
                        _listening.Add(key);
                    }
                }

            foreach (string lineitem in _listening)
            {
                var lineparts = lineitem.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (lineparts != null && lineparts.Length > 0)
                {
                    // defaults
                    var entry = new InventoryPortsListeningEntry();
                    entry.device = Environment.MachineName;
                    entry.hostname = Environment.MachineName;

                    var listeningAddress = lineparts[1].Split(":".ToCharArray())[0];
                    var listeningPort = lineparts[1].Split(":".ToCharArray())[1];
                    // For an IPv6 endpoint such as [::]:135, the split above gives "[" and "", so
                    // both values are recomputed around the last colon, giving [::] and 135.
                    if (lineparts[1].Contains("]:"))
                    {
                        listeningAddress = lineparts[1].Substring(0, lineparts[1].LastIndexOf(":"));
                        listeningPort = lineparts[1].Substring(lineparts[1].LastIndexOf(":") + 1);
                    }
                    entry.listeningaddress = listeningAddress;
                    entry.listeningport = listeningPort;
                    entry.device_guid = data["asset_guid"].ToString();

                    var _pid = lineparts[4];
                    if (!StringChecks.NqPlJi9Gcs(_pid))
                    {
                        entry.pid = _pid;
                        // ProcessId is compared as a string with the netstat PID column; a
                        // listener whose PID has no matching process gets no entry.
                        var searchProc = _processes.Where(x => WmiPropertyReader.j0Fl1BEnZg(x, "ProcessId") == _pid).FirstOrDefault();
                        if (searchProc != null)
                        {
                            entry.name = WmiPropertyReader.j0Fl1BEnZg(searchProc, "Name");
                            entry.path = WmiPropertyReader.j0Fl1BEnZg(searchProc, "ExecutablePath");

                            // Only entries with both an executable path and an address are kept.
                            if (!StringChecks.NqPlJi9Gcs(entry.path) &&
                                !StringChecks.NqPlJi9Gcs(entry.listeningaddress))
                            {
                                entry.device_guid = data["asset_guid"].ToString();
                                // The port is left out of entry_guid, so one executable on one
                                // address listening on several ports yields the same entry_guid;
                                // modified_entry_guid adds address and port on top of it.
                                entry.entry_guid = HashHelper.NOB6oIZdlq(string.Format(@"{0}¦¦{1}¦¦{2}", data["asset_guid"], entry.path, entry.listeningaddress));
                                entry.modified_entry_guid = HashHelper.NOB6oIZdlq(entry.entry_guid + @"¦¦" + entry.listeningaddress + @"¦¦" + entry.listeningport);
                                if (!StringChecks.NqPlJi9Gcs(entry.device_guid))
                                {
                                    // The first netstat line for each entry_guid wins; later ports
                                    // for the same executable and address are dropped.
                                    if (!tempEntryGuids.Contains(entry.entry_guid))
                                    {
                                        tempEntryGuids.Add(entry.entry_guid);
                                        entries.Add(entry);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            log.Add($"Collected entries: {entries.Count}");

            var jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(entries, Newtonsoft.Json.Formatting.None);
            // The entries go into the envelope as Base64 of the UTF-8 JSON, not as nested JSON.
            var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonContent));

            var resultJObject = new Newtonsoft.Json.Linq.JObject();

            resultJObject.Add("value", encoded);
            resultJObject.Add("device_id", data["asset_guid"].ToString());
            resultJObject.Add("host", data?["ip_address"].ToString());

            resultJObject.Add("inventory", "ports_listening");
            resultJObject.Add("broker_callback_url", ConfigReader.r3alj8KpDf(data, "broker_callback_url"));

            string resultsPath = ConfigReader.r3alj8KpDf(data, "results_path");
            string resultsUrl = ConfigReader.r3alj8KpDf(data, "results_url");
            #region -   Delete if results file exists   -

            // Any old results file is removed first, and a failed delete is ignored; the write
            // below then replaces it.
            if (System.IO.File.Exists(resultsPath))
            {
                try
                {
                    System.IO.File.Delete(resultsPath);
                }
                catch
                {
                }
            }

            #endregion

            if (!StringChecks.NqPlJi9Gcs(resultsPath))
            {
                log.Add("Saving results");

                try
                {
                    // Environment variables such as %TEMP% in the path are expanded, and the
                    // parent directory is created before writing.
                    string resultsPathEx = Environment.ExpandEnvironmentVariables(resultsPath);
                    new System.IO.FileInfo(resultsPathEx).Directory.Create();

                    Newtonsoft.Json.Linq.JObject jo = new Newtonsoft.Json.Linq.JObject();
                    try
                    {
                        // Without from_agent, the file holds {"entries": [...]} as plain JSON; if
                        // parsing fails, the error is logged and the file is still written,
                        // without entries.
                        jo.Add("entries", Newtonsoft.Json.Linq.JArray.Parse(jsonContent));
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"Error: {ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");

                    }

                    // With from_agent, the file instead holds the same envelope that is sent, with
                    // Base64 value, device_id, host, inventory and broker_callback_url.
                    if (fromAgent)
                        jo = resultJObject;

                    System.IO.File.WriteAllText(resultsPathEx, jo.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception ex)
                {
                    log.AddException(ex);
                    log.Add($"Error: {ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
                }
            }

            if (!StringChecks.NqPlJi9Gcs(resultsUrl))
            {
                // Nothing is sent when no entries were collected, even if results_url is set.
                if (entries.Count > 0)
                {
                    log.Add("Sending data");

                    try
                    {
                        if (fromAgent)
                        {
                            var parameters = new Newtonsoft.Json.Linq.JObject();
                            // The agent route wraps the envelope in a cmd/content object and
                            // reports failures through Success, Result and Raw.
                            parameters.Add("cmd", "send_data_win_inventory");
                            parameters.Add("content", resultJObject);
                            var resultSend = new ForensicsCollector.APIClient(resultsUrl).Call(parameters);
                            if (!resultSend.Success)
                            {
                                log.Add("Data sending error:");
                                log.Add(resultSend.Result ?? resultSend.Raw ?? "");
                            }
                            else
                            {
                                log.Add($"Data was sent including entries: {entries.Count}");
                            }
                        }
                        else
                        {
                            // The direct route posts the bare envelope; success is logged only for
                            // a non-null result, and a null result logs nothing.
                            var resultHttpResult = await ForensicsCollector.APIClient.POST(resultsUrl, resultJObject);
                            if (resultHttpResult != null)
                            {
                                log.Add($"Data was sent including entries: {entries.Count}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AddException(ex);
                        log.Add($"Data sending error: {ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
                    }
                }
                else
                {
                    log.Add($"There is no logs found to be sent. Data sending skipped.");
                }
            }
            else
            {
                log.Add($"Setting results_url not found. Data sending skipped");
            }

            log.Add("inventory_ports_listening finished");
            // Reached after any outcome past the mutex check, including write or send errors, so
            // the caller always gets true here.
            return testJob;
        }

    }

    #endregion
}
