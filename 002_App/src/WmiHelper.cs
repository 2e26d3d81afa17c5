using System.Management;
using WmiExtensions;

/// <summary>
/// WMI property reads under the names the jobs call; they hand on to ManagementObjectExtensions.
/// </summary>
static partial class WmiHelper
{
    public static string ValueOfPropertyName(ManagementObject obj, string name) => obj.GetPropertyString(name);
}

static partial class WmiHelper
{
    public static string WlrQcuZhuQ(this ManagementObject obj, string name) => obj.GetPropertyString(name);
}
