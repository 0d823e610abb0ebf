/*
 * Two pattern kinds, Explicit (zero) and Calculated (one).
 */
namespace PellaRel.Studio.Meta
{
    public enum MetaCalendarEventRecurrencePatternType
    {
        Explicit,
        Calculated
    }
}
