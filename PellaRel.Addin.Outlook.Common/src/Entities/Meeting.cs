/*
 * Meeting entity that adds subject, times, organizer, attendees and recurrence data to Entity. Its
 * Equals first applies Entity's identity rules. When that fails and either side has Id 0, it falls
 * back to matching start/end dates and subject, resolving an EntityLink to a Meeting if needed.
 * Duration comes from OccurrenceDuration for recurring meetings and from DateEnd minus DateStart
 * otherwise, and it throws when neither is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	public class Meeting : Entity
	{
		public virtual string Subject { get; set; }
		public virtual DateTime? DateStart { get; set; }
		public virtual DateTime? DateEnd { get; set; }
		public virtual EmailAddress Orgonizer { get; set; }
		/// <summary>
		/// Set to an empty list by the constructor so Validate can enumerate it; CopyPropertiesTo
		/// copies neither this nor Orgonizer.
		/// </summary>
		public virtual IList<EmailAddress> Attendees { get; set; }
		public virtual string TimeZone { get; set; }
		public virtual bool IsRecurring { get; set; }
		public virtual DateTime? OccurrenceStartTime { get; set; }
		public virtual int? OccurrenceDuration { get; set; }
		public virtual string Recurrence { get; set; }

		/// <summary>
		/// Returns whole minutes, truncated: 09:00 to 09:45:30 gives 45. A recurring meeting
		/// without OccurrenceDuration, or a single meeting missing either date, throws.
		/// </summary>
		public virtual int Duration
		{
			get
			{
				if (IsRecurring)
				{
					if (this.OccurrenceDuration == null)
					{
						throw new Exception(String.Format("The meeting '{0}' is marked as a recurring meeting but occurence duration is not set.", this));
					}
					return this.OccurrenceDuration.Value;
				}
				else
				{
					if (this.DateStart != null && this.DateEnd != null)
					{
						return (int)(this.DateEnd.Value - this.DateStart.Value).TotalMinutes;
					}
				}

				throw new Exception(String.Format("Failed to calculate a duration for the meeting '{0}'.", this));
			}
		}

		public Meeting()
		{
			this.Attendees = new List<EmailAddress>();
		}

		/// <summary>
		/// The target must be a Meeting; CloneGhost meets this by instantiating the same runtime
		/// type.
		/// </summary>
		public override void CopyPropertiesTo(Entity target)
		{
			base.CopyPropertiesTo(target);
			(target as Meeting).Subject = this.Subject;
			(target as Meeting).DateStart = this.DateStart;
			(target as Meeting).DateEnd = this.DateEnd;
			(target as Meeting).TimeZone = this.TimeZone;
			(target as Meeting).IsRecurring = this.IsRecurring;
			(target as Meeting).OccurrenceStartTime = this.OccurrenceStartTime;
			(target as Meeting).OccurrenceDuration = this.OccurrenceDuration;
			(target as Meeting).Recurrence = this.Recurrence;
		}

		/// <summary>
		/// The base call must come first, because it replaces DataForSaveToCrm with the new
		/// ExpandoObject that the meeting fields are added to.
		/// </summary>
		public override void FillDataForSaveToCrm()
		{
			base.FillDataForSaveToCrm();
			dynamic wrapper = this.DataForSaveToCrm;

			wrapper.Subject = this.Subject;
			wrapper.DateStart = this.DateStart;
			wrapper.DateEnd = this.DateEnd;
			wrapper.Recurrence = this.Recurrence;
			wrapper.TimeZone = this.TimeZone;
		}

		/// <summary>
		/// Each attendee's Contact must pass Validate, and so must the organizer's Contact when an
		/// organizer is set; an empty attendee list passes.
		/// </summary>
		public override bool Validate()
		{
			return (this.Orgonizer == null || this.Orgonizer.Contact.Validate()) &&
						this.Attendees.All(a => a.Contact.Validate());
		}


		public override bool Equals(object obj)
		{
			if (!(this.IsEntityOrEntityLink<Meeting>(obj)))
			{
				return false;
			}
			bool isEqual = base.Equals(obj);
			// The fallback runs only when identity matching failed and at least one side has no Id
			// yet.
			if ((!isEqual) && ((EntityLink.IsIDEmpty(obj)) || (EntityLink.IsIDEmpty(this))))
			{
				Meeting meeting = obj as Meeting;
				if (meeting == null)
				{
					// An EntityLink is resolved through its EntityResolver to obtain the fields to
					// compare.
					meeting = (obj as EntityLink).ResolveEntity() as Meeting;
				}
				if (meeting == null)
				{
					throw new InvalidCastException(String.Format("{0} is not Meeting.", obj.GetType().Name));
				}
				isEqual = CompareStartEndDate(meeting) &&
						  CompareSubject(meeting);
			}
			return isEqual;
		}

		private bool CompareSubject(Meeting meeting)
		{
			return String.Equals(meeting.Subject, this.Subject, StringComparison.OrdinalIgnoreCase);
		}

		private bool CompareRecurrences(Meeting meeting)
		{
			if (this.IsRecurring == false && meeting.IsRecurring == false)
			{
				return true;
			}
			else
			{
				return this.OccurrenceStartTime == meeting.OccurrenceStartTime && this.OccurrenceDuration == meeting.OccurrenceDuration;
			}
		}

		/// <summary>
		/// A recurring pair compares only calendar dates, so occurrences on the same days at other
		/// times match. Otherwise exact DateTime equality is required, and two null dates count as
		/// equal.
		/// </summary>
		private bool CompareStartEndDate(Meeting meeting)
		{
			bool dateEqual = false;

			if (this.IsRecurring && meeting.IsRecurring)
			{
				dateEqual = this.DateStart.Value.Date == meeting.DateStart.Value.Date && this.DateEnd.Value.Date == meeting.DateEnd.Value.Date;
			}
			else
			{
				dateEqual = (this.DateStart == meeting.DateStart) && (this.DateEnd == meeting.DateEnd);
			}

			return dateEqual;

		}

		/// <summary>
		/// Keeps Entity's constant hash so meetings that are equal hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Used in Duration's exception messages and Entity's expiry log; null when Subject is
		/// unset.
		/// </summary>
		public override string ToString()
		{
			return this.Subject;
		}
	}
}
