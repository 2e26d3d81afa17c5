/*
 * Names the hardware and software categories an inventory entry can belong to.
 */
namespace InventoryModel
{
    enum InventoryCategory
    {
        Physical_Memory,
        CPU,
        Total_Disk_Size,
        USB_Device,
        System_Driver,
        Application
    }
}
