using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public static class CalendarUtils
    {
        /// <summary>
        /// The recurrence state is shown in the browser when the source has an active calendar
        /// that names a recurrence state expression.
        /// </summary>
        public static bool IsShowRecurrenceStateInBrowserApplicable(MetaDataSource source)
        {
            return !Utils.IsNull(source) && !Utils.IsNull(source.Calendar) && source.Calendar.Active
                && !Utils.IsEmpty(source.Calendar.RecurrenceStateExpression);
        }
    }
}
