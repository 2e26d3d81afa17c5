/*
 * Runs a PowerShell script embedded in the assembly to list SMB sessions, tags and deduplicates
 * the JSON entries it returns, saves them to a local JSON file and, if a results URL is
 * configured, posts them to a server in chunks. Both overriding entry points pass the config
 * object to ExecuteAsync, which runs every step in order: load the script, run it, parse, tag,
 * save, send. The ps1SrcFilename set in the constructor chooses the embedded script, names the
 * saved file and is sent as the table name. Exceptions inside the main body are logged rather than
 * thrown, so a failed save or post does not stop the later steps.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace SmbSessionCollection
{
    internal class SmbSessionCollector : CollectorBase
    {
        /// <summary>
        /// Label placed in brackets at the start of each log line.
        /// </summary>
        string name;
        string ps1SrcFilename;

        /// <summary>
        /// Returns false if the script cannot be loaded or produces no output, and true if no
        /// results_url is given. In every other case it returns running, which is always true, even
        /// when parsing, saving or posting failed.
        /// </summary>
        public async System.Threading.Tasks.Task<object> ExecuteAsync(JObject jo)
        {
            Logger.Log($"[{name}] started");
            // The setting is read as text, so "True", " true " or a JSON boolean true all select
            // the agent payload format below.
            var fromAgentStr = jo["from_agent"]?.ToString()?.ToLower()?.Trim();
            var fromAgent = (fromAgentStr == "true");
            // Completes at once with true; this value becomes the method's final return.
            var running = await System.Threading.Tasks.Task.FromResult(true);

            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The match ignores case. With the constructor's value, it picks the first
                // resource whose name ends in "v2.scripts.forensics_windows_smbsession.ps1".
                var foundManifestResourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.ToLower().EndsWith("v2.scripts." + ps1SrcFilename + ".ps1"));
                string foundManifestResourceContent = null;
                if (!TextChecks.IsNullOrBlank(foundManifestResourceName))
                {
                    using (var stream = assembly.GetManifestResourceStream(foundManifestResourceName))
                    using (var reader = new StreamReader(stream))
                    {
                       foundManifestResourceContent = reader.ReadToEnd();
                    }
                }
                // A missing resource and an empty script both end up here.
                if (TextChecks.IsNullOrBlank(foundManifestResourceContent))
                {
                    Logger.Log($"[{name}] cannot extract powershell script. finished.");
                    return false;
                }
                // A new runspace keeps this script's state apart from any other runspace.
                using (var ps = PowerShell.Create(RunspaceMode.NewRunspace))
                {
                    ps.AddCommand("Invoke-Command");
                    ps.AddParameter("ScriptBlock", ScriptBlock.Create(foundManifestResourceContent));
                    // Only the first output object is used, and its string form must be a JSON
                    // array of session objects.
                    var oresults = ps.Invoke().Cast<PSObject>().ToList();
                    string sresults = null;
                    if (oresults.Count > 0)
                        sresults = oresults[0].ToString();
                    // Script errors are logged but do not stop the run; only blank output does.
                    if (ps.HadErrors)
                    {
                        foreach (var err in ps.Streams.Error)
                        {
                            Logger.Log($"[{name}] powershell error: {err.Exception.Message}");
                            Logger.Log($"[{name}] {err.Exception.StackTrace}");
                        }
                    }
                    if (TextChecks.IsNullOrBlank(sresults))
                    {
                        Logger.Log($"[{name}] no data returned from powershell script. finished.");
                        return false;
                    }
                    var pwsh_entries = new List<JObject>();
                    var all_entries = new List<JObject>();
                    var all_entry_guids = new List<String>();
                    try
                    {   
                        // JArray.Parse reads the whole text before the loop starts, so invalid
                        // JSON leaves pwsh_entries empty. Array elements that are not objects are
                        // skipped.
                        foreach (var potem in JArray.Parse(sresults))
                        {
                            var entry = potem as JObject;
                            if (entry != null) pwsh_entries.Add(entry);
                        }
                    } 
                    catch (Exception ex)
                    {
                        Logger.Log($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message: "") + "\n\tstack trace: " + ex.StackTrace);
                    }
                    foreach (var pwsh_entry in pwsh_entries)
                    {
                        try
                        {
                            // The config's hostname takes precedence, and the machine name is used
                            // only when that key is missing.
                            pwsh_entry["hostname"] = jo["hostname"]?.ToString() ?? Environment.MachineName;
                            pwsh_entry["asset_guid"] = jo["device_guid"];
                            // The hash key joins hostname, asset_guid, session_id, client
                            // computer, client user and num_opens with underscores. A missing
                            // field becomes an empty segment, so entries that differ only in
                            // fields outside this key share one guid.
                            var entryguid = Hashing.Md5($"{pwsh_entry["hostname"]}_{pwsh_entry["asset_guid"]}_{pwsh_entry["session_id"]}_{pwsh_entry["client_computer_name"]}_{pwsh_entry["client_username"]}_{pwsh_entry["num_opens"]}");
                            pwsh_entry["entry_guid"] = entryguid;
                            // When two entries produce the same guid, the first one kept wins and
                            // later ones are dropped.
                            if (!all_entry_guids.Contains(entryguid))
                            {
                                all_entry_guids.Add(entryguid);
                                all_entries.Add(pwsh_entry);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message: "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    Logger.Log($"[{name}] collected entries: {all_entries.Count}");

                    // The path expands to the ProgramData folder and is written over on every run.
                    // Even an empty result set is saved as an empty array.
                    var new_data_path = Path.Combine("%programdata%", "forensics", "tools", "data", ps1SrcFilename + ".json");
                    Logger.Log($"[{name}] saving results");
                    try
                    {
                        new_data_path = Environment.ExpandEnvironmentVariables(new_data_path);
                        // Creates any missing parent folders; the folder must exist before
                        // WriteAllText can write the file.
                        new FileInfo(new_data_path).Directory.Create();

                        var entries_array = new Newtonsoft.Json.Linq.JArray(all_entries);
                        File.WriteAllText(new_data_path, entries_array.ToString(Newtonsoft.Json.Formatting.Indented));
                        Logger.Log($"[{name}] results saved to: {new_data_path}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message: "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // Without a URL, the results are only stored locally.
                    var results_url = jo["results_url"]?.ToString();
                    if (TextChecks.IsNullOrBlank(results_url))
                    {
                        Logger.Log($"[{name}] results_url not found, sending entries to server skipped");
                        return true;
                    }
                    if (all_entries.Count > 0)
                    {
                        Logger.Log($"[{name}] sending entries");
                        var chunks = new List<List<Newtonsoft.Json.Linq.JObject>>();
                        // Entries are sent in batches of this size. For example, 250 entries are
                        // sent as chunks of 100, 100 and 50.
                        int chunkSize = 100;
                        var currentChunk = new List<Newtonsoft.Json.Linq.JObject>();
                        foreach (var newdataitem in all_entries)
                        {
                            currentChunk.Add(newdataitem);
                            if (currentChunk.Count == chunkSize)
                            {
                                chunks.Add(currentChunk);
                                currentChunk = new List<Newtonsoft.Json.Linq.JObject>();
                            }
                        }
                        // Adds the final partial chunk, which would otherwise be lost whenever the
                        // count is not a multiple of 100.
                        if (currentChunk.Count > 0)
                        {
                            chunks.Add(currentChunk);
                        }

                        foreach (var chunk in chunks)
                        {
                            try
                            {
                                Newtonsoft.Json.Linq.JObject postdatajo = null;
                                // The agent format names a command. The other format instead
                                // carries host, hostname and broker_callback_url copied from the
                                // config.
                                if (fromAgent)
                                {
                                    postdatajo = new Newtonsoft.Json.Linq.JObject();
                                    postdatajo.Add("cmd", "send_data_windows_generic_artifacts");
                                    postdatajo.Add("table", ps1SrcFilename);
                                    postdatajo.Add("entries", new Newtonsoft.Json.Linq.JArray(chunk));
                                }
                                else
                                {
                                    postdatajo = new Newtonsoft.Json.Linq.JObject();
                                    postdatajo.Add("entries", new Newtonsoft.Json.Linq.JArray(chunk));
                                    postdatajo.Add("table", ps1SrcFilename);
                                    postdatajo.Add("host", jo["host"]);
                                    postdatajo.Add("hostname", jo["hostname"] ?? Environment.MachineName);
                                    postdatajo.Add("broker_callback_url", jo["broker_callback_url"]);
                                }
                                // Each chunk is posted on its own, so a failed post is logged and
                                // the next chunk is still sent.
                                var writeresultstemp = await ForensicsCollector.APIClient.POST(results_url, postdatajo);
                                Logger.Log($"[{name}] sent entries: {chunk.Count}");
                            }
                            catch (Exception ex)
                            {
                                Logger.Log($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message: "") + "\n\tstack trace: " + ex.StackTrace);
                            }
                        }
                    }
                    else
                    {
                        Logger.Log($"[{name}] sending skipped, no entries collected");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message: "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return running;
        }

        /// <summary>
        /// Passes the config on and does not use configPath.
        /// </summary>
        public override System.Threading.Tasks.Task<object> VjkYVBqIJs(JObject config, string configPath) => ExecuteAsync(config);

        public override System.Threading.Tasks.Task<object> CollectAsync(JObject config, ILogSink logger) => ExecuteAsync(config);

        /// <summary>
        /// The script name is lowercase, which lets it match the lowercased resource names in
        /// ExecuteAsync.
        /// </summary>
        public SmbSessionCollector()
        {
            name = "Windows SMB Sessions";
            ps1SrcFilename = "forensics_windows_smbsession";
        }
    }
}
