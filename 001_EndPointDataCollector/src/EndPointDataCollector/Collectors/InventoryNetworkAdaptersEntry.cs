namespace EndPointDataCollector.Collectors
{
    /// <summary>
    /// One IP-enabled adapter of Win32_NetworkAdapterConfiguration.
    /// </summary>
    class InventoryNetworkAdaptersEntry
    {
        /// <summary>
        /// These names have no JsonProperty attribute, so Json.NET writes them exactly as spelled.
        /// </summary>
        public string device { get; set; }
        public string hostname { get; set; }
        public string ipaddress { get; set; }
        public string defaultipgateway { get; set; }
        public string dnsdomain { get; set; }
        public string dnsdomainsuffix { get; set; }
        public string dhcpserver { get; set; }
        public string adapterid { get; set; }
        /// <summary>
        /// A plain bool, so a value that was never set is sent as false.
        /// </summary>
        public bool dhcpenabled { get; set; }
        public string macaddress { get; set; }
        public string description { get; set; }
        public bool promiscuousmode { get; set; }
        public string device_guid { get; set; }
        public string entry_guid { get; set; }
        public string modified_entry_guid { get; set; }
    }
}
