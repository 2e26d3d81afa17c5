/*
 * Declares two enumerations: one names categories of system inventory, the other names kinds of
 * device or software change.
 */
using System.Management;

namespace SystemInventory
{
    /// <summary>
    /// Members have no explicit values, so each gets its declaration position as its integer value,
    /// starting at zero.
    /// </summary>
    internal enum InventoryCategory
    {
        Physical_Memory,
        CPU,
        Total_Disk_Size,
        USB_Device,
        System_Driver,
        Application
    }
}
namespace DeviceChangeMonitoring
{
    internal enum DeviceChangeKind
    {
        Increase,
        Decrease,
        New_Hardware,
        Hardware_Removed,
        Software_Installed,
        Software_Uninstalled
    }
}
