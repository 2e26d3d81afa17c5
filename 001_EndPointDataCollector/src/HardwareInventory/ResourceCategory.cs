/*
 * Names six kinds of resource, from physical memory and CPU to applications.
 */
namespace HardwareInventory {
    enum ResourceCategory {
        Physical_Memory,
        CPU,
        Total_Disk_Size,
        USB_Device,
        System_Driver,
        Application
    }
    
}
