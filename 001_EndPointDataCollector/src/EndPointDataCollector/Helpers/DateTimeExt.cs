using System;

namespace EndPointDataCollector.Helpers
{
    /// <summary>
    /// Times as the results carry them: ISO 8601 in UTC, null for no time.
    /// </summary>
    public static partial class DateTimeExt
    {
        public static string ToJSONTime(this DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        public static string ToJSONTime(this DateTime? time)
        {
            return time?.ToJSONTime();
        }
    }
}

namespace EndPointDataCollector.Helpers
{
    /// <summary>Dates as tools print them, in the machine's or the invariant culture; null when unreadable.</summary>
    public static partial class DateTimeHelper
    {
        public static DateTime? ParseDateString(string text, IFormatProvider provider)
        {
            if (DateTime.TryParse(text, provider ?? System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime time)
                || DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out time))
            {
                return time;
            }
            return null;
        }
    }
}
