using EndPointDataCollector;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// What the autoruns, macro, browsing history, file activity, packages, updater and directory
    /// jobs share, written as their sibling jobs do it: the entries' common fields, saving under
    /// results_path and sending to results_url, the state a job keeps between runs, and the host's
    /// user profiles.
    /// </summary>
    static class JobResults
    {
        /// <summary>
        /// Logs the start and takes the job's machine-wide mutex, which the job lets go by disposing
        /// it when it ends; null when another run holds it.
        /// </summary>
        public static HeldMutex Begin(Log log, string name, string mutexName)
        {
            log.Add(name + " started");
            var held = new HeldMutex(mutexName);
            if (!held.WaitOne(TimeSpan.FromMilliseconds(1)))
            {
                log.Add("canceled. another instance of " + name + " running.");
                return null;
            }
            log.Add("started collecting");
            return held;
        }

        /// <summary>A new entry with the common fields; entry_guid hashes asset_guid and the given parts.</summary>
        public static JObject Entry(JObject jo, params string[] idParts)
        {
            string assetGuid = jo.ItemOfPropertyName("asset_guid");
            return new JObject
            {
                { "hostname", jo.ItemOfPropertyName("hostname") ?? Environment.MachineName },
                { "asset_guid", assetGuid },
                { "ip_address", jo.ItemOfPropertyName("ip_address") },
                { "entry_guid", EntryHashing.HashString(assetGuid + "¦¦" + string.Join("¦¦", idParts)) }
            };
        }

        /// <summary>
        /// Saves {"entries": [...]} and sends the entries; true when they were delivered (nothing to
        /// send counts as delivered). An inventory (inventory: its name) sends the inventory payload,
        /// as cmd through the agent's call when from_agent (and saves the payload then), else posted
        /// as it is; the analysis and tracking jobs (inventory: null) post {cmd, entries} in batches
        /// of 100, as the IIS and file analyses do.
        /// </summary>
        public static async Task<bool> SaveAndSend(JObject jo, Log log, string inventory, string cmd, JArray entries)
        {
            log.Add(string.Format("collected entries: {0}", entries.Count));
            var payload = inventory == null ? null : new JObject
            {
                { "value", Convert.ToBase64String(Encoding.UTF8.GetBytes(entries.ToString(Formatting.None))) },
                { "device_id", jo.ItemOfPropertyName("asset_guid") },
                { "host", jo.ItemOfPropertyName("ip_address") },
                { "inventory", inventory },
                { "broker_callback_url", jo.ItemOfPropertyName("broker_callback_url") }
            };
            bool fromAgent = jo.ItemOfPropertyName("from_agent")?.ToLower()?.Trim() == "true";
            string results_url = jo.ItemOfPropertyName("results_url");
            Save(jo, log, payload, entries);

            if (results_url.IsEmptyOrNull())
            {
                log.Add("Setting results_url not found. Data sending skipped");
                return true;
            }
            if (entries.Count == 0)
            {
                log.Add("There is no logs found to be sent. Data sending skipped.");
                return true;
            }
            log.Add("sending data");
            bool delivered = true;
            try
            {
                if (payload == null)
                {
                    for (int i = 0; i < entries.Count; i += 100)
                    {
                        var batch = new JArray(entries.Skip(i).Take(100));
                        delivered &= await APIClient.POST(results_url, new JObject { { "cmd", cmd }, { "entries", batch } }) != null;
                    }
                }
                else if (fromAgent)
                {
                    var res = new APIClient(results_url).Call(new JObject { { "cmd", cmd }, { "content", payload } });
                    delivered = res.Success;
                    if (!delivered) log.Add("Data sending error: " + (res.Result ?? res.Raw ?? ""));
                }
                else
                {
                    delivered = await APIClient.POST(results_url, payload) != null;
                }
            }
            catch (Exception e)
            {
                Error(log, e);
                delivered = false;
            }
            log.Add(delivered ? $"Data was sent including entries: {entries.Count}" : "sending failed");
            return delivered;
        }

        /// <summary>
        /// Saves {"entries": [...]} under results_path, or the payload itself when from_agent and
        /// there is one.
        /// </summary>
        public static void Save(JObject jo, Log log, JObject payload, JArray entries)
        {
            string results_path = jo.ItemOfPropertyName("results_path");
            if (results_path.IsEmptyOrNull()) return;
            log.Add("saving results");
            try
            {
                var full_results_path = Environment.ExpandEnvironmentVariables(results_path);
                new FileInfo(full_results_path).Directory.Create();
                bool fromAgent = jo.ItemOfPropertyName("from_agent")?.ToLower()?.Trim() == "true";
                File.WriteAllText(full_results_path, (fromAgent && payload != null ? payload : new JObject { { "entries", entries } }).ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                Error(log, e);
            }
        }

        public static void Error(Log log, Exception e)
        {
            log.AddException(e);
            log.Add("error: " + e.Message + ((e.InnerException != null) ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
        }

        /// <summary>The job's state from its last run, in %programdata%\forensics\tools\settings.</summary>
        static string StatePath(string name) => Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", name + "_state.json");

        public static JObject LoadState(string name)
        {
            // Times stay text, as they were saved.
            try { return JsonConvert.DeserializeObject<JObject>(File.ReadAllText(StatePath(name)), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new JObject(); } catch { return new JObject(); }
        }

        public static void SaveState(string name, JObject state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath(name)));
            File.WriteAllText(StatePath(name), state.ToString());
        }

        /// <summary>Each user profile's SID and folder, from the ProfileList key.</summary>
        public static List<KeyValuePair<string, string>> Profiles()
        {
            var profiles = new List<KeyValuePair<string, string>>();
            using (var list = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                foreach (var sid in list?.GetSubKeyNames() ?? new string[0])
                {
                    var folder = list.OpenSubKey(sid)?.GetValue("ProfileImagePath") as string;
                    if (!folder.IsEmptyOrNull()) profiles.Add(new KeyValuePair<string, string>(sid, Environment.ExpandEnvironmentVariables(folder)));
                }
            }
            return profiles;
        }

        /// <summary>Runs a script that writes ConvertTo-Json; its objects, or null when it failed.</summary>
        public static JArray RunPowerShell(string script, Log log)
        {
            using (PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace))
            {
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create(script));
                var output = ps.Invoke().ToList();
                if (ps.HadErrors)
                {
                    log.Add("script executed with errors.");
                    foreach (var error in ps.Streams.Error.ToList()) log.Add("script error: " + error.Exception.Message);
                    return null;
                }
                string json = string.Concat(output.Select(o => o?.ToString())).Trim();
                // One object is written bare, none as nothing.
                return json.Length == 0 ? new JArray() : json.StartsWith("[") ? JArray.Parse(json) : new JArray(JObject.Parse(json));
            }
        }

        /// <summary>Adds the MD5, SHA1 and SHA256 of the file when it is there.</summary>
        public static void AddHashes(JObject entry, string path)
        {
            if (path.IsEmptyOrNull() || !File.Exists(path)) return;
            entry["hash_md5"] = FileHasher.Md5File(path);
            entry["hash_sha1"] = FileHasher.Sha1File(path);
            entry["hash_sha256"] = FileHasher.Sha256File(path);
        }
    }
}
