/*
 * Turns preset date ranges into SQL filter fragments for date/time dataset fields. Each subclass
 * constructor computes StartDate and EndDate once from the current clock, mostly through
 * DateTimeHelper, and sets the display text in EntryName. The shared GetExpressionForFieldName
 * then maps a comparison operator onto those two bounds. Because the ranges are fixed when the
 * object is built, an object built before midnight keeps the previous day's range.
 * DatePartBaseCustomConditionEntry instead compares a DATEPART of the field with a number, and
 * DateTimeHelper holds the calendar arithmetic, with weeks running Monday to Sunday.
 */
using System;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Базовый класс заменителя выражения для интервалов в датах
    /// </summary>
    public class BaseDatePeriodCustomConditionEntry : DateTimeCustomConditionEntry
    {
        /// <summary>
        /// Inclusive lower bound of the period, set by the subclass constructors; if a subclass
        /// leaves it unset it stays at DateTime.MinValue.
        /// </summary>
        protected DateTime StartDate;
        /// <summary>
        /// Inclusive upper bound, usually the last millisecond of the period (23:59:59.999 on its
        /// final day), so BETWEEN covers the whole final day.
        /// </summary>
        protected DateTime EndDate;

        /// <summary>
        /// Получить выражение SQL для заменителя пользователя и указанного поля набора данных
        /// </summary>
        /// <param name="fieldName">Имя поля набора данных</param>
        /// <returns>Строка с текстом SQL выражения</returns>
        public override string GetExpressionForFieldName(string FilterComparisionOperator, string fieldName)
        {
            // The operator is matched as an exact, case-sensitive string, and "Equals", null and
            // any unlisted name fall to the default BETWEEN. Both bounds are written as quoted
            // literals in the Common.Utils.DateTimeFormatForSql format.
            switch (FilterComparisionOperator)
            {
                case "NotEquals":
                    // Excludes the whole period, so only rows strictly before StartDate or
                    // strictly after EndDate match.
                    return string.Format(fieldName + " NOT BETWEEN '{0}' AND '{1}'", StartDate.ToString(Common.Utils.DateTimeFormatForSql), EndDate.ToString(Common.Utils.DateTimeFormatForSql));

                case "LessThan":
                    // "Before the period" is compared with StartDate, so no row inside the period
                    // matches.
                    return string.Format(fieldName + " < '{0}'", StartDate.ToString(Common.Utils.DateTimeFormatForSql));

                case "LessThanOrEqualTo":
                    // "Up to and including the period" uses EndDate; for This Year it keeps every
                    // row up to the year's last millisecond.
                    return string.Format(fieldName + " <= '{0}'", EndDate.ToString(Common.Utils.DateTimeFormatForSql));

                case "GreaterThan":
                    // "After the period" uses EndDate, so for Tomorrow it matches only from the
                    // day after tomorrow on.
                    return string.Format(fieldName + " > '{0}'", EndDate.ToString(Common.Utils.DateTimeFormatForSql));

                case "GreaterThanOrEqualTo":
                    // "From the period on" uses StartDate, so the period itself is included.
                    return string.Format(fieldName + " >= '{0}'", StartDate.ToString(Common.Utils.DateTimeFormatForSql));

                default:
                    // BETWEEN is inclusive at both ends, which is why EndDate is the last
                    // millisecond of the period rather than the next period's start.
                    return string.Format(fieldName + " BETWEEN '{0}' AND '{1}'", StartDate.ToString(Common.Utils.DateTimeFormatForSql), EndDate.ToString(Common.Utils.DateTimeFormatForSql));
            }
        }
    }


    /// <summary>
    /// Заменитель выражения для интервала в датах : Прошлый год
    /// </summary>
    public class LastYearCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Previous calendar year, from 1 January 00:00 to 31 December 23:59:59.999.
        /// </summary>
        public LastYearCustomConditionEntry()
        {
            // Only the year number of AddYears(-1) is used, so the current month and day do not
            // change the result.
            this.StartDate = DateTimeHelper.GetFirstDayOfYear(DateTime.Now.AddYears(-1).Year);
            this.EndDate = DateTimeHelper.GetLastDayOfYear(DateTime.Now.AddYears(-1).Year);
            this.EntryName = "Last Year";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : прошлые 7 дней
    /// </summary>
    public class LastSevenDaysCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Covers today plus the seven days before it, eight calendar days in all.
        /// </summary>
        public LastSevenDaysCustomConditionEntry()
        {
            DateTime toDate = DateTime.Now;
            // Midnight today plus one day, minus 1 ms, gives today at 23:59:59.999.
            this.EndDate = new DateTime(toDate.Year, toDate.Month, toDate.Day).AddDays(1).AddMilliseconds(-1);

            toDate = DateTime.Now.AddDays(-7);
            // The value is cut to midnight of the day seven days back, so that whole first day
            // counts.
            this.StartDate = new DateTime(toDate.Year, toDate.Month, toDate.Day);
            this.EntryName = "Last 7 Days";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : прошлые 30 дней
    /// </summary>
    public class LastThirtyDaysCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Uses the same pattern as the seven-day entry: from midnight thirty days back to the end
        /// of today, thirty-one calendar days.
        /// </summary>
        public LastThirtyDaysCustomConditionEntry()
        {
            DateTime toDate = DateTime.Now;
            this.EndDate = new DateTime(toDate.Year, toDate.Month, toDate.Day).AddDays(1).AddMilliseconds(-1);

            toDate = DateTime.Now.AddDays(-30);
            this.StartDate = new DateTime(toDate.Year, toDate.Month, toDate.Day);
            this.EntryName = "Last 30 Days";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : этот год
    /// </summary>
    public class ThisYearCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public ThisYearCustomConditionEntry()
        {
            // Current calendar year, from its first midnight to its last millisecond.
            this.StartDate = DateTimeHelper.GetFirstDayOfYear(DateTime.Now.Year);
            this.EndDate = DateTimeHelper.GetLastDayOfYear(DateTime.Now.Year);
            this.EntryName = "This Year";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : следующий год
    /// </summary>
    public class NextYearCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public NextYearCustomConditionEntry()
        {
            // Year + 1 is taken from the clock at the moment the object is built.
            this.StartDate = DateTimeHelper.GetFirstDayOfYear(DateTime.Now.Year + 1);
            this.EndDate = DateTimeHelper.GetLastDayOfYear(DateTime.Now.Year + 1);
            this.EntryName = "Next Year";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : прошлый месяц
    /// </summary>
    public class LastMonthCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public LastMonthCustomConditionEntry()
        {
            // AddMonths(-1) clamps the day when needed (31 March becomes the last day of
            // February), but only the month and year matter, because both helpers move to the
            // edges of the month.
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(DateTime.Now.AddMonths(-1));
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(DateTime.Now.AddMonths(-1));
            this.EntryName = "Last Month";
        }
        /// <summary>
        /// This variant takes a named month from the previous year: monthIndex 3 gives March of
        /// last year. A monthIndex outside 1–12 makes the DateTime constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public LastMonthCustomConditionEntry(int monthIndex, string monthName)
        {
            DateTime prevMonthStartDate = new DateTime(DateTime.Now.Year - 1, monthIndex, 1);
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(prevMonthStartDate);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(prevMonthStartDate);
            // Produces text such as "Last March" when monthName is "March".
            this.EntryName = "Last " + monthName;
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : этот месяц
    /// </summary>
    public class ThisMonthCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Current month, from day 1 at midnight to the last millisecond of its final day.
        /// </summary>
        public ThisMonthCustomConditionEntry()
        {
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(DateTime.Now);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(DateTime.Now);
            this.EntryName = "This Month";
        }

        /// <summary>
        /// Uses the given month of the current year, whether or not it has passed; monthIndex must
        /// be 1 to 12.
        /// </summary>
        public ThisMonthCustomConditionEntry(int monthIndex, string monthName)
        {
            DateTime thisMonthStart = new DateTime(DateTime.Now.Year, monthIndex, 1);
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(thisMonthStart);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(thisMonthStart);
            this.EntryName = "This " + monthName;
        }
    }


    /// <summary>
    /// Заменитель выражения для интервала в датах : следующий месяц
    /// </summary>
    public class NextMonthCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public NextMonthCustomConditionEntry()
        {
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(DateTime.Now.AddMonths(1));
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(DateTime.Now.AddMonths(1));
            this.EntryName = "Next Month";
        }
        /// <summary>
        /// Uses the given month of the following year, so monthIndex 1 is January of next year.
        /// </summary>
        public NextMonthCustomConditionEntry(int monthIndex, string monthName)
        {
            DateTime nextMonthStart = new DateTime(DateTime.Now.Year + 1, monthIndex, 1);
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(nextMonthStart);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(nextMonthStart);
            this.EntryName = "Next " + monthName;
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : прошлая неделя
    /// </summary>
    public class LastWeekCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public LastWeekCustomConditionEntry()
        {
            // These starting values are replaced, because the helper overwrites both fields
            // through ref.
            this.StartDate = DateTime.Now;
            this.EndDate = DateTime.Now;
            // Passing the protected fields by ref lets the helper write the Monday-to-Sunday
            // bounds straight into this object.
            DateTimeHelper.GetLastWeekDates(ref StartDate, ref EndDate);
            this.EntryName = "Last Week";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : эта неделя
    /// </summary>
    public class ThisWeekCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public ThisWeekCustomConditionEntry()
        {
            this.StartDate = DateTime.Now;
            this.EndDate = DateTime.Now;
            DateTimeHelper.GetThisWeekDates(ref StartDate, ref EndDate);
            this.EntryName = "This Week";
        }
    }

    /// <summary>
    /// Заменитель выражения для интервала в датах : следующая неделя
    /// </summary>
    public class NextWeekCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public NextWeekCustomConditionEntry()
        {
            this.StartDate = DateTime.Now;
            this.EndDate = DateTime.Now;
            DateTimeHelper.GetNextWeekDates(ref StartDate, ref EndDate);
            this.EntryName = "Next Week";
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : сегодня
    /// </summary>
    public class TodayCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public TodayCustomConditionEntry()
        {
            // Rebuilding Now from year, month and day drops the time part, so the range starts at
            // 00:00.
            DateTime dtStartDate = DateTime.Now;
            dtStartDate = new DateTime(dtStartDate.Year, dtStartDate.Month, dtStartDate.Day);
            this.StartDate = dtStartDate;
            // Adds 23 h, 59 min, 59 s and 59 ms to midnight, which gives 23:59:59.059 as the upper
            // bound.
            DateTime dtEndDate = dtStartDate.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59);
            this.EndDate = dtEndDate;
            this.EntryName = "Today";
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : вчера
    /// </summary>
    public class YesterdayCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public YesterdayCustomConditionEntry()
        {
            // Goes one day back from now, then cuts the value to midnight.
            DateTime dtStartDate = DateTime.Now.AddDays(-1);
            dtStartDate = new DateTime(dtStartDate.Year, dtStartDate.Month, dtStartDate.Day);
            this.StartDate = dtStartDate;
            DateTime dtEndDate = dtStartDate.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59);
            this.EndDate = dtEndDate;
            this.EntryName = "Yesterday";
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : завтра
    /// </summary>
    public class TomorrowCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        public TomorrowCustomConditionEntry()
        {
            // Goes one day ahead and cuts to midnight, then adds the same time span as Today for
            // the upper bound.
            DateTime dtStartDate = DateTime.Now.AddDays(1);
            dtStartDate = new DateTime(dtStartDate.Year, dtStartDate.Month, dtStartDate.Day);
            this.StartDate = dtStartDate;
            DateTime dtEndDate = dtStartDate.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59);
            this.EndDate = dtEndDate;
            this.EntryName = "Tomorrow";
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : квартал - прошлый
    /// </summary>
    public class LastQuarterCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// quarterIndex must be 1 to 4; any other value gives a month outside 1–12, and the
        /// DateTime constructor throws.
        /// </summary>
        public LastQuarterCustomConditionEntry(int quarterIndex)
        {
            // For quarterIndex 3 the months are 7 and 9, so the range runs from 1 July to 30
            // September 23:59:59.999 of the previous year.
            DateTime startDate = new DateTime(DateTime.Now.Year - 1, DateTimeHelper.GetFirstMonthNumberInQuarter(quarterIndex), 1);
            DateTime endDate = new DateTime(DateTime.Now.Year - 1, DateTimeHelper.GetLastMonthNumberInQuarter(quarterIndex), 1);
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(startDate);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(endDate);
            this.EntryName = "Last Q" + quarterIndex.ToString();
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : квартал - текущий
    /// </summary>
    public class ThisQuarterCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Uses a quarter of the current year; quarterIndex 1 covers January through March.
        /// </summary>
        public ThisQuarterCustomConditionEntry(int quarterIndex)
        {
            DateTime startDate = new DateTime(DateTime.Now.Year, DateTimeHelper.GetFirstMonthNumberInQuarter(quarterIndex), 1);
            DateTime endDate = new DateTime(DateTime.Now.Year, DateTimeHelper.GetLastMonthNumberInQuarter(quarterIndex), 1);
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(startDate);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(endDate);
            this.EntryName = "This Q" + quarterIndex.ToString();
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : квартал - следующий
    /// </summary>
    public class NextQuarterCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Applies the same quarter arithmetic to next year.
        /// </summary>
        public NextQuarterCustomConditionEntry(int quarterIndex)
        {
            DateTime startDate = new DateTime(DateTime.Now.Year + 1, DateTimeHelper.GetFirstMonthNumberInQuarter(quarterIndex), 1);
            DateTime endDate = new DateTime(DateTime.Now.Year + 1, DateTimeHelper.GetLastMonthNumberInQuarter(quarterIndex), 1);
            this.StartDate = DateTimeHelper.GetFirstDayOfMonth(startDate);
            this.EndDate = DateTimeHelper.GetLastDayOfMonth(endDate);
            this.EntryName = "Next Q" + quarterIndex.ToString();
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : часть даты (месяц, квартал)
    /// </summary>
    public class DatePartBaseCustomConditionEntry : DateTimeCustomConditionEntry
    {
        /// <summary>
        /// The number compared with DATEPART, such as 3 for March or 2 for the second quarter.
        /// </summary>
        protected int Month;
        /// <summary>
        /// DATEPART unit written unquoted into the SQL, such as MONTH or QUARTER.
        /// </summary>
        protected string DatePartName;

        /// <summary>
        /// monthName becomes the display text as given, and the caller passes strings such as "Any
        /// March".
        /// </summary>
        public DatePartBaseCustomConditionEntry(int month, string monthName, string datePartName)
        {
            this.Month = month;
            this.DatePartName = datePartName;
            this.EntryName = monthName;
        }

        /// <summary>
        /// Ignores StartDate and EndDate entirely. Only "NotEquals" yields !=, and every other
        /// operator yields equality: MONTH with field OrderDate and 3 gives DATEPART(MONTH,
        /// OrderDate) = 3.
        /// </summary>
        public override string GetExpressionForFieldName(string FilterComparisionOperator, string fieldName)
        {
            if (FilterComparisionOperator == "NotEquals")
            {
                return string.Format("DATEPART({0}, {1}) != {2}", DatePartName, fieldName, Month);
            }
            return string.Format("DATEPART({0}, {1}) = {2}", DatePartName, fieldName, Month);
        }
    }

    /// <summary>
    /// Заменитель выражения для даты : За последние х минут/часов/дней/месяцев
    /// </summary>
    public class LastDatePartBaseCustomConditionEntry : BaseDatePeriodCustomConditionEntry
    {
        /// <summary>
        /// Builds a rolling window that ends when the object is built: (24, "hours") gives Now
        /// minus 24 hours up to Now.
        /// </summary>
        public LastDatePartBaseCustomConditionEntry(int value, string datePartName)
        {
            // Unlike the calendar periods, EndDate keeps the current time of day, so the window
            // ends exactly at construction.
            this.EndDate = DateTime.Now;

            // ToLower makes the match case-insensitive; a null datePartName throws
            // NullReferenceException here.
            switch (datePartName.ToLower())
            {
                case "seconds":
                    StartDate = EndDate.AddSeconds(-value);
                    break;
                case "minutes":
                    StartDate = EndDate.AddMinutes(-value);
                    break;
                case "hours":
                    StartDate = EndDate.AddHours(-value);
                    break;
                case "days":
                    StartDate = EndDate.AddDays(-value);
                    break;
                case "months":
                    StartDate = EndDate.AddMonths(-value);
                    break;
                case "years":
                    StartDate = EndDate.AddYears(-value);
                    break;

                // An unknown unit leaves a zero-length window, with StartDate equal to EndDate.
                default:
                    StartDate = EndDate;
                    break;
            }

            // ToTitleCase capitalizes the lowered unit, so (48, "hours") is shown as "Last 48
            // Hours".
            this.EntryName = string.Format("Last {0} {1}", value, System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(datePartName.ToLower()));
        }
    }

    /// <summary>
    /// Calendar arithmetic for the entries above. Weeks start on Monday, and each end bound is one
    /// millisecond before the next period starts.
    /// </summary>
    internal static class DateTimeHelper
    {
        /// <summary>
        /// Получить даты начала и конца прошлой недели
        /// </summary>
        public static void GetLastWeekDates(ref DateTime stDate, ref DateTime endDate)
        {
            // extraDays is zero or negative here: minus the number of days since this week's
            // Monday.
            double extraDays = 0;

            switch (DateTime.Today.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    extraDays = 0;
                    break;
                case DayOfWeek.Tuesday:
                    extraDays = -1;
                    break;
                case DayOfWeek.Wednesday:
                    extraDays = -2;
                    break;
                case DayOfWeek.Thursday:
                    extraDays = -3;
                    break;
                case DayOfWeek.Friday:
                    extraDays = -4;
                    break;
                case DayOfWeek.Saturday:
                    extraDays = -5;
                    break;
                case DayOfWeek.Sunday:
                    extraDays = -6;
                    break;
                default:
                    break;
            }
            // On a Wednesday extraDays is -2, so Today minus 2 days is this Monday, and 1 ms
            // earlier is Sunday 23:59:59.999.
            endDate = DateTime.Today.AddDays(extraDays).AddMilliseconds(-1);
            // Seven days before this Monday at midnight, which is last week's Monday.
            stDate = DateTime.Today.AddDays(-7 + extraDays);
        }

        /// <summary>
        /// Получить даты начала и конца этой недели
        /// </summary>
        public static void GetThisWeekDates(ref DateTime stDate, ref DateTime endDate)
        {
            // Here extraDays is positive, the days elapsed since Monday, and it is subtracted
            // below.
            double extraDays = 0;

            switch (DateTime.Today.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    extraDays = 0;
                    break;
                case DayOfWeek.Tuesday:
                    extraDays = 1;
                    break;
                case DayOfWeek.Wednesday:
                    extraDays = 2;
                    break;
                case DayOfWeek.Thursday:
                    extraDays = 3;
                    break;
                case DayOfWeek.Friday:
                    extraDays = 4;
                    break;
                case DayOfWeek.Saturday:
                    extraDays = 5;
                    break;
                case DayOfWeek.Sunday:
                    extraDays = 6;
                    break;
                default:
                    break;
            }

            // On a Sunday extraDays is 6, so this goes back to the Monday six days earlier.
            stDate = DateTime.Today.AddDays(-extraDays);
            // Monday plus seven days, minus 1 ms, ends on Sunday at 23:59:59.999.
            endDate = stDate.AddDays(7).AddMilliseconds(-1);
        }

        /// <summary>
        /// Получить даты начала и конца следующей недели
        /// </summary>
        public static void GetNextWeekDates(ref DateTime stDate, ref DateTime endDate)
        {
            double extraDays = 0;

            switch (DateTime.Today.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    extraDays = 0;
                    break;
                case DayOfWeek.Tuesday:
                    extraDays = 1;
                    break;
                case DayOfWeek.Wednesday:
                    extraDays = 2;
                    break;
                case DayOfWeek.Thursday:
                    extraDays = 3;
                    break;
                case DayOfWeek.Friday:
                    extraDays = 4;
                    break;
                case DayOfWeek.Saturday:
                    extraDays = 5;
                    break;
                case DayOfWeek.Sunday:
                    extraDays = 6;
                    break;
                default:
                    break;
            }

            // This Monday plus seven days, which is next week's Monday at midnight.
            stDate = DateTime.Today.AddDays(-extraDays + 7);
            endDate = stDate.AddDays(7).AddMilliseconds(-1);

        }

        /// <summary>
        /// Получить даты начала и конца указанного года
        /// </summary>
        public static DateTime GetFirstDayOfYear(int year)
        {
            return new DateTime(year, 1, 1);
        }

        /// <summary>
        /// 1 January of the following year minus 1 ms, which is 31 December 23:59:59.999 of the
        /// given year.
        /// </summary>
        public static DateTime GetLastDayOfYear(int year)
        {
            DateTime dt = new DateTime(year, 1, 1);
            dt = dt.AddYears(1).AddMilliseconds(-1);
            return dt;
        }

        /// <summary>
        /// Steps back Day - 1 days (15 March becomes 1 March), then rebuilds the value without its
        /// time part.
        /// </summary>
        public static DateTime GetFirstDayOfMonth(DateTime dtDate)
        {
            DateTime dtFrom = dtDate;
            dtFrom = dtFrom.AddDays(-(dtFrom.Day - 1));
            return new DateTime(dtFrom.Year, dtFrom.Month, dtFrom.Day);
        }

        /// <summary>
        /// First of the month plus one month, minus 1 ms; for any February day in a leap year this
        /// gives 29 February 23:59:59.999.
        /// </summary>
        public static DateTime GetLastDayOfMonth(DateTime dtDate)
        {
            DateTime dtTo = new DateTime(dtDate.Year, dtDate.Month, 1);
            dtTo = dtTo.AddMonths(1);
            dtTo = dtTo.AddMilliseconds(-1);
            return dtTo;
        }

        public static int GetFirstMonthNumberInQuarter(int quarterNumber)
        {
            // Quarter 1 gives 1, 2 gives 4, 3 gives 7 and 4 gives 10.
            return (quarterNumber - 1) * 3 + 1;
        }

        public static int GetLastMonthNumberInQuarter(int quarterNumber)
        {
            // Quarter 1 gives 3 and quarter 4 gives 12; values outside 1–4 give month numbers
            // outside 1–12.
            return quarterNumber * 3;
        }
    }

}
