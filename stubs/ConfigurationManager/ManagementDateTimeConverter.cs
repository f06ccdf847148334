// Stand-in for System.Management's ManagementDateTimeConverter (WMI's DMTF date strings), which the
// server SDK's callers use and Mono leaves unimplemented; shipped with the server SDK stand-in, so
// the SDK core does not reference System.Management.
using System;
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        /// <summary>yyyyMMddHHmmss.ffffff followed by the signed UTC offset in minutes, e.g. 20240131120000.000000+060.</summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            TimeSpan offset = date.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
                + (offset < TimeSpan.Zero ? "-" : "+") + ((int)Math.Abs(offset.TotalMinutes)).ToString("000", CultureInfo.InvariantCulture);
        }
    }
}
