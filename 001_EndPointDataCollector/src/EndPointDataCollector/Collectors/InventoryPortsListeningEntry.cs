namespace EndPointDataCollector.Collectors
{
    /// <summary>
    /// One listening TCP address and the process that holds it.
    /// </summary>
    class InventoryPortsListeningEntry
    {
        public string device { get; set; }
        public string hostname { get; set; }
        public string listeningaddress { get; set; }
        public string listeningport { get; set; }
        public string device_guid { get; set; }
        public string pid { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string entry_guid { get; set; }
        public string modified_entry_guid { get; set; }
    }
}
