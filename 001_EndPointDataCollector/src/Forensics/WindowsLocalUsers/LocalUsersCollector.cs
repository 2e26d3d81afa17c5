/*
 * Collects the machine's local user accounts by running an embedded PowerShell script, parsing its
 * output as a JSON array, and adding account details for each user from the local machine's
 * account store. Each entry gets host and asset fields plus a hash used to drop duplicates. The
 * unique entries are written to a JSON file under %programdata% and, when the config has a
 * results_url, posted in chunks of 100. CollectAsync assigns the static Logger that GetUserInfo
 * also writes to, so GetUserInfo relies on CollectAsync having run first.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading.Tasks;
using EndPointDataCollector;

namespace Forensics.WindowsLocalUsers
{
    internal class LocalUsersCollector : CollectorBase
    {
        public static Log Logger;
        public static string CollectorName = "Windows Local Users";
        private string script;
        /// <summary>
        /// Passes the config on to CollectAsync together with the log that JobLog returns for it.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        public LocalUsersCollector() {
            script = "forensics_windows_local_users";
        }

        public override async Task<object> CollectAsync(JObject jo, Log logger)
        {
            LocalUsersCollector.Logger = logger;
            LocalUsersCollector.Logger.Add("[" + CollectorName + "] started");
            // Lower-casing and trimming come before the check, so " TRUE " turns agent mode on,
            // while a missing key gives null and leaves it off.
            var from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim();
            var from_agent_mode = from_agent == "true";
            // This is always true; the method returns false only at the two early exits below, and
            // errors logged later do not change the result.
            var success = await Task.FromResult(true);

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Matches the resource name by its suffix, ignoring case, and takes the first
                // match, so the resource's namespace prefix does not matter.
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.ToLower().EndsWith($"v2.scripts.{script}.ps1".ToLower()));
                string psScript = null;
                if (!string.IsNullOrWhiteSpace(resourceName))
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        psScript = reader.ReadToEnd();
                    }
                }

                if (string.IsNullOrWhiteSpace(psScript))
                {
                    LocalUsersCollector.Logger.Add("[" + CollectorName + "] cannot extract powershell script. finished.");
                    return false;
                }

                // The script runs in a fresh runspace, wrapped in Invoke-Command as a script
                // block.
                using var ps = PowerShell.Create(RunspaceMode.NewRunspace);
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create(psScript));
                var result = ps.Invoke().Cast<PSObject>().ToList();
                string psOutput = null;
                if (result.Count > 0)
                {
                    // Only the first output object is used, so the script must emit the whole JSON
                    // array as one value.
                    psOutput = result[0].ToString();
                }
                // PowerShell errors are only logged; if output exists, processing goes on with it.
                if (ps.HadErrors)
                {
                    foreach (var err in ps.Streams.Error)
                    {
                        LocalUsersCollector.Logger.Add("[" + CollectorName + "] powershell error: " + err.Exception.Message);
                        LocalUsersCollector.Logger.Add("[" + CollectorName + "] " + err.Exception.StackTrace);
                    }
                }
                if (string.IsNullOrWhiteSpace(psOutput))
                {
                    LocalUsersCollector.Logger.Add("[" + CollectorName + "] no data returned from powershell script. finished.");
                    return false;
                }
                var entriesAll = new List<JObject>();
                var entriesUnique = new List<JObject>();
                var hashs = new List<string>();
                try
                {
                    // If parsing fails, the error is logged and the list stays empty, so the run
                    // continues and saves an empty array; array elements that are not objects are
                    // skipped.
                    var data = JArray.Parse(psOutput);
                    foreach (var v in data)
                    {
                        if (v is JObject jv)
                        {
                            // Fields from GetUserInfo overwrite script fields of the same name,
                            // and by Newtonsoft's default merge settings its null values leave the
                            // script's values in place.
                            jv.Merge(GetUserInfo(jv["name"]?.ToString()));
                            entriesAll.Add(jv);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LocalUsersCollector.Logger.Add("[" + CollectorName + $"] error: {ex.Message}" + (ex.InnerException == null ? "" : $"\n\tinner message: {ex.InnerException.Message}") + $"\n\tstack trace: {ex.StackTrace}");
                }


                foreach (var jv in entriesAll)
                {
                    // add generic columns
                    try
                    {
                        // Falls back to this machine's name when the config has no hostname.
                        jv["hostname"] = jo["hostname"]?.ToString() ?? Environment.MachineName;
                        jv["asset_guid"] = jo["device_guid"];
                        // The eight fields are joined with "_", and a missing field becomes an
                        // empty segment, so two entries that agree on all eight get the same
                        // entry_guid.
                        var uguid = Hashing.CalculateHash(jv["hostname"]?.ToString() + "_" + jv["asset_guid"]?.ToString() + "_" + jv["disabled"]?.ToString() + "_" + jv["name"]?.ToString() + "_" + jv["full_name"]?.ToString() + "_" + jv["caption"]?.ToString() + "_" + jv["domain"]?.ToString() + "_" + jv["sid"]?.ToString());
                        jv["entry_guid"] = uguid;
                        // Only the first entry with a given hash is kept; the check is a linear
                        // search of the list.
                        if (!hashs.Contains(uguid))
                        {
                            hashs.Add(uguid);
                            entriesUnique.Add(jv);
                        }
                    }
                    catch (Exception ex)
                    {
                        LocalUsersCollector.Logger.Add("[" + CollectorName + $"] error: {ex.Message}" + (ex.InnerException == null ? "" : $"\n\tinner message: {ex.InnerException.Message}") + $"\n\tstack trace: {ex.StackTrace}");
                    }
                }

                LocalUsersCollector.Logger.Add($"[{CollectorName}] collected entries: {entriesUnique.Count}");

                // The %programdata% token is kept literally here and expanded inside the try
                // below, so a failure at that point is logged like any save error.
                var path = Path.Combine("%programdata%", "forensics", "tools", "data", script + ".json");

                // save the json result
                LocalUsersCollector.Logger.Add("[" + CollectorName + "] saving results");
                try
                {
                    path = Environment.ExpandEnvironmentVariables(path);
                    // Creates the whole folder chain if it is missing and does nothing if it
                    // already exists.
                    new FileInfo(path).Directory.Create();
                    JArray jResults = new JArray(entriesUnique);
                    File.WriteAllText(path, jResults.ToString(Newtonsoft.Json.Formatting.Indented));
                    LocalUsersCollector.Logger.Add("[" + CollectorName + "] results saved to: " + path);
                }
                catch (Exception ex)
                {
                    LocalUsersCollector.Logger.Add("[" + CollectorName + "] error: " + ex.Message + (ex.InnerException == null ? "" : $"\n\tinner message: {ex.InnerException.Message}") + $"\n\tstack trace: {ex.StackTrace}");
                }

                // send to server
                var results_url = jo["results_url"]?.ToString();
                // Without a results_url nothing is sent, but the JSON file has already been
                // written.
                if (string.IsNullOrWhiteSpace(results_url))
                {
                    LocalUsersCollector.Logger.Add("[" + CollectorName + "] results_url not found, sending entries to server skipped");
                }
                else
                {
                    if (entriesUnique.Count > 0)
                    {
                        LocalUsersCollector.Logger.Add("[" + CollectorName + "] sending entries");
                        // Splits the entries into groups of at most 100 in order; for example, 250
                        // entries give chunks of 100, 100 and 50.
                        var chunkSize = 100;
                        var chunks = new List<List<JObject>>();
                        var chunk = new List<JObject>();
                        foreach (var j in entriesUnique)
                        {
                            chunk.Add(j);
                            if (chunk.Count == chunkSize)
                            {
                                chunks.Add(chunk);
                                chunk = new List<JObject>();
                            }
                        }
                        // Adds the last partial chunk; when the count is an exact multiple of 100
                        // this list is empty and is left out.
                        if (chunk.Count > 0)
                        {
                            chunks.Add(chunk);
                        }

                        foreach (var c in chunks)
                        {
                            try
                            {
                                JObject jx = null;
                                // Agent mode sends a command name with the table and entries;
                                // otherwise the payload carries the host, hostname and broker
                                // callback URL from the config.
                                if (from_agent_mode)
                                {
                                    jx = new JObject();
                                    jx.Add("cmd", "send_data_windows_generic_artifacts");
                                    jx.Add("table", script);
                                    jx.Add("entries", new JArray(c));
                                }
                                else
                                {
                                    jx = new JObject();
                                    jx.Add("entries", new JArray(c));
                                    jx.Add("table", script);
                                    jx.Add("host", jo["host"]);
                                    jx.Add("hostname", jo["hostname"] ?? Environment.MachineName);
                                    jx.Add("broker_callback_url", jo["broker_callback_url"]);

                                }
                                // A failed POST is logged for that chunk only, and the remaining
                                // chunks are still sent.
                                await ForensicsCollector.APIClient.POST(results_url, jx);
                                LocalUsersCollector.Logger.Add($"[{CollectorName}] sent entries: {c.Count}");
                            }
                            catch (Exception ex)
                            {
                                LocalUsersCollector.Logger.Add("[" + CollectorName + "] error: " + ex.Message + (ex.InnerException == null ? "" : $"\n\tinner message: {ex.InnerException.Message}") + $"\n\tstack trace: {ex.StackTrace}");
                            }
                        }
                    }
                    else
                    {
                        LocalUsersCollector.Logger.Add("[" + CollectorName + "] sending skipped, no entries collected");
                    }
                }



            }
            catch (Exception ex)
            {
                LocalUsersCollector.Logger.Add("[" + CollectorName + "] error: " + ex.Message + (ex.InnerException == null ? "" : $"\n\tinner message: {ex.InnerException.Message}") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return success;
        }

        /// <summary>
        /// Looks the name up in the local machine's account store and returns an empty object when
        /// the name is blank, the account is not found, or a lookup throws. With elevated false it
        /// adds username; with elevated true it adds sid and disabled and an administrator tag
        /// instead. Errors go to the static Logger that CollectAsync sets.
        /// </summary>
        public static JObject GetUserInfo(string username, bool elevated = false)
        {
            var o = new JObject();
            try
            {
                if (!string.IsNullOrWhiteSpace(username))
                {
                    using (var pc = new PrincipalContext(ContextType.Machine))
                    {
                        var up = UserPrincipal.FindByIdentity(pc, username);
                        if (up != null)
                        {
                            var de = up.GetUnderlyingObject() as DirectoryEntry;

                            if (!elevated)
                            {
                                o.Add("username", up.SamAccountName);
                            }
                            else
                            {
                                o.Add("sid", up.Sid.ToString());
                                // An unknown Enabled state counts as not disabled.
                                o.Add("disabled", up.Enabled == null ? false : !up.Enabled.Value);
                            }
                            o.Add("original_username", up.SamAccountName);
                            o.Add("upn", up.UserPrincipalName);
                            // Without a given name, every word of the display name but the last is
                            // used: "Alpha Beta Gamma" gives "Alpha Beta", and a one-word display
                            // name gives an empty string.
                            o.Add("first_name", up.GivenName ?? (string.IsNullOrWhiteSpace(up.DisplayName) ? (string)null : string.Join(" ", up.DisplayName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Reverse().Skip(1).Reverse())));
                            // Without a surname, the last word of the display name is used,
                            // "Gamma" in the example above.
                            o.Add("last_name", up.Surname ?? (string.IsNullOrWhiteSpace(up.DisplayName) ? (string)null : up.DisplayName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last()));
                            o.Add("last_logon_date", up.LastLogon);
                            o.Add("change_date", GetFileTime(de, "whenChanged"));
                            o.Add("password_set_date", up.LastPasswordSet);
                            o.Add("creation_date", GetFileTime(de, "whenCreated"));
                            o.Add("distinguished_name", up.DistinguishedName);
                            o.Add("is_locked", up.IsAccountLockedOut());
                            o.Add("lockout_date", up.AccountLockoutTime);
                            // Built from the name passed in, not from the SamAccountName the
                            // lookup found.
                            o.Add("username_with_domain", Environment.MachineName + "\\" + username);

                            var tags = new JArray();

                            if (elevated)
                            {
                                tags.Add("Administrator User Account");
                            }

                            // The tags exclude each other: a password set eight months ago gets
                            // only the six-month tag, four months ago the three-month tag, two
                            // months ago neither. An unknown LastPasswordSet compares false and
                            // gets no tag.
                            if (up.LastPasswordSet < DateTime.Now.AddMonths(-6))
                            {
                                tags.Add("No Password Change 6 Months");
                            }
                            else if (up.LastPasswordSet < DateTime.Now.AddMonths(-3))
                            {
                                tags.Add("No Password Change 3 Months");
                            }

                            // Stored as JSON text in a string field rather than as a nested array.
                            o.Add("tags", tags.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Add("[" + CollectorName + $"] GetUserInfo error: {ex.Message}" + (ex.InnerException == null ? "" : $"\n\tinner message: {ex.InnerException.Message}") + $"\n\tstack trace: {ex.StackTrace}");
            }
            return o;
        }

        /// <summary>
        /// Returns null when the property is missing or has no values; otherwise it reads the first
        /// value as a Windows file time and converts it to local time.
        /// </summary>
        public static DateTime? GetFileTime(DirectoryEntry de, string p)
        {
            if (de.Properties.Contains(p) && de.Properties[p].Count > 0)
            {
                return DateTime.FromFileTime((long)de.Properties[p][0]);
            }
            return null;
        }
    }
}
