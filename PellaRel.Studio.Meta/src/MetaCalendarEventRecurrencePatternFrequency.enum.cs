/*
 * Four repetition intervals, daily to yearly, numbered zero to three.
 */
namespace PellaRel.Studio.Meta
{
    public enum MetaCalendarEventRecurrencePatternFrequency
    {
        Daily,
        Weekly,
        Monthly,
        Yearly
    }
}
