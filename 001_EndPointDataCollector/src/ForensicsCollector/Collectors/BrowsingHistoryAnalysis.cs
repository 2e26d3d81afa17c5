using EndPointDataCollector;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// forensics_browsing_history_analysis: the visits in each user profile's Chrome and Edge
    /// History and Firefox places.sqlite files since the last run. The state keeps, per file, the
    /// time of the last visit reported, and moves on only once the visits were delivered.
    /// </summary>
    class BrowsingHistoryAnalysis : AnalysisTaskBase
    {
        const string StateName = "browsing_history_analysis";

        const string ChromiumQuery = "SELECT v.visit_time, u.url, u.title FROM visits v JOIN urls u ON u.id = v.url WHERE v.visit_time > $since ORDER BY v.visit_time";
        const string FirefoxQuery = "SELECT v.visit_date, p.url, p.title FROM moz_historyvisits v JOIN moz_places p ON p.id = v.place_id WHERE v.visit_date > $since ORDER BY v.visit_date";

        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => AnalyzeAsync(config, JobLog(config));

        public async Task<object> AnalyzeAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "browsing_history_analysis", "forensics_browsing_history_analysis");
            if (running == null) return false;
            var state = JobResults.LoadState(StateName);
            var entries = new JArray();
            foreach (var profile in JobResults.Profiles())
            {
                var local = Path.Combine(profile.Value, "AppData", "Local");
                var files = new List<KeyValuePair<string, string>>();
                files.AddRange(HistoryFiles(Path.Combine(local, "Google", "Chrome", "User Data"), "History").Select(f => new KeyValuePair<string, string>("chrome", f)));
                files.AddRange(HistoryFiles(Path.Combine(local, "Microsoft", "Edge", "User Data"), "History").Select(f => new KeyValuePair<string, string>("edge", f)));
                files.AddRange(HistoryFiles(Path.Combine(profile.Value, "AppData", "Roaming", "Mozilla", "Firefox", "Profiles"), "places.sqlite").Select(f => new KeyValuePair<string, string>("firefox", f)));
                foreach (var file in files)
                {
                    long since = (long?)state[file.Value] ?? 0;
                    try
                    {
                        foreach (var visit in ReadVisits(file.Value, file.Key == "firefox" ? FirefoxQuery : ChromiumQuery, since))
                        {
                            string visitTime = VisitTime(file.Key, visit.Key).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                            var entry = JobResults.Entry(jo, file.Key, profile.Key, visit.Value[0], visitTime);
                            entry["browser"] = file.Key;
                            entry["user_sid"] = profile.Key;
                            entry["history_file"] = file.Value;
                            entry["url"] = visit.Value[0];
                            entry["title"] = visit.Value[1];
                            entry["visit_time"] = visitTime;
                            entries.Add(entry);
                            since = Math.Max(since, visit.Key);
                        }
                        state[file.Value] = since;
                    }
                    catch (Exception e)
                    {
                        // A file that is no history database is logged and the others are still read.
                        log.Add("history file not read: " + file.Value);
                        JobResults.Error(log, e);
                    }
                }
            }

            var result = await JobResults.SaveAndSend(jo, log, null, "send_data_browsing_history_analysis_results", entries);
            if (result) JobResults.SaveState(StateName, state);
            log.Add("browsing_history_analysis finished");
            return result;
        }

        /// <summary>The file in each browser profile folder under the user data folder.</summary>
        static IEnumerable<string> HistoryFiles(string userData, string fileName)
        {
            if (!Directory.Exists(userData)) return new string[0];
            return Directory.GetDirectories(userData).Select(d => Path.Combine(d, fileName)).Where(File.Exists);
        }

        /// <summary>Reads a copy, since the browser holds the file open; visit time → (url, title).</summary>
        static List<KeyValuePair<long, string[]>> ReadVisits(string file, string query, long since)
        {
            string copy = Path.GetTempFileName();
            var visits = new List<KeyValuePair<long, string[]>>();
            try
            {
                File.Copy(file, copy, true);
                using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = query;
                    command.Parameters.AddWithValue("$since", since);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            visits.Add(new KeyValuePair<long, string[]>(reader.GetInt64(0), new[] { reader.IsDBNull(1) ? null : reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2) }));
                        }
                    }
                }
            }
            finally
            {
                File.Delete(copy);
            }
            return visits;
        }

        /// <summary>Chrome and Edge count microseconds from 1601-01-01 UTC, Firefox from 1970-01-01 UTC.</summary>
        internal static DateTime VisitTime(string browser, long value)
        {
            var epoch = browser == "firefox" ? DateTime.UnixEpoch : new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddTicks(value * 10);
        }
    }
}
