using System.Management.Automation;

namespace EndPointDataCollector
{
    internal static class PSObjectExtensions
    {
        public static string GetPropertyString(this PSObject obj, string propertyName)
        {
            string text = null;
            // Any exception while reading is swallowed, so callers get null, the same as for a
            // null object or missing property.
            try
            {
                text = obj?.Properties[propertyName]?.Value?.ToString();
            }
            catch
            {
            }
            return text;
        }

        public static string GetStringPropertyValue(this PSObject obj, string propertyName) => obj.GetPropertyString(propertyName);

        public static object GetPropertyValue(this PSObject obj, string propertyName)
        {
            object value = null;
            try
            {
                value = obj?.Properties[propertyName]?.Value;
            }
            catch
            {
            }
            return value;
        }
    }
}

/// <summary>
/// The PSObject reads under the names the jobs call them by.
/// </summary>
static class PowerShellPropertyReader
{
    public static object GetValue(PSObject obj, string propertyName) => EndPointDataCollector.PSObjectExtensions.GetPropertyValue(obj, propertyName);
    public static string GetString(PSObject obj, string propertyName) => EndPointDataCollector.PSObjectExtensions.GetPropertyString(obj, propertyName);
    public static string GetValueFromProperty(PSObject obj, string propertyName) => EndPointDataCollector.PSObjectExtensions.GetPropertyString(obj, propertyName);
}
