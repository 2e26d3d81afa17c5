using System.Collections.Generic;
using Newtonsoft.Json;

namespace ForensicsCollector.Collectors
{

    /// <summary>
    /// Serialized with Newtonsoft.Json as one forensic record per autorun entry; every field is
    /// nullable so a value that could not be read is written as null rather than failing the
    /// record.
    /// </summary>
    [JsonObject]
    public class AutorunsEntry
    {
        /// <summary>
        /// Starts _json_errs as an empty list so parsing code can add messages without a null
        /// check, and the record always serializes an array, even when there are no errors.
        /// </summary>
        public AutorunsEntry()
        {
            _json_errs = new List<string>();
        }

        // Time at which the entry was collected on the host.
        [JsonProperty]
        public string time { get; set; }

        // MD5 hash of the raw script content
        [JsonProperty]
        public string script_md5 { get; set; }

        // UTC timestamp indicating when the script file was last mofidied.
        [JsonProperty]
        public string script_mod_time_utc { get; set; }

        // Entropy calcualted on the script file.
        [JsonProperty]
        public float? file_entropy { get; set; }

        // Length of the script file. This roughly corresponds to the length of the script_content+entry_location strings combined.
        [JsonProperty]
        public int? script_length { get; set; }

        // UTC timestamp of when the entry was first discovered. Only valid for stack entries as determined by the "Persistence: autoruns" detection.
        // Not sure exactly how this time is calculated.
        [JsonProperty]
        public string first_discovery_date { get; set; }

        // UTC timestamp of when the entry was last updated. Not sure what distinguishes an update from the initial criteria.
        [JsonProperty]
        public string last_update_date { get; set; }

        // File path extracted from the autoruns log
        [JsonProperty]
        public string entry_location { get; set; }

        // Standardized entry_location
        [JsonProperty]
        public string std_entry_location { get; set; }

        /// <summary>
        /// Raw entry text as collected; std_entry holds its standardized form, so keep the two in
        /// step when either is changed.
        /// </summary>
        [JsonProperty]
        public string entry { get; set; }

        // Standardized entry.
        [JsonProperty]
        public string std_entry { get; set; }

        // Boolean indicating whether the entry is enabled or not.
        [JsonProperty]
        public string enabled { get; set; }

        // Category of the autorun entry. E.g. (Logon, Explorer, etc)
        [JsonProperty]
        public string category { get; set; }

        // In our testing, this portion of the relativeimage path has always been "."
        [JsonProperty]
        public string device_id { get; set; }

        // The profile in which this autorun entry was enabled (e.g. profile name, default, etc).
        [JsonProperty]
        public string profile { get; set; }

        // description of the file
        [JsonProperty]
        public string description { get; set; }

        // VirusTotal detection count
        [JsonProperty]
        public int? vt_detection { get; set; }

        // VirusTotal source count
        [JsonProperty]
        public int? vt_source_count { get; set; }

        // VirusTotal detection link
        [JsonProperty]
        public string vt_permalink { get; set; }

        /// <summary>
        /// Numeric signature state kept as a nullable int, so null means the status was not read
        /// rather than unsigned.
        /// </summary>
        [JsonProperty]
        public int? signature_status { get; set; }

        // None, MS, Trusted Source, etc
        [JsonProperty]
        public string signature { get; set; }

        // Microsoft Corporation, Google Inc, etc
        [JsonProperty]
        public string company { get; set; }

        // The full path to the script/executable containing the autorun entry
        [JsonProperty]
        public string file_path { get; set; }

        // Command line extracted from the script file
        [JsonProperty]
        public string command_line { get; set; }

        // Normalized version of command_line
        [JsonProperty]
        public string command_line_normalized { get; set; }

        // Normalized file path
        [JsonProperty]
        public string file_path_normalized { get; set; }

        // Prduct Version extracted from the script/image (e.g. 5.1.14414.1012, 78.0.3904.70, etc)
        [JsonProperty]
        public string product_version { get; set; }

        // An md5 hash for the file
        [JsonProperty]
        public string hash_md5 { get; set; }

        // Sha1 hash of the script content or entry
        // See script_md5 comment
        [JsonProperty]
        public string hash_sha1 { get; set; }

        // PE sha1 uses pefile to compute several "shas" and then hashes them all together into one hash called imphash
        [JsonProperty]
        public string hash_pe_sha1 { get; set; }

        // PE sha256
        // See hashPE_sha1
        [JsonProperty]
        public string hash_pe_sha256 { get; set; }

        // Sha256 hash of the script content or entry
        // See script_md5 comment
        [JsonProperty]
        public string hash_sha256 { get; set; }

        // PE imphash
        // See hashPE_sha1
        [JsonProperty]
        public string hash_imphash { get; set; }

        // Computer name of the host where the entry was collected.
        [JsonProperty]
        public string ps_computer_name { get; set; }

        // Boolean indicating whether the entry was signed or not
        // Obsoleted in favor of signature_status
        public int? is_signed { get; set; }

        // Internal parsing errors
        [JsonProperty]
        public List<string> _json_errs { get; set; }

        /// <summary>
        /// Serialized like the other fields; nothing here fills it, so it stays null unless
        /// collection code sets it.
        /// </summary>
        [JsonProperty]
        public string entry_guid { get; set; }

        /// <summary>
        /// Full script text; script_length and the script hashes are derived from it, so leaving it
        /// unset keeps those null as well.
        /// </summary>
        [JsonProperty]
        public string script_content { get; set; }

        /// <summary>
        /// Nullable int used as a flag, so null stays distinct from 0 when the check was not run.
        /// </summary>
        [JsonProperty]
        public int? is_encoded { get; set; }
    }
}
