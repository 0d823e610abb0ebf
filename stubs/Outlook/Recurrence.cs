// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the recurrence
// pattern of an appointment and the time zones. The pattern keeps its fields, moves the
// appointment's start and end with them, and works out the end date from the number of
// occurrences and back, by walking the days of the pattern.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class RecurrencePattern
    {
        private static readonly DateTime TimeBase = new DateTime(1899, 12, 30);
        private readonly AppointmentItem item;
        private OlRecurrenceType recurrenceType;
        private DateTime patternStartDate, patternEndDate, startTime;
        private int duration, occurrences, interval = 1;
        private bool noEndDate = true;

        internal RecurrencePattern(AppointmentItem item)
        {
            this.item = item;
            patternStartDate = item.Start.Date;
            startTime = TimeBase + item.Start.TimeOfDay;
            duration = item.Duration;
            patternEndDate = MailboxItem.NoDate;
            RecurrenceType = OlRecurrenceType.olRecursWeekly;
        }

        internal RecurrencePattern CopyFor(AppointmentItem copy)
        {
            var pattern = new RecurrencePattern(copy);
            pattern.recurrenceType = recurrenceType;
            pattern.patternStartDate = patternStartDate;
            pattern.patternEndDate = patternEndDate;
            pattern.startTime = startTime;
            pattern.duration = duration;
            pattern.occurrences = occurrences;
            pattern.interval = interval;
            pattern.noEndDate = noEndDate;
            pattern.DayOfWeekMask = DayOfWeekMask;
            pattern.DayOfMonth = DayOfMonth;
            pattern.MonthOfYear = MonthOfYear;
            pattern.Instance = Instance;
            return pattern;
        }

        public object Parent => item;

        /// <summary>Setting the type fills the fields it needs that are still empty from the pattern start.</summary>
        public OlRecurrenceType RecurrenceType
        {
            get { return recurrenceType; }
            set
            {
                recurrenceType = value;
                var start = patternStartDate;
                if ((value == OlRecurrenceType.olRecursWeekly || value == OlRecurrenceType.olRecursMonthNth || value == OlRecurrenceType.olRecursYearNth) && DayOfWeekMask == 0)
                    DayOfWeekMask = (OlDaysOfWeek)(1 << (int)start.DayOfWeek);
                if ((value == OlRecurrenceType.olRecursMonthly || value == OlRecurrenceType.olRecursYearly) && DayOfMonth == 0)
                    DayOfMonth = start.Day;
                if ((value == OlRecurrenceType.olRecursYearly || value == OlRecurrenceType.olRecursYearNth) && MonthOfYear == 0)
                    MonthOfYear = start.Month;
                if ((value == OlRecurrenceType.olRecursMonthNth || value == OlRecurrenceType.olRecursYearNth) && Instance == 0)
                    Instance = (start.Day - 1) / 7 + 1;
            }
        }

        /// <summary>The first day of the pattern; the appointment starts on it.</summary>
        public DateTime PatternStartDate
        {
            get { return patternStartDate; }
            set
            {
                patternStartDate = value.Date;
                MoveItem();
            }
        }

        /// <summary>The last day of the pattern (4501-01-01 when it has no end).</summary>
        public DateTime PatternEndDate
        {
            get { return patternEndDate; }
            set
            {
                patternEndDate = value.Date;
                noEndDate = false;
                occurrences = Dates().TakeWhile(d => d <= patternEndDate).Count();
            }
        }

        /// <summary>The time of day of each occurrence (on the date 1899-12-30).</summary>
        public DateTime StartTime
        {
            get { return startTime; }
            set
            {
                startTime = TimeBase + value.TimeOfDay;
                MoveItem();
            }
        }

        public DateTime EndTime => startTime.AddMinutes(duration);

        /// <summary>Minutes of each occurrence.</summary>
        public int Duration
        {
            get { return duration; }
            set
            {
                duration = value;
                MoveItem();
            }
        }

        public int Interval
        {
            get { return interval; }
            set { interval = Math.Max(1, value); }
        }

        public bool NoEndDate
        {
            get { return noEndDate; }
            set
            {
                noEndDate = value;
                if (value)
                {
                    patternEndDate = MailboxItem.NoDate;
                    occurrences = 0;
                }
            }
        }

        /// <summary>The number of occurrences; setting it ends the pattern on the last of them.</summary>
        public int Occurrences
        {
            get { return occurrences; }
            set
            {
                occurrences = value;
                noEndDate = false;
                var last = Dates().Take(value).LastOrDefault();
                patternEndDate = last == default(DateTime) ? patternStartDate : last;
            }
        }

        public OlDaysOfWeek DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int MonthOfYear { get; set; }

        /// <summary>Which weekday of the month (1 to 4, 5 = the last) for the "Nth" types.</summary>
        public int Instance { get; set; }

        private void MoveItem()
        {
            item.Start = patternStartDate + startTime.TimeOfDay;
            item.End = item.Start.AddMinutes(duration);
        }

        /// <summary>The days of the pattern from its start, up to a hundred years on.</summary>
        private IEnumerable<DateTime> Dates()
        {
            var start = patternStartDate;
            var weekStart = start.AddDays(-(int)start.DayOfWeek);
            for (var day = start; day < start.AddYears(100); day = day.AddDays(1))
            {
                var months = (day.Year - start.Year) * 12 + day.Month - start.Month;
                var years = day.Year - start.Year;
                var yearInterval = interval >= 12 ? interval / 12 : interval;
                bool match;
                switch (recurrenceType)
                {
                    case OlRecurrenceType.olRecursDaily:
                        match = (day - start).Days % interval == 0;
                        break;
                    case OlRecurrenceType.olRecursWeekly:
                        match = ((day - weekStart).Days / 7) % interval == 0 && HasWeekday(day);
                        break;
                    case OlRecurrenceType.olRecursMonthly:
                        match = months % interval == 0 && day.Day == Math.Min(DayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));
                        break;
                    case OlRecurrenceType.olRecursMonthNth:
                        match = months % interval == 0 && IsInstance(day);
                        break;
                    case OlRecurrenceType.olRecursYearly:
                        match = years % yearInterval == 0 && day.Month == MonthOfYear && day.Day == Math.Min(DayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));
                        break;
                    default:
                        match = years % yearInterval == 0 && day.Month == MonthOfYear && IsInstance(day);
                        break;
                }
                if (match)
                    yield return day;
            }
        }

        private bool HasWeekday(DateTime day) => ((int)DayOfWeekMask & (1 << (int)day.DayOfWeek)) != 0;

        private bool IsInstance(DateTime day)
        {
            return HasWeekday(day) && (Instance >= 5 ? day.AddDays(7).Month != day.Month : (day.Day - 1) / 7 + 1 == Instance);
        }
    }

    //-------------------------------------------------------------------------

    /// <summary>The machine's time zones; their ids are the ones TimeZoneInfo.FindSystemTimeZoneById knows here.</summary>
    public class TimeZones : OlCollection<TimeZone>
    {
        internal TimeZones() : base(null)
        {
            foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
                List.Add(new TimeZone(this, zone));
            if (FindByName(TimeZoneInfo.Utc.Id) == null)
                List.Add(new TimeZone(this, TimeZoneInfo.Utc));
        }

        internal override TimeZone FindByName(string name) => List.FirstOrDefault(z => z.ID == name);

        /// <summary>The zone of the machine (by id, else the first with the same offset and rules).</summary>
        public TimeZone CurrentTimeZone
        {
            get
            {
                var local = TimeZoneInfo.Local;
                return FindByName(local.Id) ?? List.FirstOrDefault(z => z.Info.HasSameRules(local))
                    ?? List.FirstOrDefault(z => z.Info.BaseUtcOffset == local.BaseUtcOffset) ?? FindByName(TimeZoneInfo.Utc.Id);
            }
        }
    }

    public class TimeZone
    {
        internal TimeZone(TimeZones parent, TimeZoneInfo info)
        {
            Parent = parent;
            Info = info;
        }

        internal TimeZoneInfo Info { get; }

        public object Parent { get; }
        public string ID => Info.Id;
        public string Name => Info.DisplayName;
    }
}
