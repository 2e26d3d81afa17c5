/*
 * Collects the machine's local administrator accounts by running a PowerShell script embedded in
 * the assembly, which must print a JSON array of objects with a "username" field. Each admin is
 * enriched from a local-users JSON file saved on disk, tagged by password age, and given an
 * entry_guid that also removes duplicates. The entries are then written to a JSON file under
 * %programdata% and, if the job names a results_url, posted there in chunks of 100. The shared log
 * field is set at the start of each CollectAsync call, and every later step writes to it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace WindowsLocalAdminForensics
{    
    internal class LocalAdminCollector : CollectorBase
    {
        
        /// <summary>
        /// Replaced on every CollectAsync call, so one instance running two collections at once
        /// would mix their log targets.
        /// </summary>
        EndPointDataCollector.Log log;
        string displayName;
        string tableName;
        /// <summary>
        /// Returns false only when the script cannot be loaded or produces no output. Otherwise it
        /// returns true, even when later steps log a caught error.
        /// </summary>
        public override async Task<object> CollectAsync(JObject jo, EndPointDataCollector.Log logger)
        {
            log = logger;
            log.Add($@"[{this.displayName}] started");

            // Only the text "true", in any letter case and with surrounding spaces trimmed,
            // selects the agent payload format. Anything else, including a missing key, selects
            // the broker format.
            string from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim();
            bool fromAgent = from_agent == "true";

            bool result = await Task.FromResult(true);

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // With the constructor's tableName this becomes
                // "v2.scripts.forensics_windows_local_admin.ps1". It is matched case-insensitively
                // as a suffix, because the full resource name carries the assembly's default
                // namespace in front.
                string resourceName = $@"v2.scripts.{this.tableName}.ps1";

                var resourceNames = assembly.GetManifestResourceNames();
                var resourceFullName = resourceNames.FirstOrDefault(x => x.ToLower().EndsWith(resourceName.ToLower()));

                string script = null;
                if (!String.IsNullOrEmpty(resourceFullName))
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceFullName))
                    using (var reader = new StreamReader(stream))
                    {
                        script = reader.ReadToEnd();
                    }
                }

                if (String.IsNullOrEmpty(script))
                {
                    log.Add($@"[{this.displayName}] cannot extract powershell script. finished.");
                    return false;
                }

                // A new runspace is used so the script does not share session state with other
                // PowerShell work in the process.
                var ps = PowerShell.Create(RunspaceMode.NewRunspace);
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create(script));
                
                // Only the first output object is used, and its ToString() must be the whole JSON
                // array. Any later pipeline objects are ignored.
                var res = ps.Invoke().Cast<PSObject>().ToList();

                string results = null;
                if (res.Count > 0)
                    results = res[0].ToString();

                // Script errors are logged but do not stop processing, so partial output can still
                // be used.
                if (ps.HadErrors)
                {
                    foreach (ErrorRecord err in ps.Streams.Error)
                    {
                        log.Add($@"[{this.displayName}] powershell error: {err.Exception.Message}");
                        log.Add($@"[{this.displayName}] {err.Exception.StackTrace}");
                    }
                }

                if (String.IsNullOrEmpty(results))
                {
                    log.Add($@"[{this.displayName}] no data returned from powershell script. finished.");
                    return false;
                }

                List<JObject> admins = new List<JObject>();
                List<JObject> entries = new List<JObject>();
                var entryGuids = new List<string>();

                try
                {
                    // A parse failure is logged and leaves admins holding whatever was added
                    // before the failure. Array items that are not objects are skipped.
                    foreach (var j in JArray.Parse(results))
                    {
                        if (j is JObject oo)
                        {
                            // Keeps the text after the last backslash, so "HOST\alice" becomes
                            // "alice". This lets it match the "name" field of the saved users
                            // file.
                            oo["username"] = oo["username"]?.ToString()?.Split(new char[]{ '\\' }, StringSplitOptions.RemoveEmptyEntries)?.Last();
                            admins.Add(oo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Add($@"[{this.displayName}] error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                }

                JArray savedUsers = new JArray();
                try
                {
                    // Reads the output of another collector from the same data folder. If the file
                    // is missing or invalid, an empty array is used, and admins are then reported
                    // without the saved-user fields.
                    savedUsers = JArray.Parse(File.ReadAllText(Environment.ExpandEnvironmentVariables(Path.Combine(@"%programdata%", "forensics", "tools", "data", "forensics_windows_local_users.json"))));
                }
                catch (Exception ex)
                {
                    savedUsers = new JArray();
                    log.Add($@"[{this.displayName}] error on getting saved local users: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                }
                
                foreach (var item in admins)
                {
                    var extended = new JObject();
                    try
                    {
                        extended.Add("username_with_domain", $"{Environment.MachineName.ToUpper()}\\{item["username"]?.ToString()}");

                        // Exact, case-sensitive name match, and the first match wins.
                        var user = (JObject)savedUsers.Where(saved => (saved["name"]?.ToString().Equals(item["username"]?.ToString())).Value).FirstOrDefault();
                        if (user != null)
                        {
                            extended.Add("sid", user["sid"]);
                            extended.Add("disabled", user["disabled"]);
                            extended.Add("original_username", user["original_username"]);
                            extended.Add("upn", user["upn"]);
                            extended.Add("first_name", user["first_name"]);
                            extended.Add("last_name", user["last_name"]);
                            extended.Add("last_logon_date", user["last_logon_date"]);
                            extended.Add("change_date", user["change_date"]);
                            extended.Add("password_set_date", user["password_set_date"]);
                            extended.Add("creation_date", user["creation_date"]);
                            extended.Add("distinguished_name", user["distinguished_name"]);
                            extended.Add("is_locked", user["is_locked"]);
                            extended.Add("lockout_date", user["lockout_date"]);
                        }

                        var tags = new JArray();
                        tags.Add("Administrator User Account");

                        // A missing or unparseable date leaves passwordSetDate at
                        // DateTime.MinValue, and that value adds no age tag.
                        DateTime.TryParse(extended["password_set_date"]?.ToString(), out DateTime passwordSetDate);
                        // The checks run oldest first and at most one age tag is added. A password
                        // set 8 months ago gets only the 6-month tag, one set 4 months ago gets
                        // the 3-month tag, and one set 2 months ago gets neither.
                        if(passwordSetDate != DateTime.MinValue && passwordSetDate < DateTime.Now.AddMonths(-6))
                        {
                            tags.Add("No Password Change 6 Months");
                        }
                        else if (passwordSetDate != DateTime.MinValue && passwordSetDate < DateTime.Now.AddMonths(-3))
                        {
                            tags.Add("No Password Change 3 Months");
                        }
                        // Tags are stored as the JSON text of the array, not as a nested array.
                        extended.Add("tags", tags.ToString());

                        // Merges the extended fields into the script's object. Same-named
                        // properties in item take the values from extended.
                        item.Merge(extended);

                        item["hostname"] = jo["hostname"]?.ToString() ?? Environment.MachineName;
                        item["asset_guid"] = jo["device_guid"];
                        // The hash input is hostname, asset guid and short username joined by
                        // underscores. The same admin on the same device therefore always gets the
                        // same entry_guid.
                        var entryGuid = EntryHasher.X80mBB7X26($"{item["hostname"]?.ToString()}_{item["asset_guid"]?.ToString()}_{item["username"]?.ToString()}");
                        item["entry_guid"] = entryGuid;

                        // If the script reports the same username twice, only the first entry is
                        // kept.
                        if (!entryGuids.Contains(entryGuid))
                        {
                            entryGuids.Add(entryGuid);
                            entries.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Add($@"[{this.displayName}] error on getting extended properties: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                    }
                }

                log.Add($@"[{this.displayName}] collected entries: {entries.Count}");

                // The file name uses the table name, so each run overwrites the previous result.
                // If no entries were collected, an empty array is written.
                var filepath = Path.Combine(@"%programdata%", "forensics", "tools", "data", $"{this.tableName}.json");
                log.Add($@"[{this.displayName}] saving results");
                try
                {
                    filepath = Environment.ExpandEnvironmentVariables(filepath);
                    FileInfo fileInfo = new FileInfo(filepath);
                    // Creates the data folder if it is missing, and does nothing if it already
                    // exists.
                    fileInfo.Directory.Create();

                    var j = new JArray(entries);
                    File.WriteAllText(filepath, j.ToString(Formatting.Indented));
                    log.Add($@"[{this.displayName}] results saved to: {filepath}");
                }
                catch (Exception ex)
                {
                    log.Add($@"[{this.displayName}] error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                }

                var results_url = jo["results_url"]?.ToString();
                var chunk_size = 100;

                if (!String.IsNullOrEmpty(results_url))
                {
                    if (entries.Count > 0)
                    {
                        log.Add($@"[{this.displayName}] sending entries");
                        // Splits the entries into lists of chunk_size. For example, 250 entries
                        // become groups of 100, 100 and 50.
                        var groups = new List<List<JObject>>();
                        var group = new List<JObject>();
                        foreach (var q in entries)
                        {
                            group.Add(q);
                            if(group.Count == chunk_size)
                            {
                                groups.Add(group);
                                group = new List<JObject>();
                            }
                        }
                        // Adds the final partial group. When the count is an exact multiple of
                        // 100, the last group is already full and none is added here.
                        if (group.Count > 0)
                            groups.Add(group);

                        foreach (var h in groups)
                        {
                            try
                            {
                                JObject payload = null;
                                // The agent format names a command and the table. The broker
                                // format instead forwards the job's host, hostname and callback
                                // URL, so the receiver can route the data.
                                if (fromAgent)
                                {
                                    payload = new JObject();
                                    payload.Add(@"cmd", @"send_data_windows_generic_artifacts");
                                    payload.Add(@"table", this.tableName);
                                    payload.Add(@"entries", new JArray(h));
                                }
                                else
                                {
                                    payload = new JObject();
                                    payload.Add(@"entries", new JArray(h));
                                    payload.Add(@"table", this.tableName);
                                    payload.Add(@"host", jo["host"]);
                                    payload.Add(@"hostname", jo["hostname"] ?? Environment.MachineName);
                                    payload.Add(@"broker_callback_url", jo["broker_callback_url"]);
                                }
                                // Each chunk is sent on its own. A failed POST is logged, and the
                                // remaining chunks are still sent.
                                await ForensicsCollector.APIClient.POST(results_url, payload);
                                log.Add($@"[{this.displayName}] sent entries: {h.Count}");
                            }
                            catch (Exception ex)
                            {
                                log.Add($@"[{this.displayName}] error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                            }
                        }
                    } else
                    {
                        log.Add($@"[{this.displayName}] sending skipped, no entries collected");
                    }
                } else
                {
                    log.Add($@"[{this.displayName}] results_url not found, sending entries to server skipped");
                }
            } catch (Exception ex)
            {
                log.Add($@"[{this.displayName}] error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Runs a collection with the job's own log from JobLog(config). configPath is not passed
        /// on.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        /// <summary>
        /// Sets the name used as the log prefix and the table name. The table name selects the
        /// embedded script, the output file name and the payload "table" value.
        /// </summary>
        public LocalAdminCollector()
        {
            this.displayName = @"Windows Local Administrators";
            this.tableName = @"forensics_windows_local_admin";

        }
    }
}
