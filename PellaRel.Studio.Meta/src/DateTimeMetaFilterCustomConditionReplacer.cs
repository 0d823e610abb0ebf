/*
 * Builds the full list of date/time filter presets offered for date fields. Each call to
 * GetEntries creates new entry objects, so their ranges reflect the time of that call.
 * ObsoleteEntries keeps the quarter-number DATEPART entries apart from that list; they are built
 * on first read and then reused.
 */
using System.Collections.Generic;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Класс для пользовательских заменителей условий полей типа дата/время
    /// </summary>
    public class DateTimeMetaFilterCustomConditionReplacer : BaseMetaFilterCustomConditionReplacer
    {

        /// <summary>
        /// Заполнить список с вариантами замены для полей типа дата/время
        /// </summary>
        /// <returns>Список из заменителей</returns>
        protected override List<BaseCustomConditionEntry> GetEntries()
        {
            // The order of the Add calls is the order of the returned list.
            List<BaseCustomConditionEntry> result = new List<BaseCustomConditionEntry>();

            result.Add(new LastDatePartBaseCustomConditionEntry(24, "hours"));
            result.Add(new LastDatePartBaseCustomConditionEntry(48, "hours"));
            result.Add(new LastWeekCustomConditionEntry());
            result.Add(new LastMonthCustomConditionEntry());
            result.Add(new LastYearCustomConditionEntry());
            result.Add(new LastSevenDaysCustomConditionEntry());
            result.Add(new LastThirtyDaysCustomConditionEntry());
            result.Add(new ThisWeekCustomConditionEntry());
            result.Add(new ThisMonthCustomConditionEntry());
            result.Add(new ThisYearCustomConditionEntry());
            result.Add(new NextYearCustomConditionEntry());
            result.Add(new NextMonthCustomConditionEntry());
            result.Add(new NextWeekCustomConditionEntry());
            result.Add(new YesterdayCustomConditionEntry());
            result.Add(new TodayCustomConditionEntry());
            result.Add(new TomorrowCustomConditionEntry());
            // Adds twelve quarter entries grouped by quarter: Last Q1, This Q1, Next Q1, then Last
            // Q2, and so on.
            for (int i = 1; i <= 4; i++)
            {
                result.Add(new LastQuarterCustomConditionEntry(i));
                result.Add(new ThisQuarterCustomConditionEntry(i));
                result.Add(new NextQuarterCustomConditionEntry(i));
            }

            // j is the month number paired with each name, so GetMonthNames must yield names in
            // calendar order starting with January. A thirteenth name would make the month
            // constructors throw.
            int j = 1;
            foreach (var itm in Common.DateTimeUtils.GetMonthNames())
            {
                // Matches that month in any year through DATEPART(MONTH, ...) and is shown as, for
                // example, "Any March".
                result.Add(new DatePartBaseCustomConditionEntry(j, "Any " + itm, "MONTH"));
                result.Add(new LastMonthCustomConditionEntry(j, itm));
                result.Add(new ThisMonthCustomConditionEntry(j, itm));
                result.Add(new NextMonthCustomConditionEntry(j, itm));
                j++;
            }

            return result;
        }

        /// <summary>
        /// Устаревшие заменители пользовательских условий (например, по кварталам )
        /// </summary>
        private List<BaseCustomConditionEntry> obsoleteEntriesList = null;
        public List<BaseCustomConditionEntry> ObsoleteEntries
        {
            get
            {
                if (!Common.Utils.IsNull(obsoleteEntriesList))
                {
                    return obsoleteEntriesList;
                }

                // Four DATEPART(QUARTER, ...) entries named Quarter1 to Quarter4; GetEntries does
                // not include them.
                obsoleteEntriesList = new List<BaseCustomConditionEntry>();
                for (int i = 1; i <= 4; i++)
                {
                    obsoleteEntriesList.Add(new DatePartBaseCustomConditionEntry(i, "Quarter" + i.ToString(), "QUARTER"));
                }
                return obsoleteEntriesList;
            }
        }


    }



}
