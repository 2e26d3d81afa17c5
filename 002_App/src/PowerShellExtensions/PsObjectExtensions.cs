/*
 * Extension methods that read a named property from a PSObject, as text or as the raw value,
 * returning null when the object, property or value is missing or when the lookup throws.
 */
using System.Management.Automation;

namespace PowerShellExtensions
{
    static class PsObjectExtensions
    {
        public static string GetPropertyString(this PSObject src, string realName)
        {
            string val = null;
            try
            {
                val = src?.Properties[realName]?.Value?.ToString();
            }
            catch
            {

            }
            return val;
        }

        public static object GetPropertyValue(this PSObject src, string realName)
        {
            object val = null;
            try
            {
                val = src?.Properties[realName]?.Value;
            }
            catch
            {

            }
            return val;
        }
    }
}
