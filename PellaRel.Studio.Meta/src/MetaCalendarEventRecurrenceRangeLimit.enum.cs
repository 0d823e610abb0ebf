/*
 * How a recurrence ends: never, after a count, or at a date.
 */
namespace PellaRel.Studio.Meta
{
    public enum MetaCalendarEventRecurrenceRangeLimit
    {
        NoLimit,
        LimitByNumberOfOccurrences,
        LimitByDate
    }
}
