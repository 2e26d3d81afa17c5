using EndPointDataCollector;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// forensics_windows_file_activity_tracking: the files created, changed and deleted in the
    /// job's "folders" since the last run's snapshot (per file: size and last write time), which
    /// is kept only once that run's changes were delivered.
    /// </summary>
    class FileActivityTracking : TrackingTaskBase
    {
        const string StateName = "file_activity_tracking";

        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => TrackAsync(config, JobLog(config));

        public async Task<object> TrackAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "file_activity_tracking", "forensics_windows_file_activity_tracking");
            if (running == null) return false;
            var state = JobResults.LoadState(StateName);
            var entries = new JArray();
            foreach (var folder in ConfigReader.I6xKopW1b3(jo["folders"]).Select(f => Environment.ExpandEnvironmentVariables(f.ToString())))
            {
                // A folder that is not there is skipped and its snapshot kept, so its files are
                // not reported as deleted.
                if (!Directory.Exists(folder))
                {
                    log.Add("folder not found: " + folder);
                    continue;
                }
                var current = Snapshot(folder);
                foreach (var change in Compare(state[folder] as JObject ?? new JObject(), current))
                {
                    var file = (JObject)(current[change.Key] ?? state[folder][change.Key]);
                    var entry = JobResults.Entry(jo, change.Key, change.Value, (string)file["last_write_time"]);
                    entry["folder"] = folder;
                    entry["file_path"] = change.Key;
                    entry["action"] = change.Value;
                    entry["size"] = file["size"];
                    entry["last_write_time"] = file["last_write_time"];
                    if (change.Value != "deleted") JobResults.AddHashes(entry, change.Key);
                    entries.Add(entry);
                }
                state[folder] = current;
            }

            var result = await JobResults.SaveAndSend(jo, log, null, "send_data_windows_file_activity_tracking_results", entries);
            if (result) JobResults.SaveState(StateName, state);
            log.Add("file_activity_tracking finished");
            return result;
        }

        static JObject Snapshot(string folder)
        {
            var snapshot = new JObject();
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                snapshot[file.FullName] = new JObject { { "size", file.Length }, { "last_write_time", file.LastWriteTimeUtc.ToString("o") } };
            }
            return snapshot;
        }

        /// <summary>Each file that is new ("created"), differs ("changed") or is gone ("deleted").</summary>
        internal static List<KeyValuePair<string, string>> Compare(JObject previous, JObject current)
        {
            var changes = new List<KeyValuePair<string, string>>();
            foreach (var file in current.Properties())
            {
                var before = previous[file.Name];
                if (before == null) changes.Add(new KeyValuePair<string, string>(file.Name, "created"));
                else if (!JToken.DeepEquals(before, file.Value)) changes.Add(new KeyValuePair<string, string>(file.Name, "changed"));
            }
            changes.AddRange(previous.Properties().Where(p => current[p.Name] == null).Select(p => new KeyValuePair<string, string>(p.Name, "deleted")));
            return changes;
        }
    }
}
