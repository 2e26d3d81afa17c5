/*
 * Reads a named property from a PSObject, as a string or raw value, returning null when the
 * object, property or value is null or the lookup throws.
 */
using System.Management.Automation;

namespace PowerShellExtensions
{
    internal static class PsObjectExtensions
    {
        public static string GetPropertyString(this PSObject o, string r)
        {
            string rtn = null;
            try
            {
                // ToString runs inside the try, so a throwing getter or ToString also yields null.
                rtn = o?.Properties[r]?.Value?.ToString();
            }
            catch
            {
            }
            return rtn;
        }

        public static object GetPropertyValue(this PSObject o, string r)
        {
            object rtn = null;
            try
            {
                rtn = o?.Properties[r]?.Value;
            }
            catch
            {
            }
            return rtn;
        }
    }
}
