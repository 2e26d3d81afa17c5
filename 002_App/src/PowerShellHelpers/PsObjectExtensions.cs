using Newtonsoft.Json.Linq;
using System.Management.Automation;

namespace PowerShellHelpers
{
    static class PsObjectExtensions
    {
        public static string GetPropertyString(this PSObject obj, string propertyName)
        {
            string value = null;
            // A null object, missing property, null value or exception while reading all give
            // null.
            try { value = obj?.Properties[propertyName]?.Value?.ToString(); } catch { }
            return value;
        }

        /// <summary>
        /// Same null rules, but returns the value without calling ToString.
        /// </summary>
        public static object GetPropertyValue(this PSObject obj, string propertyName)
        {
            object value = null;
            try { value = obj?.Properties[propertyName]?.Value; } catch { }
            return value;
        }


    }
}
