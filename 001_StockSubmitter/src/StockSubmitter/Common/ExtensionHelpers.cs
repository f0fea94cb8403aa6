using System;
using System.Globalization;

namespace StockSubmitter.Common
{
    internal static class ExtensionHelpers
    {
        /// <summary>
        /// The invariant culture always uses '.' as the decimal separator, so 1.5 formats as "1.5"
        /// on every machine.
        /// </summary>
        public static string ToStringInvariant(this int i) { return i.ToString(CultureInfo.InvariantCulture); }
        public static string ToStringInvariant(this long i) { return i.ToString(CultureInfo.InvariantCulture); }
        public static string ToStringInvariant(this double i) { return i.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Ordinal comparison matches chars exactly, with no culture or case rules.
        /// </summary>
        public static string ReplaceOrdinal(this string i, string oldValue, string newValue) { return i.Replace(oldValue, newValue, StringComparison.Ordinal); }

        public static bool ContainsOrdinal(this string i, string value) { return i.Contains(value, StringComparison.Ordinal); }
        public static bool StartsWithOrdinal(this string i, string value) { return i.StartsWith(value, StringComparison.Ordinal); }

        /// <summary>
        /// Returns a new Datetime that is the start of the given day.
        /// </summary>
        public static DateTime StartOfDay(this DateTime date)
        {
            // The result's Kind is Unspecified, whatever the input's Kind was.
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0);
        }
            
        /// <summary>
        /// Returns a new Datetime (in UTC) that is the start of the given day.
        /// </summary>
        public static DateTime StartOfDayUtc(this DateTime date)
        {
            // No time zone conversion is made. The input's own date fields are kept and then
            // marked as UTC, so a Local time just after midnight keeps its local date.
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Converts the given date to Javascript time.
        /// </summary>
        public static long ToJavaScriptTime(this DateTime date)
        {
            return Tools.GetJavaScriptTime(date);
        }
    }
}
