/*
 * Reads a named WMI property from a possibly null ManagementObject, either as a string or as the
 * raw value.
 */
using System.Management;

namespace WmiExtensions
{
    // Extension methods for safe ManagementObject property access
    internal static class ManagementObjectExtensions
    {
        public static string GetPropertyString(this ManagementObject Obj, string PropName)
        {
            string temp = null;
            // Any exception here is swallowed, so the caller gets null and cannot tell a failed
            // lookup from a property whose value is null.
            try
            {
                temp = Obj?.Properties[PropName]?.Value?.ToString();
            }
            catch { }
            return temp;
        }

        public static object GetPropertyValue(this ManagementObject Obj, string PropName)
        {
            object temp = null;
            try
            {
                temp = Obj?.Properties[PropName]?.Value;
            }
            catch { }
            return temp;
        }
    }
}
