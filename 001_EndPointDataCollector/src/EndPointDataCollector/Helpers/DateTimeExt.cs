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
