using System.Management;
using WmiExtensions;

/// <summary>
/// WMI property reads under the names the jobs call; they hand on to ManagementObjectExtensions.
/// </summary>
static partial class WmiHelper
{
    /// <summary>
    /// Every string read here goes through GetPropertyString, so all names follow one rule.
    /// </summary>
    public static string ValueOfPropertyName(ManagementObject obj, string name) => obj.GetPropertyString(name);
}

static partial class WmiHelper
{
    /// <summary>
    /// This is an extension, so it is called as obj.WlrQcuZhuQ(name).
    /// </summary>
    public static string WlrQcuZhuQ(this ManagementObject obj, string name) => obj.GetPropertyString(name);
}

static partial class WmiPropertyReader
{
    public static string GetString(ManagementObject obj, string name) => obj.GetPropertyString(name);
    public static string XdJunAjsnE(ManagementObject obj, string name) => obj.GetPropertyString(name);
    public static string j0Fl1BEnZg(ManagementObject obj, string name) => obj.GetPropertyString(name);
    /// <summary>
    /// These return the value as read, not converted to text.
    /// </summary>
    public static object GetValue(ManagementObject obj, string name) => obj.GetPropertyValue(name);
    public static object sD2ux2hWPN(ManagementObject obj, string name) => obj.GetPropertyValue(name);
}

static partial class WmiHelper
{
    /// <summary>
    /// These are extensions over the same two reads as above.
    /// </summary>
    public static string GetStringPropertyValue(this ManagementObject obj, string name) => obj.GetPropertyString(name);
    public static object GetManagementPropertyValue(this ManagementObject obj, string name) => obj.GetPropertyValue(name);
}
