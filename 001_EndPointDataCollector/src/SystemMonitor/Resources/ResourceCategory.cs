/*
 * Names the resource categories; with no explicit values, members are numbered 0 through 5 in the
 * order listed.
 */
namespace SystemMonitor.Resources
{
    enum ResourceCategory
    {
        Physical_Memory,
        CPU,
        Total_Disk_Size,
        USB_Device,
        System_Driver,
        Application
    }
}
