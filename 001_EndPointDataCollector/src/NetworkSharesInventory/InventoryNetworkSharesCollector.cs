/*
 * Collects the machine's SMB shares and the access entries of each share by running PowerShell
 * scripts in new runspaces. Each access row becomes an InventoryNetworkSharesEntry, and entries
 * are deduplicated by share and account. The collected list is serialized, Base64-encoded and
 * wrapped in a JSON envelope. That envelope is optionally written to results_path and sent to
 * results_url. The from_agent flag chooses which JSON is saved and which client sends it, and a
 * named mutex keeps only one run active at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using InventoryNetworkSharesEntry = EndPointDataCollector.Collectors.InventoryNetworkSharesEntry;
using System.Text;
using System.IO;
using Convert = System.Convert;
using System.Threading;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Management.Automation;
using EndPointDataCollector;
using EndPointDataCollector.Requests;
using ForensicsCollector;

namespace NetworkSharesInventory
{

    class InventoryNetworkSharesCollector : CollectorBase, IRequestHandler
    {
        /// <summary>
        /// Hands the job config to HandleAsync together with the log that JobLog builds from it;
        /// configPath is not used here.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => HandleAsync(config, JobLog(config));

        /// <summary>
        /// Assigned at the start of HandleAsync so the instance holds the log of the current run.
        /// </summary>
        Log logger;
        /// <summary>
        /// Returns false when another run holds the mutex or the share listing reports errors.
        /// Otherwise it returns true, even when single shares, saving or sending failed, since
        /// those errors are only logged.
        /// </summary>
        public async Task<object> HandleAsync(JObject jo, Log logger)
        {
            this.logger = logger;
            logger.Add("inventory_network_shares started");
            var collected = new List<InventoryNetworkSharesEntry>();
            // Entry guids already taken, so only the first row for each share and account pair is
            // kept.
            List<string> guids = new List<string>();

            string semaforeName = "forensics_inventory_network_shares";
            using HeldMutex m = new HeldMutex(semaforeName);
            // Waits at most one millisecond for the named mutex, so a concurrent run makes this
            // call return at once instead of queueing; disposal releases the mutex when the method
            // exits.
            if (!m.WaitOne(1))
            {
                logger.Add("Canceled. Another instance of inventory_network_shares running.");
                return false;
            }

            bool ret = await Task.FromResult(true);

            bool forensics;
            string output = null;
            // forensics is true only when from_agent parses as true; a missing or unparsable value
            // leaves it false.
            bool.TryParse(jo["from_agent"]?.ToString(), out forensics);
            logger.Add("Started collecting");

            // GETTING SMB SHARES

            using PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace);
            ps.AddCommand("Invoke-Command");
            // The @() wrapper makes ConvertTo-Json emit an array even for a single share, so the
            // JArray.Parse below sees an array for one share as well as for many.
            ps.AddParameter("ScriptBlock", ScriptBlock.Create(@"$(ConvertTo-Json -InputObject @(Get-SMBshare | Select-Object Name,Path,Description));"));

            var result = ps.Invoke().ToList();
            string errorString = null;
            output = null;
            // Any error while listing shares ends the whole run before anything is saved or sent.
            if (ps.HadErrors)
            {
                logger.Add("Script executed with errors.");
                foreach (var error in ps.Streams.Error.ToList())
                {
                    logger.AddException(error.Exception);
                    logger.Add($"Script error: {error.Exception.Message}");
                    errorString += error.Exception.Message + "\n";
                }
                logger.Add($@"Script error: ""{errorString}"".");
                return false;
            }

            // Pipeline output may arrive as several objects; their texts are joined into one JSON
            // string.
            if (result.Count > 0)   //if any results were found
            {
                logger.Add("Script executed successfuly.");
                var sb = new StringBuilder();
                foreach (var obj in result)
                {
                    sb.Append(obj.ToString());
                }

                output = sb.ToString().Trim();
            }

            // Each share runs in its own try block, so a failure on one share is logged and the
            // loop continues with the next.
            foreach (var share in JArray.Parse(output).Cast<JObject>())
            {
                try
                {
                    //Get SMB Share Access
                    using PowerShell ps2 = PowerShell.Create(RunspaceMode.NewRunspace);
                    ps2.AddCommand("Invoke-Command");
                    // This script has no @() wrapper, so a share with one access entry yields a
                    // single JSON object rather than an array; the parsing below accepts both
                    // forms.
                    ps2.AddParameter("ScriptBlock", ScriptBlock.Create(@"param($shareName) Get-SmbShareAccess -Name $shareName | Select-Object Name,ScopeName,AccountName,AccessControlType,AccessRight| ConvertTo-Json"));
                    // The share name goes to the script's param block as an argument instead of
                    // being spliced into the script text.
                    ps2.AddParameter("ArgumentList", new object[] { share["Name"]?.ToString() });
                    result = ps2.Invoke().ToList();

                    errorString = null;
                    output = null;
                    if (ps2.HadErrors)
                    {
                        logger.Add("Script executed with errors.");
                        foreach (var error in ps2.Streams.Error.ToList())
                        {
                            logger.AddException(error.Exception);
                            logger.Add($"Script error: {error.Exception.Message}");
                            errorString += error.Exception.Message + "\n";
                        }
                        logger.Add($@"Script error: ""{errorString}"".");
                        // An error here skips only this share.
                        continue;
                    }

                    if (result.Count > 0)   //if any results were found
                    {
                        logger.Add("Script executed successfuly.");
                        var sb = new StringBuilder();
                        foreach (var obj in result)
                        {
                            sb.Append(obj.ToString());
                        }

                        output = sb.ToString().Trim();
                    }

                    JArray outputs = null;
                    // Tries an array first; a failed parse is swallowed and leaves outputs null.
                    try
                    {
                        outputs = JArray.Parse(output);
                    }
                    catch { }

                    // Falls back to a single object, so one access row {"Name":"Data",...} becomes
                    // a one-element array.
                    if (outputs == null || outputs.Count == 0)
                    {
                        JObject output_entry = null;
                        try
                        {
                            output_entry = JObject.Parse(output);
                            outputs = new JArray();
                            outputs.Add(output_entry);
                        }
                        catch { }
                    }

                    foreach (var item in outputs.Cast<JObject>())
                    {
                        try
                        {
                            var e = new InventoryNetworkSharesEntry();
                            e.device = Environment.MachineName;
                            e.hostname = Environment.MachineName;
                            e.name = item["Name"]?.ToString();
                            // Path and description come from the share listing, while name and
                            // access fields come from the access row of that share.
                            e.path = share["Path"]?.ToString();
                            e.description = share["Description"]?.ToString();
                            e.accountname = item["AccountName"]?.ToString();
                            e.accesscontroltype = item["AccessControlType"]?.ToString();
                            e.accessright = item["AccessRight"]?.ToString();

                            // asset_guid is read without a null check, so a config without it
                            // throws here; the catch below logs the error and drops the row.
                            e.device_guid = jo["asset_guid"].ToString();

                            // creating entry guid
                            e.entry_guid = HashUtility.MD5(string.Format("{0}¦¦{1}¦¦{2}", jo["asset_guid"], e.name, e.accountname));

                            // creating comparrison guid
                            e.modified_entry_guid = HashUtility.MD5(e.entry_guid + "¦¦" + e.accesscontroltype + "¦¦" + e.accessright);


                            // Keeps only entries with a device guid and only the first row per
                            // entry guid. If a share has an Allow row and a Deny row for the same
                            // account, the Deny row is dropped.
                            if (!StringUtility.IsNullOrEmpty(e.device_guid))
                                if (!guids.Contains(e.entry_guid))
                                {
                                    guids.Add(e.entry_guid);
                                    collected.Add(e);
                                }
                        }
                        catch (Exception ex)
                        {
                            logger.AddException(ex);
                            logger.Add("Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }

                }
                catch (Exception ex)
                {
                    logger.AddException(ex);
                    logger.Add("Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }

            logger.Add($"collected entries: {collected.Count}");

            // Serialized once; the same text is Base64-encoded for the envelope and reparsed for
            // the saved file.
            string rawResults = JsonConvert.SerializeObject(collected, Formatting.None);
            var encodedResults = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rawResults));

            var dbJson = new JObject();
            dbJson.Add("value", encodedResults);
            dbJson.Add("device_id", jo["asset_guid"].ToString());
            dbJson.Add("host", jo["ip_address"]?.ToString());
            dbJson.Add("inventory", "network_shares");

            dbJson.Add("broker_callback_url", SettingsReader.GetStringKeyValue(jo, "broker_callback_url"));

            // saving to disk

            string results_path = SettingsReader.GetStringKeyValue(jo, "results_path");
            string results_url = SettingsReader.GetStringKeyValue(jo, "results_url");

            // Any old results file is removed before writing, and a failed delete is ignored.
            if (File.Exists(results_path))
            {
                try
                { // deleting old results
                    File.Delete(results_path);
                }
                catch { }
            }

            if (!StringUtility.IsNullOrEmpty(results_path))
            {
                logger.Add("Saving results");
                try
                {
                    // Expands environment variables and creates the parent folder before writing.
                    var out_path = System.Environment.ExpandEnvironmentVariables(results_path);
                    new FileInfo(out_path).Directory.Create();

                    JObject csv = new JObject();
                    try
                    {
                        csv.Add("entries", JArray.Parse(rawResults));
                    }
                    catch (Exception ex)
                    {
                        logger.AddException(ex);
                        logger.Add("Saving error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // From an agent the file holds the Base64 envelope; otherwise it holds the
                    // plain entries under "entries".
                    if (forensics) // from agent. we are sending from here
                        csv = dbJson;

                    File.WriteAllText(out_path, csv.ToString(Formatting.Indented));

                }
                catch (Exception ex)
                {
                    logger.AddException(ex);
                    logger.Add("Saving error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }

            }

            // sending
            if (!StringUtility.IsNullOrEmpty(results_url))
            {
                // Nothing is sent when no entry was collected, even if results_url is set.
                if (collected.Count > 0)
                {
                    logger.Add("Sending data");
                    try
                    {
                        // From an agent the envelope goes as a send_data_win_inventory command
                        // through an APIClient call. Otherwise it is posted directly, and a null
                        // reply leaves only no success message.
                        if (forensics)
                        {
                            var res = new APIClient(results_url).Call(new JObject() { { "cmd", "send_data_win_inventory" }, { "content", dbJson } });
                            if (!res.Success)
                            {
                                logger.Add("Data sending error:");
                                logger.Add(res.Result ?? res.Raw ?? "");
                            }
                            else
                            {
                                logger.Add($"Data was sent including entries: {collected.Count}");
                            }
                        }
                        else
                        {
                            var result_call = await APIClient.POST(results_url, dbJson);
                            if (result_call != null)
                                logger.Add($"Data was sent including entries: {collected.Count}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.AddException(ex);
                        logger.Add("Data sending error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                }
                else
                {
                    logger.Add("There is no logs found to be sent. Data sending skipped.");
                }
            }
            else
            {
                logger.Add("Setting results_url not found. Data sending skipped");
            }

            logger.Add("inventory_network_shares finished");

            // Reached only after the share listing succeeded, so this is always true here.
            return ret;
        }
    }

}
