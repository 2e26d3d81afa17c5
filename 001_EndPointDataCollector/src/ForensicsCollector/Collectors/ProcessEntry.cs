/*
 * Holds one process record as a flat bag of text fields, plus two nullable integers and an error
 * list, for Newtonsoft.Json to serialize. Other code fills the properties; the class has no logic
 * beyond making sure the error list exists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Timers;

namespace ForensicsCollector.Collectors
{
    /// <summary>
    /// [JsonObject] with no arguments keeps opt-out member serialization, so each public property
    /// is written; the [JsonProperty] attributes add no renames, so the JSON keys are the
    /// snake_case member names exactly as spelled.
    /// </summary>
    [JsonObject]
    public class ProcessEntry
    {
        /// <summary>
        /// Starting with an empty list lets callers append errors straight away without a null
        /// check.
        /// </summary>
        public ProcessEntry()
        {
            this._json_errs = new List<string>();
        }

        [JsonProperty]
        public string hash_sha256 { get; set; }

        [JsonProperty]
        public string device_id { get; set; }

        [JsonProperty]
        public string ps_computer_name { get; set; }

        [JsonProperty]
        public string process_name { get; set; }

        [JsonProperty]
        public string file_path { get; set; }

        /// <summary>
        /// Each "_normalized" property sits beside its raw counterpart, so both forms go into the
        /// output.
        /// </summary>
        [JsonProperty]
        public string file_path_normalized { get; set; }

        [JsonProperty]
        public string command_line { get; set; }

        [JsonProperty]
        public string command_line_normalized { get; set; }

        [JsonProperty]
        public string process_id { get; set; }

        [JsonProperty]
        public string description { get; set; }

        [JsonProperty]
        public string file_version { get; set; }

        [JsonProperty]
        public string product_version { get; set; }

        [JsonProperty]
        public string company { get; set; }

        [JsonProperty]
        public string username { get; set; }

        [JsonProperty]
        public string original_file_name { get; set; }

        [JsonProperty]
        public string logon_guid { get; set; }

        [JsonProperty]
        public string logon_id { get; set; }

        [JsonProperty]
        public string terminal_session_id { get; set; }

        [JsonProperty]
        public string integrity_level { get; set; }

        [JsonProperty]
        public string parent_process_guid { get; set; }

        [JsonProperty]
        public string parent_process_id { get; set; }

        [JsonProperty]
        public string parent_process_name { get; set; }

        [JsonProperty]
        public string parent_file_path { get; set; }

        [JsonProperty]
        public string parent_file_path_normalized { get; set; }        

        [JsonProperty]
        public string parent_command_line { get; set; }

        [JsonProperty]
        public string parent_command_line_normalized { get; set; }

        [JsonProperty]
        public string parent_current_directory { get; set; }

        [JsonProperty]
        public string parent_current_directory_normalized { get; set; }

        [JsonProperty]
        public string parent_username { get; set; }

        [JsonProperty]
        public string current_directory { get; set; }

        [JsonProperty]
        public string current_directory_normalized { get; set; }

        /// <summary>
        /// The nullable type lets an unknown status serialize as JSON null rather than 0, under
        /// default serializer settings.
        /// </summary>
        [JsonProperty]
        public int? signature_status { get; set; }

        [JsonProperty]
        public string signature { get; set; }

        [JsonProperty]
        public string signature_dn { get; set; }

        /// <summary>
        /// This is an int? rather than a bool, so it can hold more than two states, including null
        /// for "not determined".
        /// </summary>
        [JsonProperty]
        public int? is_signed { get; set; }

        [JsonProperty]
        public string hash_md5 { get; set; }

        [JsonProperty]
        public string hash_sha1 { get; set; }

        /// <summary>
        /// The error list is marked for serialization, so any problems recorded while building the
        /// entry travel with the record itself.
        /// </summary>
        [JsonProperty]
        public List<string> _json_errs { get; set; }

        [JsonProperty]
        public string entry_guid { get; set; }
    }
}
