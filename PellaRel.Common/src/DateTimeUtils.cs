using System;
using System.Globalization;
using System.Linq;

namespace PellaRel.Common
{
    public static class DateTimeUtils
    {
        private static readonly string[] knownFormats =
        {
            Utils.DateTimeFormat, "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "HH:mm:ss", "HH:mm"
        };

        /// <summary>
        /// Parses a date and time written in one of the application's own formats (display or
        /// SQL), else in the current culture. Throws FormatException when neither fits.
        /// </summary>
        public static DateTime ParseDateTime(string value)
        {
            DateTime result;
            if (DateTime.TryParseExact(value == null ? null : value.Trim(), knownFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return DateTime.Parse(value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The twelve month names in calendar order.
        /// </summary>
        public static string[] GetMonthNames()
        {
            return CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).ToArray();
        }
    }
}
