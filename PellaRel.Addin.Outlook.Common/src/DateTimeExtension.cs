/*
 * Normalises a nullable DateTime to local time, either by reading its Kind against an expected
 * kind or by converting from a named Windows time zone, and then drops the sub-second part.
 */
using System;

namespace PellaRel.Addin.Outlook.Common
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// if timezone name is null or empty string then converting to Local
        /// if timezone name exists then converting datetime using timezone information and timezone name.
        /// </summary>
        public static DateTime? ConvertAnyDateTimeToLocal(this DateTime? dateTime, DateTimeKind expectedKindOfPassedDateTime, string timeZoneName = null)
        {
            DateTime? result = null;

            if (dateTime.HasValue)
            {
                // Without a zone name, expectedKindOfPassedDateTime decides. Utc shifts every
                // value that is not already Local, and ToLocalTime treats Unspecified as UTC. Any
                // other kind keeps the clock reading and only relabels it Local, so 09:00
                // Unspecified stays 09:00 Local.
                if (string.IsNullOrEmpty(timeZoneName))
                {
                    if (expectedKindOfPassedDateTime == DateTimeKind.Utc)
                    {
                        if (dateTime.Value.Kind == DateTimeKind.Local)
                        {
                            result = dateTime.Value;
                        }
                        else
                        {
                            result = dateTime.Value.ToLocalTime();
                        }
                    }
                    else
                    {
                        if (dateTime.Value.Kind != DateTimeKind.Local)
                        {
                            dateTime = new DateTime(dateTime.Value.Ticks, DateTimeKind.Local);
                        }

                        result = dateTime;
                    }
                }
                else
                {
                    // The kind is cleared so ConvertTimeBySystemTimeZoneId reads the value as
                    // wall-clock time in timeZoneName; an unknown id throws
                    // TimeZoneNotFoundException.
                    DateTime dateTimeWithoutKind = dateTime.Value.Kind == DateTimeKind.Unspecified
                        ? dateTime.Value
                        : new DateTime(dateTime.Value.Ticks, DateTimeKind.Unspecified);

                    result = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dateTimeWithoutKind, timeZoneName, TimeZoneInfo.Local.Id);
                }

                result = TruncMilliseconds(result).Value;
            }

            return result;
        }

        private static DateTime? TruncMilliseconds(DateTime? dateTime)
        {
            if (dateTime.HasValue)
            {
                // Removes every tick below a whole second, so 10:15:30.750 becomes 10:15:30.000;
                // AddTicks keeps the Kind.
                return dateTime.Value.AddTicks(-(dateTime.Value.Ticks % TimeSpan.TicksPerSecond));
            }

            return null;
        }
    }
}
