using System;

namespace EndPointDataCollector.Collectors
{
    /// <summary>
    /// One application of the registry's Uninstall keys.
    /// </summary>
    class InventoryAppsInstalledEntry
    {
        /// <summary>
        /// These names have no JsonProperty attribute, so Json.NET writes them exactly as spelled.
        /// Renaming a property renames its field.
        /// </summary>
        public string device { get; set; }
        public string hostname { get; set; }
        public string displayname { get; set; }
        public string publisher { get; set; }
        public string displayversion { get; set; }
        /// <summary>
        /// These are nullable, so a version part that is absent can hold no value instead of 0.
        /// </summary>
        public int? version_level1 { get; set; }
        public int? version_level2 { get; set; }
        public int? version_level3 { get; set; }
        public int? version_level4 { get; set; }
        public string versionmajor { get; set; }
        public string versionminor { get; set; }
        public string install_location { get; set; }
        public DateTime? install_date { get; set; }
        public DateTime? executable_creation_date { get; set; }
        public string entry_guid { get; set; }
        public string modified_entry_guid { get; set; }
        public string device_guid { get; set; }
    }
}
