namespace EndPointDataCollector.Collectors
{
    /// <summary>
    /// The computer: Win32_ComputerSystem, Win32_OperatingSystem and the BitLocker state.
    /// </summary>
    class InventoryComputerAnalysisEntry
    {
        /// <summary>
        /// These names have no JsonProperty attribute, so Json.NET writes them exactly as spelled.
        /// </summary>
        public string device { get; set; }
        public string hostname { get; set; }
        public string name { get; set; }
        public string caption { get; set; }
        public string description { get; set; }
        public string status { get; set; }
        public string dns_hostname { get; set; }
        public string domain { get; set; }
        public string manufacturer { get; set; }
        public string model { get; set; }
        public string system_type { get; set; }
        /// <summary>
        /// A byte count, so it is a long: a machine with more than 2 GiB of memory would overflow
        /// an int.
        /// </summary>
        public long total_physical_memory { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Nullable, so an unknown BitLocker state stays apart from every numeric state.
        /// </summary>
        public int? bitlocker_status { get; set; }
        public string os_name { get; set; }
        public string serial_number { get; set; }
        public string version { get; set; }
        public string build_number { get; set; }
        public string codeset { get; set; }
        public string csd_version { get; set; }
        /// <summary>
        /// This is a long for the same reason as total_physical_memory.
        /// </summary>
        public long free_physical_memory { get; set; }
        public long free_space_in_paging_files { get; set; }
        public string last_boot_time { get; set; }
        public string device_guid { get; set; }
        public string entry_guid { get; set; }
        public string modified_entry_guid { get; set; }
    }
}
