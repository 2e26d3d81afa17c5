/*
 * Labels kinds of change: amounts rising or falling, and hardware or software being added or
 * removed.
 */
namespace SystemMonitor.Changes
{
    enum SystemChangeKind
    {
        Increase,
        Decrease,
        New_Hardware,
        Hardware_Removed,
        Software_Installed,
        Software_Uninstalled
    }
}
