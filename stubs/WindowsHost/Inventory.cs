// Stand-in for Windows (see README): the WMI datetime conversion the inventory jobs call. WMI
// gives datetimes in the DMTF form yyyyMMddHHmmss.ffffff+UUU (UUU: minutes from UTC).
using System;
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        /// <summary>The DMTF datetime as local time; a malformed value throws.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int minutes = int.Parse(dmtfDate.Substring(22), CultureInfo.InvariantCulture) * (dmtfDate[21] == '-' ? -1 : 1);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(minutes)).LocalDateTime;
        }
    }
}
