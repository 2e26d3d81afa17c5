namespace SecurityCenterInventory
{
    /// <summary>
    /// The antivirus products of root\SecurityCenter2 (AntiVirusProduct), collected, saved and
    /// sent as the firewall inventory does its products.
    /// </summary>
    class AntivirusInventory : FirewallInventory.FirewallInventoryCollector
    {
        protected override string ProductClass => "AntiVirusProduct";
        protected override string InventoryName => "security_center_antivirus";
    }

    /// <summary>
    /// The antispyware products of root\SecurityCenter2 (AntiSpywareProduct), collected, saved and
    /// sent as the firewall inventory does its products.
    /// </summary>
    class SecuritySoftwareCheck : FirewallInventory.FirewallInventoryCollector
    {
        protected override string ProductClass => "AntiSpywareProduct";
        protected override string InventoryName => "security_software";
    }
}
