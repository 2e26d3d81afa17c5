/*
 * Lists six entry kinds: memory, CPU, disk size, USB, drivers, applications.
 */
namespace Lf4YAj6WvXtfkUSBhvW
{
    enum ApplicationCompatibilityEntry
    {
        Physical_Memory,
        CPU,
        Total_Disk_Size,
        USB_Device,
        System_Driver,
        Application
    }
}
