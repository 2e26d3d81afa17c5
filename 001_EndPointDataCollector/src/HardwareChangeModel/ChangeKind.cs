/*
 * Names the kinds of hardware and software change that can be recorded.
 */
namespace HardwareChangeModel
{
    enum ChangeKind
    {
        Increase,
        Decrease,
        New_Hardware,
        Hardware_Removed,
        Software_Installed,
        Software_Uninstalled
    }
}
