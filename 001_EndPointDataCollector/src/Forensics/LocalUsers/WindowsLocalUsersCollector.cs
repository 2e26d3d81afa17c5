/*
 * Runs a PowerShell script embedded in the assembly that lists local user accounts as JSON, then
 * turns its output into entries, tags stale passwords and drops duplicates using a hash of
 * identifying fields. The entries are written to a JSON file under ProgramData and, when the
 * request holds a results URL, posted in batches of 100. The static constructor sets the name that
 * prefixes every log line, and the instance constructor sets the table name that selects both the
 * script resource and the output file. Parsing, saving and each entry and batch catch and log
 * their own exceptions, so a failure there does not stop the later stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EndPointDataCollector;
using ForensicsCollector;

namespace Forensics.LocalUsers
{
    class WindowsLocalUsersCollector : CollectorBase
    {
        public static string CollectorName;
        private string tableName;

        /// <summary>
        /// Implements the CollectorBase entry point by passing the config object to Collect as the
        /// request; configPath is not used.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Collect(config);

        public async Task<object> Collect(JObject request)
        {
            Logger.Log("[" + CollectorName + "] started");
            // The value is lowercased and trimmed first, so "True" or " TRUE " enable agent mode,
            // while a missing key or any other text leaves it off; the mode only changes the shape
            // of the payload sent later.
            string fromAgentValue = request["from_agent"]?.ToString()?.ToLower()?.Trim();
            bool fromAgent;
            if (fromAgentValue == "true")
                fromAgent = true;
            else
                fromAgent = false;

            // Stays true from here on, so callers get false only from the two early returns below,
            // for a missing script or for empty output.
            bool result = await Task.FromResult(true);

            try
            {
                // With the constructor's table name the suffix is
                // "v2.scripts.forensics_windows_local_users.ps1"; it is compared
                // case-insensitively, and the first resource name ending with it is used.
                string scriptSuffix = "v2.scripts." + tableName + ".ps1";

                // load a powershell file with the same name as this class.
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.ToLower().EndsWith(scriptSuffix.ToLower()));
                string script = null;
                if (!StringHelper.IsNullOrEmpty(resourceName))
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        script = reader.ReadToEnd();
                    }
                }

                if (StringHelper.IsNullOrEmpty(script))
                {
                    Logger.Log("[" + CollectorName + "] cannot extract powershell script. finished.");

                    return false;
                }

                // The script runs in a new runspace, wrapped as a script block passed to
                // Invoke-Command.
                using var ps = PowerShell.Create(RunspaceMode.NewRunspace);
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create(script));

                // Only the first pipeline object is read, so the script must emit its whole result
                // as one JSON array string; any further objects are ignored.
                var results = ps.Invoke().Cast<PSObject>().ToList();
                string output = null;
                if (results.Count > 0)
                {
                    output = results[0].ToString();
                }

                // Errors are only logged, and whatever output was produced is still processed.
                if (ps.HadErrors)
                {
                    foreach (var err in ps.Streams.Error)
                    {
                        Logger.Log("[" + CollectorName + "] powershell error: " + err.Exception.Message);
                        Logger.Log("[" + CollectorName + "] " + err.Exception.StackTrace);
                    }
                }

                if (StringHelper.IsNullOrEmpty(output))
                {
                    Logger.Log("[" + CollectorName + "] no data returned from powershell script. finished.");

                    return false;
                }

                var entries = new List<JObject>();
                var outEntries = new List<JObject>();
                var uniqueEntries = new List<string>();
                try
                {
                    // Array items that are not JSON objects are skipped; if parsing fails, entries
                    // stays empty, so an empty array is still saved and sending is skipped.
                    foreach (JToken token in JArray.Parse(output))
                    {
                        if (token is JObject jsonObject)
                        {
                            entries.Add(jsonObject);
                        }
                    }
                }
                catch (Exception er)
                {
                    Logger.Log("[" + CollectorName + "] error: " + er.Message + (er.InnerException != null ? "\n\tinner message: " + er.InnerException.Message : "") + "\n\tstack trace: " + er.StackTrace);
                }
                foreach (var entry in entries)
                {
                    try
                    {
                        var tags = new JArray();

                        // Ages are measured against local time: a date four months old gets only
                        // the 3-month tag, a date seven months old gets only the 6-month tag
                        // because of the else-if, and a missing or unparsable date gets no tag.
                        bool hasPasswordSetDate = DateTime.TryParse(entry["password_set_date"]?.ToString(), out DateTime passwordSetDate);
                        if (hasPasswordSetDate && (passwordSetDate < DateTime.Now.AddMonths(-6)))
                        {
                            tags.Add("No Password Change 6 Months");
                        }
                        else if (hasPasswordSetDate && (passwordSetDate < DateTime.Now.AddMonths(-3)))
                        {
                            tags.Add("No Password Change 3 Months");
                        }

                        // Tags are stored as serialized JSON text rather than as an array; if the
                        // entry already has a "tags" key, Add throws and the catch below drops
                        // that entry.
                        entry.Add("tags", tags.ToString());

                        // The hostname falls back to this machine's name when the request has no
                        // hostname, and asset_guid is copied from the request as is, missing or
                        // not.
                        entry["hostname"] = request["hostname"]?.ToString() ?? Environment.MachineName;
                        entry["asset_guid"] = request["device_guid"];

                        // Eight fields are joined with underscores, and a missing field becomes an
                        // empty segment; tags and the password date are not part of the key, so
                        // entries that differ only in those share one guid.
                        string entryGuid = HashHelper.ComputeHash(entry["hostname"]?.ToString() + "_" + entry["asset_guid"]?.ToString() + "_" + entry["disabled"]?.ToString() + "_" + entry["name"]?.ToString() + "_" + entry["full_name"]?.ToString() + "_" + entry["caption"]?.ToString() + "_" + entry["domain"]?.ToString() + "_" + entry["sid"]?.ToString());
                        entry["entry_guid"] = entryGuid;

                        // The first entry with a given guid is kept and later ones are dropped, so
                        // the output keeps the script's order.
                        if (!(uniqueEntries.Contains(entryGuid)))
                        {
                            uniqueEntries.Add(entryGuid);
                            outEntries.Add(entry);
                        }
                    }
                    catch (Exception er)
                    {
                        Logger.Log("[" + CollectorName + "] error: " + er.Message + (er.InnerException != null ? "\n\tinner message: " + er.InnerException.Message : "") + "\n\tstack trace: " + er.StackTrace);
                    }
                }

                Logger.Log($"[{CollectorName}] collected entries: {outEntries.Count}");

                // The environment variable is expanded below, the directory is created if it is
                // missing, and the file is overwritten on every run; a failed save is logged and
                // sending still goes ahead.
                string outPath = "%programdata%\\forensics\\tools\\data\\" + tableName + ".json";

                Logger.Log("[" + CollectorName + "] saving results");
                try
                {
                    outPath = Environment.ExpandEnvironmentVariables(outPath);
                    new FileInfo(outPath).Directory.Create();

                    var entriesArray = new JArray(outEntries);
                    File.WriteAllText(outPath, entriesArray.ToString(Formatting.Indented));
                    Logger.Log("[" + CollectorName + "] results saved to: " + outPath);
                }
                catch (Exception er)
                {
                    Logger.Log("[" + CollectorName + "] error: " + er.Message + (er.InnerException != null ? "\n\tinner message: " + er.InnerException.Message : "") + "\n\tstack trace: " + er.StackTrace);
                }

                var resultsUrl = request["results_url"]?.ToString();

                // Entries are grouped in order, so 250 entries go out as batches of 100, 100 and
                // 50.
                int batchSize = 100;
                if (StringHelper.IsNullOrEmpty(resultsUrl))
                {
                    Logger.Log("[" + CollectorName + "] results_url not found, sending entries to server skipped");
                }
                else if (outEntries.Count > 0)
                {
                    Logger.Log("[" + CollectorName + "] sending entries");

                    var entriesBatches = new List<List<JObject>>();
                    var entriesBatch = new List<JObject>();
                    foreach (var entry in outEntries)
                    {
                        entriesBatch.Add(entry);
                        if (entriesBatch.Count == batchSize)
                        {
                            entriesBatches.Add(entriesBatch);
                            entriesBatch = new List<JObject>();
                        }
                    }
                    // Adds the last, partly filled batch; with exactly 200 entries it is empty and
                    // is not added.
                    if (entriesBatch.Count > 0)
                    {
                        entriesBatches.Add(entriesBatch);
                    }

                    foreach (List<JObject> batch in entriesBatches)
                    {
                        try
                        {
                            JObject payload = null;
                            // The agent payload holds only the command, the table and the entries,
                            // while the other shape copies host and broker_callback_url from the
                            // request and falls back to this machine's name when the hostname key
                            // is missing.
                            if (fromAgent)
                            {
                                payload = new JObject
                                {
                                    { "cmd", "send_data_windows_generic_artifacts" },
                                    { "table", tableName },
                                    { "entries", new JArray(batch) }
                                };
                            }
                            else
                            {
                                payload = new JObject
                                {
                                    { "entries", new JArray(batch) },
                                    { "table", tableName },
                                    { "host", request["host"] },
                                    { "hostname", request["hostname"] ?? Environment.MachineName },
                                    { "broker_callback_url", request["broker_callback_url"] }
                                };
                            }

                            // Each batch is posted separately, with no retry, and a failed batch
                            // is logged while the remaining batches are still sent.
                            await APIClient.POST(resultsUrl, payload);

                            Logger.Log($"[{CollectorName}] sent entries: {batch.Count}");
                        }
                        catch (Exception er)
                        {
                            Logger.Log("[" + CollectorName + "] error: " + er.Message + (er.InnerException != null ? "\n\tinner message: " + er.InnerException.Message : "") + "\n\tstack trace: " + er.StackTrace);
                        }
                    }
                }
                else
                {
                    Logger.Log("[" + CollectorName + "] sending skipped, no entries collected");
                }
            }
            catch (Exception er)
            {
                Logger.Log("[" + CollectorName + "] error: " + er.Message + (er.InnerException != null ? "\n\tinner message: " + er.InnerException.Message : "") + "\n\tstack trace: " + er.StackTrace);
            }


            return result;
        }

        static WindowsLocalUsersCollector()
        {
            // Set once for the type and used as the prefix of every log line.
            CollectorName = "Windows Local Users";
        }

        public WindowsLocalUsersCollector()
        {
            // Decides both which embedded script is loaded and the name of the output file, and is
            // sent as the table in every payload.
            tableName = "forensics_windows_local_users";
        }
    }
}
