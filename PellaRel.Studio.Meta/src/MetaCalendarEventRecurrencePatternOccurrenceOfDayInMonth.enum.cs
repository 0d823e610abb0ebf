/*
 * Which occurrence of a weekday in a month; None is zero.
 */
namespace PellaRel.Studio.Meta
{
    public enum MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth
    {
        None,
        First,
        Second,
        Third,
        Fourth,
        Last
    }
}
