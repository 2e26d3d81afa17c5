using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace EndPointDataCollector.Collectors.EndpointSecurity
{
    /// <summary>
    /// forensics_edr_analysis: the detections the endpoint security software logged since the last
    /// run (Microsoft Defender Antivirus: a threat found, 1116, and the action taken on it, 1117),
    /// one EndpointSecuritySoftwareData record each. Read, saved and sent as EventLogAnalysis does.
    /// </summary>
    class EdrAnalysis : ForensicsCollectors.EventLogAnalysis
    {
        const string DefenderLog = "Microsoft-Windows-Windows Defender/Operational";

        protected override IEnumerable<(string logName, string query)> Queries(JObject jo)
        {
            // This is an XPath event filter. Both IDs go in one query, so detections and the
            // actions taken on them come from a single read of the channel.
            yield return (DefenderLog, "*[System[(EventID=1116 or EventID=1117)]]");
        }

        protected override JObject ToEntry(JObject jo, JObject record, Dictionary<string, string> data)
        {
            // An empty event data value counts as missing, so the entry gets null rather than "".
            string Get(string name) => data.TryGetValue(name, out var v) && v != "" ? v : null;
            // A missing or non-numeric Severity ID leaves the severity at 0.
            int.TryParse(Get("Severity ID"), out int severity);
            string path = DetectedFile(Get("Path"));
            // Hashes are taken only while the detected file is still on disk. If the file is gone,
            // FileExists is false and all three hashes are null.
            bool exists = path != null && File.Exists(path);
            string eventId = SystemValue(record, "EventID");
            string recordId = SystemValue(record, "EventRecordID");

            // Any ID other than 1116 is labelled action_taken, which relies on the query letting
            // only 1116 and 1117 through. DateTime prefers Detection Time and falls back to the
            // event's creation time.
            var entry = new EndpointSecuritySoftwareData
            {
                AssetGuid = jo.ItemOfPropertyName("asset_guid"),
                IpAddress = jo.ItemOfPropertyName("ip_address"),
                Hostname = Hostname(jo),
                EventId = eventId,
                EventType = eventId == "1116" ? "threat_detected" : "action_taken",
                Name = Get("Threat Name"),
                ThreatId = Get("Threat ID"),
                DetectionId = Get("Detection ID"),
                Severity = severity,
                Category = Get("Category Name"),
                FilePath = path,
                FileExists = exists,
                HashMD5 = exists ? FileHasher.Md5File(path) : null,
                HashSHA1 = exists ? FileHasher.Sha1File(path) : null,
                HashSHA256 = exists ? FileHasher.Sha256File(path) : null,
                ProcessName = Get("Process Name"),
                Username = Get("Detection User"),
                Action = Get("Action Name"),
                ErrorCode = Get("Error Code"),
                ErrorDescription = Get("Error Description"),
                ProductName = Get("Product Name"),
                ProductType = "antivirus",
                ProductVersion = Get("Product Version"),
                SignatureVersion = Get("Security intelligence Version"),
                EngineVersion = Get("Engine Version"),
                DetailLink = Get("FWLink"),
                Origin = Get("Origin Name"),
                Source = Get("Source Name"),
                DateTime = Get("Detection Time") ?? SystemValue(record, "TimeCreated", "@SystemTime"),
                EdrRecordId = recordId,
                EventLogChannel = SystemValue(record, "Channel"),
                Data = JsonConvert.SerializeObject(data),
            };
            var result = JObject.FromObject(entry);
            // The host, channel and record id identify the event, so a record read again yields
            // the same entry_guid. The key is lowercased so a change in hostname case doesn't
            // change the hash.
            result.Add("entry_guid", EntryHashing.HashString((entry.Hostname + "_" + entry.EventLogChannel + "_" + recordId).ToLower()));
            return result;
        }

        /// <summary>
        /// The first resource of a detection's path list ("file:_C:\x.exe;process:_pid:1,..."),
        /// without its kind prefix.
        /// </summary>
        static string DetectedFile(string resources)
        {
            if (resources == null) return null;
            // Only the first resource is kept. For example, "file:_C:\x.exe;process:_pid:1" gives
            // "C:\x.exe".
            string first = resources.Split(';')[0];
            int i = first.IndexOf(":_", StringComparison.Ordinal);
            // A resource without ":_" is returned whole.
            return i >= 0 ? first.Substring(i + 2) : first;
        }
    }
}
