/*
 * Builds an inventory of the local machine's SMB shares and the access entries on each share, then
 * reports it. CollectAsync takes a named mutex so only one run proceeds at a time. It then lists
 * the shares through PowerShell and runs one more PowerShell query per share for its access
 * entries. Each access row becomes an InventoryNetworkSharesEntry, deduplicated by a hash. The
 * list is written to a results file and, when a URL is configured, posted as base64 JSON. The
 * logger field is set at the start of each run and used by all later logging.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using ForensicsCollector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using EndPointDataCollector;
using EndPointDataCollector.Collectors;

namespace EndPointDataCollector.Collectors
{
    /// <summary>
    /// One record per share and account access row; the property names are serialised as they
    /// stand, so they become the JSON keys in both the results file and the payload.
    /// </summary>
    class InventoryNetworkSharesEntry
    {
        public string device { get; set; }
        public string device_guid { get; set; }
        public string hostname { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string description { get; set; }
        public string accountname { get; set; }
        public string accesscontroltype { get; set; }
        public string accessright { get; set; }
        public string entry_guid { get; set; }
        public string modified_entry_guid { get; set; }
    }
}

namespace NetworkSharesInventory
{
    class NetworkSharesCollector : CollectorBase
    {
        /// <summary>
        /// Passes the config through as the header that CollectAsync reads device_guid, host and
        /// the result settings from, and supplies the log that JobLog builds from the same config.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        /// <summary>
        /// Assigned at the start of every CollectAsync call, so a second call replaces the logger
        /// the first one uses.
        /// </summary>
        Log logger;


        public async Task<object> CollectAsync(JObject header, Log log)
        {
            
            logger = log;

            logger.Add("inventory_network_shares started");

            // entries and entries_hash stay in step, because an entry is added only together with
            // its entry_guid; entries_hash is what rejects duplicates.
            List<InventoryNetworkSharesEntry> entries = new List<InventoryNetworkSharesEntry>();
            List<String> entries_hash = new List<String>();

            string mutex_name = "forensics_inventory_network_shares";

            // Stays true; the only false results come from the early returns for a held mutex or a
            // failed share listing.
            bool result = true;

            // check if previous instance running
            using var mutex = new HeldMutex(mutex_name);
            // WaitOne(1) gives the other holder one millisecond; if it fails, the method returns
            // false without collecting anything.
            if (!mutex.WaitOne(1))
            {
                logger.Add("canceled. another instance of inventory_network_shares running.");
                return false;
            }

            // Awaiting an already completed task continues synchronously, so the PowerShell work
            // below runs on the caller's thread until the POST.
            await Task.FromResult(true);
            // do the job
            logger.Add("started collecting");

            var ps = PowerShell.Create(RunspaceMode.NewRunspace);

            ps.AddCommand("Invoke-Command");

            // Share list is serialized to JSON inside PowerShell so it can be parsed with
            // Newtonsoft instead of reading PSObject properties; as an array even for one share
            // or none.
            ps.AddParameter("ScriptBlock", ScriptBlock.Create("$(ConvertTo-Json -InputObject @(Get-SMBshare | Select-Object Name,Path,Description));"));

            // Any errors from the script surface through HadErrors and the error stream, not as
            // exceptions from Invoke.
            var output = ps.Invoke().ToList();

            string error = null;
            string json = null;

            if (ps.HadErrors)
            {
                logger.Add("script executed with errors.");
                foreach (var err in ps.Streams.Error.ToList())
                {
                    logger.AddException(err.Exception);
                    logger.Add("script error: " + err.Exception.Message);
                    error += err.Exception.Message + "\n";
                }

                logger.Add("script error: \"" + error + "\".");

                // The runspace is released before the early return, because this path bypasses the
                // Dispose call after the if/else.
                ps.Dispose();
                return false;
            }
            else
            {
                if (output.Count > 0)
                {
                    logger.Add("script executed successfuly.");

                    // ConvertTo-Json emits its text as output objects, so these are joined and
                    // trimmed into one JSON string.
                    StringBuilder sb = new StringBuilder();

                    foreach (var po in output)
                        sb.Append(po.ToString());

                    json = sb.ToString().Trim();

                }
            }


            ps.Dispose();
            // Each element is one share object holding Name, Path and Description; Path and
            // Description are copied from it into every access entry of that share.
            foreach (JObject netshare in JArray.Parse(json))
            {
                try
                {
                    ps = PowerShell.Create(RunspaceMode.NewRunspace);

                    ps.AddCommand("Invoke-Command");

                    // Unlike the share listing, this output is not wrapped in @(), so a share with
                    // one access row yields a bare JSON object and a share with several rows
                    // yields an array.
                    ps.AddParameter("ScriptBlock", ScriptBlock.Create("param($name) Get-SmbShareAccess -Name $name | Select-Object Name,ScopeName,AccountName,AccessControlType,AccessRight| ConvertTo-Json"));
                    // The share name is bound to the script's $name parameter.
                    ps.AddParameter("ArgumentList", new object[] { netshare["Name"]?.ToString() });

                    output = ps.Invoke().ToList();

                    error = null;
                    json = null;

                    if (ps.HadErrors)
                    {
                        logger.Add("script executed with errors.");
                        foreach (var err in ps.Streams.Error.ToList())
                        {
                            logger.AddException(err.Exception);
                            logger.Add("script error: " + err.Exception.Message);
                            error += err.Exception.Message + "\n";
                        }

                        logger.Add("script error: \"" + error + "\".");

                        // An access-query error on one share skips that share, as parse
                        // errors do.
                        continue;
                    }
                    else
                    {
                        if (output.Count > 0)
                        {
                            logger.Add("script executed successfuly.");

                            StringBuilder sb = new StringBuilder();

                            foreach (var po in output)
                                sb.Append(po.ToString());

                            json = sb.ToString().Trim();
                        }
                    }

                    // Parses the JSON as an array first. For a single access row such as
                    // {"Name":"Docs",...}, the array parse throws and is swallowed. The object
                    // parse below then wraps that object into a one-element array. If neither
                    // parse succeeds, jar stays null and the foreach raises; the outer catch logs
                    // it and moves on to the next share.
                    JArray jar = null;
                    try
                    { 
                        jar = JArray.Parse(json);
                    }
                    catch { };

                    if(jar == null || jar.Count == 0)
                    {
                        JObject jo = null;

                        try
                        {
                            jo = JObject.Parse(json);
                            jar = new JArray();
                            jar.Add(jo);
                        }
                        catch { };

                    }



                    foreach (JObject netshareprop in jar)
                    {
                        try
                        {
                            InventoryNetworkSharesEntry ne = new InventoryNetworkSharesEntry();
                            ne.device = System.Environment.MachineName;
                            ne.hostname = System.Environment.MachineName;
                            // Name comes from the access row, while path and description come from
                            // the share object of the outer loop.
                            ne.name = netshareprop["Name"]?.ToString();
                            ne.path = netshare["Path"]?.ToString();
                            ne.description = netshare["Description"]?.ToString();
                            ne.accountname = netshareprop["AccountName"]?.ToString();
                            ne.accesscontroltype = netshareprop["AccessControlType"]?.ToString();
                            ne.accessright = netshareprop["AccessRight"]?.ToString();

                            // Example: machine PC1, share Docs, account Everyone gives the
                            // lowercased key "pc1_docs_everyone". Any two rows with the same share
                            // and account therefore share one entry_guid, so only the first is
                            // kept, even if AccessControlType or AccessRight differ.
                            string s = System.Environment.MachineName + "_" + ne.name + "_" + ne.accountname;
                            ne.entry_guid = EntryIdentity.getMD5Hash(s.ToLower());

                            // A header without device_guid makes this throw; the catch below logs
                            // it and skips the row.
                            ne.device_guid = header["device_guid"].ToString();

                            if (!StringChecks.isEmptyString(ne.device_guid) && !entries_hash.Contains(ne.entry_guid))
                            {
                                entries_hash.Add(ne.entry_guid);
                                entries.Add(ne);
                            }

                        }
                        catch (Exception ex)
                        {
                            logger.AddException(ex);
                            logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.AddException(ex);
                    logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
                finally
                {
                    // This also runs on the continue after a script error, so every per-share
                    // PowerShell instance is disposed.
                    ps.Dispose();
                }
            }


            logger.Add(string.Format("collected entries: {0}", entries.Count));

            string json_str = JsonConvert.SerializeObject(entries, Formatting.None);
            // The entry list is sent as UTF-8 JSON encoded in base64 in the payload's value field.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json_str));

            // send data
            var dopayload = new JObject();
            dopayload.Add("value", base64);
            dopayload.Add("device_id", header["device_guid"].ToString());

            dopayload.Add("host", header?["host"]);
            dopayload.Add("inventory", "network_shares");
            dopayload.Add("broker_callback_url", JsonValueReader.safeGetValue(header, "broker_callback_url"));

            string result_path = JsonValueReader.safeGetValue(header, "results_path");
            string api_url = JsonValueReader.safeGetValue(header, "results_url");

            // Removes the previous run's results first, and ignores any failure to delete them.
            if (File.Exists(result_path))
            {
                try
                {
                    File.Delete(result_path);
                }catch { };
            }

            if (!StringChecks.isEmptyString(result_path))
            {
                logger.Add("saving results");
                try
                {
                    // Environment variables in the configured path are expanded, for example
                    // %TEMP% in a path under the temp folder. The parent directory is created if
                    // it is missing.
                    string fname = Environment.ExpandEnvironmentVariables(result_path);
                    new FileInfo(fname).Directory.Create();

                    JObject jj = new JObject();

                    try
                    { 
                        // The file gets the entries as a plain JSON array under the "entries" key,
                        // unlike the base64 form used in the payload.
                        jj.Add("entries", JArray.Parse(json_str));
                    }
                    catch (Exception ex)
                    {
                        logger.AddException(ex);
                        logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // When from_agent is "true", ignoring case and surrounding spaces, the file
                    // receives the same payload that would be posted.
                    if (JsonValueReader.safeGetValue(header, "from_agent")?.ToString()?.ToLower()?.Trim() == "true")
                    {
                        jj = dopayload;
                    }

                    File.WriteAllText(fname, jj.ToString(Formatting.Indented));

                }
                catch(Exception ex)
                {

                    logger.AddException(ex);
                    logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }
            

            // The file above is written even when there are no entries, but nothing is posted
            // unless at least one entry was collected.
            if (!StringChecks.isEmptyString(api_url) && entries.Count > 0)
            {
                logger.Add("sending data");
                try
                {
                    // A failed POST is only logged and does not change the returned result.
                    await APIClient.POST(api_url, dopayload);
                }
                catch (Exception ex)
                {
                    logger.AddException(ex);
                    logger.Add("error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                }
            }




            logger.Add("inventory_network_shares finished");

            return result;
        }

    }
}
