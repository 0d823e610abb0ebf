/*
 * Each day is one bit; AllWeekdays is Monday through Friday (0x3E), AllWeekendDays Sunday plus
 * Saturday (0x41), All every day.
 */
using System;

namespace PellaRel.Studio.Meta
{
    [Flags]
    public enum MetaCalendarEventRecurrencePatternDaysOfWeek
    {
        None = 0,
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        AllWeekdays = 0x3E,
        Saturday = 0x40,
        AllWeekendDays = 0x41,
        All = 0x7F
    }
}
