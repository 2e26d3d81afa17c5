namespace EndPointDataCollector.Collectors
{
    /// <summary>
    /// One firewall product of root\SecurityCenter2 FirewallProduct.
    /// </summary>
    class InventorySecurityCenterFirewallEntry
    {
        public string device { get; set; }
        public string device_guid { get; set; }
        public string hostname { get; set; }
        public string display_name { get; set; }
        public string instance_guid { get; set; }
        public string product_path { get; set; }
        public string reporting_path { get; set; }
        public string state { get; set; }
        public string timestamp { get; set; }
        /// <summary>
        /// These states are not nullable, so a state that was never set is sent as 0, the same as a
        /// read 0.
        /// </summary>
        public int running_state { get; set; }
        public int health_status { get; set; }
        public int update_state { get; set; }
        public string entry_guid { get; set; }
    }
}
