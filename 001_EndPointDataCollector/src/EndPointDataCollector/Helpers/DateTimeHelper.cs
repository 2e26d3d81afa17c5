using EndPointThreatAnalysis;
using System;
using System.Globalization;

namespace EndPointDataCollector.Helpers
{
    /// <summary>Dates as tools print them (sigcheck's "Signing date"); null when none or unreadable.</summary>
    public static partial class DateTimeHelper
    {
        internal static DateTime? ParseDateString(LogSource source, string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text == "n/a")
                return null;
            // en-US fixes the month and day order regardless of the machine culture. AssumeLocal
            // reads a text without a zone as local time.
            if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AssumeLocal, out DateTime time))
                return time;
            // An unreadable date is logged and gives null rather than throwing.
            AVLog.Log(source, "ParseDateString: not a date: \"" + text + "\"");
            return null;
        }

        public static DateTime? ParseDateString(string text, object provider) => ParseDateString(default(LogSource), text);
    }
}
