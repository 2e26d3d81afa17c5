/*
 * Collects the machine's local administrator accounts by running a PowerShell script embedded in
 * the assembly, then enriches each account with fields from a saved local-users JSON file and tags
 * old passwords. ExecuteAsync drives the whole path: it extracts the script, runs it in a new
 * runspace and parses the first output object as a JSON array. It then merges in user details,
 * drops duplicates by a hashed entry id, saves the entries to a JSON file under %programdata%, and
 * POSTs them in chunks of 100 when the config gives a results_url. The method returns false only
 * when no script or no script output is found, and true in every other case, including logged
 * failures.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading.Tasks;

// forensics_windows_local_admin

namespace LocalAdminCollection
{
    class LocalAdminCollector : CollectorBase
    {
        /// <summary>
        /// Used only as the prefix of every log line.
        /// </summary>
        string displayName;
        /// <summary>
        /// Picks the embedded script by suffix, names the output file and is sent as the table name
        /// in each payload.
        /// </summary>
        string artifactName;
        /// <summary>
        /// Passes only the config on; configPath is not used.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => ExecuteAsync(config);

        /// <summary>
        /// Reads these config keys: from_agent, hostname, device_guid, results_url, host and
        /// broker_callback_url.
        /// </summary>
        public async Task<object> ExecuteAsync(JObject a)
        {
            JObject jo = a;
            Logger.LogConsole("[" + displayName + "] started");
            bool fromAgent;
            string from_agent;
            from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim();
            // The value is lowercased and trimmed first, so "True " counts as true; a missing key
            // or any other text gives false.
            fromAgent = (from_agent == "true");

            bool result;
            // Stays true for the whole run; the only false results come from the two early returns
            // below.
            result = await Task.FromResult<bool>(true);

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The lookup below matches this as a case-insensitive suffix, so any namespace
                // prefix on the stored resource name is accepted and the first match wins; with no
                // match resourceName becomes null.
                string resourceName = "v2.scripts." + artifactName + ".ps1";

                // extract artifact script
                resourceName = assembly
                    .GetManifestResourceNames()
                    .FirstOrDefault(str => (str ?? "").ToLower().EndsWith(resourceName.ToLower()));


                string script = null;

                // Skips opening a stream when no resource name matched, leaving script null so the
                // next check ends the run.
                if (!TextChecks.IsEmpty(resourceName))
                {
                    using (Stream stm = assembly.GetManifestResourceStream(resourceName))
                    using (StreamReader reader = new StreamReader(stm))
                        script = reader.ReadToEnd();
                }

                if (TextChecks.IsEmpty(script))
                {
                    Logger.LogConsole("[" + displayName + "] cannot extract powershell script. finished.");

                    return false;
                }


                // run script
                var powerShell = PowerShell.Create(RunspaceMode.NewRunspace);


                // The script text runs as a script block through Invoke-Command inside the fresh
                // runspace created above.
                powerShell.AddCommand("Invoke-Command");
                powerShell.AddParameter("ScriptBlock", ScriptBlock.Create(script));
                var results = powerShell.Invoke().Cast<PSObject>().ToList();

                string raw_results = null;
                // Only the first output object is used, and its text is expected to be a JSON
                // array of account objects.
                if (results.Count > 0) raw_results = results[0].ToString();

                // Errors are only logged; output produced alongside them is still processed.
                if (powerShell.HadErrors)
                {
                    foreach (var err in powerShell.Streams.Error)
                    {
                        Logger.LogConsole("[" + displayName + "] powershell error: " + err.Exception.Message);
                        Logger.LogConsole("[" + displayName + "] " + err.Exception.StackTrace);
                    }
                }


                if (TextChecks.IsEmpty(raw_results))
                {
                    Logger.LogConsole("[" + displayName + "] no data returned from powershell script. finished.");

                    return false;
                }


                var local_admins_raw = new List<JObject>();

                var entries = new List<JObject>();
                var entry_guids = new List<string>();

                try
                {
                    // A parse failure is caught below and leaves the list empty, so the run goes
                    // on and saves an empty array.
                    var a_raw = JArray.Parse(raw_results);
                    foreach (var token in a_raw)
                    {
                        // Array items that are not JSON objects are skipped.
                        var e = token as JObject;

                        if (e != null)
                        {

                            // adjust username, remove domain
                            e["username"] = e["username"]?.ToString()?.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)?.Last();

                            local_admins_raw.Add(e);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogConsole("[" + displayName + "] error: " + ex.Message +
                        (ex.InnerException != null ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                }

                var users_raw = new JArray();
                try
                {
                    // A missing or unparsable file is logged and leaves an empty array, so admins
                    // are kept but get none of the user fields below.
                    users_raw = JArray.Parse(System.IO.File.ReadAllText(Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\data\forensics_windows_local_users.json")));
                }
                catch (Exception ex)
                {
                    users_raw = new JArray(); Logger.LogConsole("[" + displayName + "] error on getting saved local users: " + ex.Message +
                        (ex.InnerException != null ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                }


                // Each admin has its own try, so an exception drops only that admin from the
                // entries.
                foreach (var local_admin in local_admins_raw)
                {
                    try
                    {
                        var extended_properties = new JObject();

                        // E.g. machine "pc01" and username "alice" give "PC01\alice".
                        extended_properties.Add("username_with_domain", Environment.MachineName.ToUpper() + "\\" + local_admin["username"]?.ToString());

                        // The match is an exact, case-sensitive comparison of the user's name with
                        // the trimmed username; the first match is used.
                        var local_user_properties = (JObject)users_raw.Where(user => (bool)(user["name"]?.ToString().Equals(local_admin["username"]?.ToString()))).FirstOrDefault();
                        if (local_user_properties != null)
                        {
                            extended_properties.Add("sid", local_user_properties["sid"]);
                            extended_properties.Add("disabled", local_user_properties["disabled"]);
                            extended_properties.Add("original_username", local_user_properties["original_username"]);
                            extended_properties.Add("upn", local_user_properties["upn"]);
                            extended_properties.Add("first_name", local_user_properties["first_name"]);
                            extended_properties.Add("last_name", local_user_properties["last_name"]);
                            extended_properties.Add("last_logon_date", local_user_properties["last_logon_date"]);
                            extended_properties.Add("change_date", local_user_properties["change_date"]);
                            extended_properties.Add("password_set_date", local_user_properties["password_set_date"]);
                            extended_properties.Add("creation_date", local_user_properties["creation_date"]);
                            extended_properties.Add("distinguished_name", local_user_properties["distinguished_name"]);
                            extended_properties.Add("is_locked", local_user_properties["is_locked"]);
                            extended_properties.Add("lockout_date", local_user_properties["lockout_date"]);
                        }

                        // Every entry gets the administrator tag; at most one password-age tag is
                        // added after it.
                        var tags = new JArray();
                        tags.Add("Administrator User Account");

                        DateTime password_set_date;
                        // A missing or unparsable date leaves DateTime.MinValue, which the checks
                        // below treat as unknown and add no password tag.
                        DateTime.TryParse(extended_properties["password_set_date"]?.ToString(), out password_set_date);

                        // Checked from the oldest limit down: a password set 7 months ago gets
                        // only the 6-month tag, 4 months ago the 3-month tag, 2 months ago
                        // neither.
                        if (password_set_date != DateTime.MinValue && password_set_date < DateTime.Now.AddMonths(-6))
                            tags.Add("No Password Change 6 Months");
                        else if (password_set_date != DateTime.MinValue && password_set_date < DateTime.Now.AddMonths(-3))
                            tags.Add("No Password Change 3 Months");

                        // Stored as JSON text in a string property, not as a nested array.
                        extended_properties.Add("tags", tags.ToString());

                        // Properties of the same name already on the admin object are replaced by
                        // the values built here.
                        local_admin.Merge(extended_properties);

                        // Falls back to the local machine name when the config has no hostname.
                        local_admin["hostname"] = jo["hostname"]?.ToString() ?? Environment.MachineName;
                        local_admin["asset_guid"] = jo["device_guid"];
                        // Built from hostname, asset_guid and username joined with underscores, so
                        // the same username seen twice on one host maps to one id.
                        var entry_guid = Hashing.ComputeHash(local_admin["hostname"]?.ToString() + "_" + local_admin["asset_guid"]?.ToString() + "_" + local_admin["username"]?.ToString());
                        local_admin["entry_guid"] = entry_guid;

                        // Only the first entry with a given id is kept; later duplicates are
                        // silently dropped.
                        if (!entry_guids.Contains(entry_guid))
                        {
                            entry_guids.Add(entry_guid);
                            entries.Add(local_admin);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogConsole("[" + displayName + "] error on getting extended properties: " + ex.Message +
                            (ex.InnerException != null ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                }




                Logger.LogConsole(string.Format("[{0}] collected entries: {1}", displayName, entries.Count));


                // The file is written even when no entries were collected, in which case it holds
                // an empty array.
                string outputPath = @"%programdata%\forensics\tools\data\" + artifactName + ".json";

                Logger.LogConsole("[" + displayName + "] saving results");
                try
                {
                    outputPath = Environment.ExpandEnvironmentVariables(outputPath);
                    // Creates the data folder if it does not exist yet.
                    new System.IO.FileInfo(outputPath).Directory.Create();
                    var arr = new JArray(entries);
                    System.IO.File.WriteAllText(outputPath, arr.ToString(Newtonsoft.Json.Formatting.Indented));

                    Logger.LogConsole("[" + displayName + "] results saved to: " + outputPath);
                }
                catch (Exception ex)
                {
                    // A save failure is only logged; sending still runs.
                    Logger.LogConsole("[" + displayName + "] error: " + ex.Message +
                       (ex.InnerException != null ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);

                }


                // send entries to backend, if results_url is not null
                string results_url = jo["results_url"]?.ToString();
                if (!TextChecks.IsEmpty(results_url))
                {
                    if (entries.Count > 0)
                    {
                        Logger.LogConsole("[" + displayName + "] sending entries");

                        // Entries are split in order into groups of this size, e.g. 250 entries
                        // give groups of 100, 100 and 50.
                        int chunk = 100;

                        var entryGroups = new List<List<JObject>>();
                        var g = new List<JObject>();
                        foreach (var entry in entries)
                        {
                            g.Add(entry);
                            if (g.Count == chunk)
                            {
                                entryGroups.Add(g);
                                g = new List<JObject>();
                            }
                        }
                        // Adds the last, partly filled group.
                        if (g.Count > 0) entryGroups.Add(g);


                        foreach (var entries_group in entryGroups)
                        {
                            try
                            {

                                JObject data_obj;

                                // The agent payload carries a command name and the table; the
                                // other form carries the table, host, hostname and callback URL
                                // taken from the config.
                                if (fromAgent)
                                {
                                    data_obj = new JObject();
                                    ((dynamic)data_obj).cmd = "send_data_windows_generic_artifacts";
                                    ((dynamic)data_obj).table = artifactName;
                                    ((dynamic)data_obj).entries = new JArray(entries_group);
                                }
                                else
                                {
                                    data_obj = new JObject();
                                    ((dynamic)data_obj).entries = new JArray(entries_group);
                                    ((dynamic)data_obj).table = artifactName;
                                    ((dynamic)data_obj).host = jo["host"];
                                    ((dynamic)data_obj).hostname = jo["hostname"] ?? Environment.MachineName;
                                    ((dynamic)data_obj).broker_callback_url = jo["broker_callback_url"];
                                }



                                // Each group is posted on its own; a failed post is logged and the
                                // remaining groups are still sent, with no retry.
                                await ForensicsCollector.APIClient.POST(results_url, data_obj);


                                Logger.LogConsole(string.Format("[{0}] sent entries: {1}", displayName, entries_group.Count));
                            }
                            catch (Exception ex)
                            {
                                Logger.LogConsole("[" + displayName + "] error: " + ex.Message +
                                  (ex.InnerException != null ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                            }
                        }

                    }
                    else
                    {
                        Logger.LogConsole("[" + displayName + "] sending skipped, no entries collected");

                    }
                }
                else
                {
                    Logger.LogConsole("[" + displayName + "] results_url not found, sending entries to server skipped");
                }

            }
            catch (Exception ex)
            {
                // Any failure not caught by an inner handler ends up here and the method still
                // returns true.
                Logger.LogConsole("[" + displayName + "] error: " + ex.Message +
                    (ex.InnerException != null ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return result;
        }



        /// <summary>
        /// Sets the two names that choose the script, the output file and the log prefix.
        /// </summary>
        public LocalAdminCollector()
        {
            displayName = "Windows Local Administrators";
            artifactName = "forensics_windows_local_admin";
        }

    }
}
