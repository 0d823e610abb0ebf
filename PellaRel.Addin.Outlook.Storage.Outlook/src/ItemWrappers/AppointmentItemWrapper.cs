/*
 * Wraps one Outlook appointment COM object and converts it both ways between Outlook and the CRM
 * Meeting entity. Reading runs in stages: FillKeyDataInEntityFromCOMObject builds the Meeting with
 * subject, time zone, dates and recurrence XML; FillAllDataInEntityFromCOMObject adds the
 * organizer; FillDataForSaveToCrmWithOverrideFromCOMObject adds attendees, reminder, importance,
 * location and description. Writing goes the other way: GetDataForSaveInOutlook returns a property
 * dictionary, and SetRelatedEntities rebuilds the recurrence pattern and the recipient list.
 * Private or confidential items carry a placeholder text instead of subject, location and body.
 * Every COM object taken from the item is handed to ReleaseOutlookObject in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage.Outlook.Utils;
using PellaRel.Common;
using PellaRel.Studio.Meta;
using Settings = PellaRel.Addin.Outlook.Common.Settings;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
	internal class AppointmentItemWrapper : OutlookItemWrapper
	{
		/// <summary>
		/// Written in place of subject, location and body for private items; a Meeting whose
		/// subject equals it (ignoring case) gets no subject, location or body written back to
		/// Outlook.
		/// </summary>
		private const string IS_PRIVATE = "<Private>";

		private readonly Microsoft.Office.Interop.Outlook.AppointmentItem appointmentItem;

		protected override object outlookItem
		{
			get { return appointmentItem; }
		}

		/// <summary>
		/// True for any sensitivity other than normal and personal, so private and confidential
		/// items both count as private.
		/// </summary>
		private bool IsPrivate
		{
			get { return appointmentItem.Sensitivity != Microsoft.Office.Interop.Outlook.OlSensitivity.olNormal && appointmentItem.Sensitivity != Microsoft.Office.Interop.Outlook.OlSensitivity.olPersonal; }
		}

		/// <summary>
		/// A null argument leaves the wrapped item null without an error; only a non-null object of
		/// the wrong type is released, disposed and rejected.
		/// </summary>
		public AppointmentItemWrapper(object appointmentItem)
		{
			this.appointmentItem = appointmentItem as Microsoft.Office.Interop.Outlook.AppointmentItem;

			if (this.appointmentItem == null && appointmentItem != null)
			{
				appointmentItem.ReleaseOutlookObject();
				Dispose();
				throw new Exception("this is not appointment entry");
			}
		}

		/// <summary>
		/// Any failure to look up the item disposes the half-built wrapper before rethrowing.
		/// </summary>
		public AppointmentItemWrapper(string entryId, string storeEntryId)
		{
			try
			{
				this.appointmentItem = GetItemByEntryId<Microsoft.Office.Interop.Outlook.AppointmentItem>(entryId, storeEntryId);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// TimeZone is set in the initializer before GrabStartEndDates runs, because the
		/// non-all-day date conversion reads meeting.TimeZone; GrabRecurrence runs last because it
		/// overwrites DateStart and DateEnd for recurring items.
		/// </summary>
		public override Entity FillKeyDataInEntityFromCOMObject(string databaseGuid, GhostingOptions ghostingOptions)
		{
			base.FillKeyDataInEntityFromCOMObject(databaseGuid, ghostingOptions);

			log.DebugFormat("Ghosting the meeting '{0}'...", appointmentItem.Subject);

			var meeting = new Meeting
			{
				EntryId = appointmentItem.EntryID,
				Store = new Store {EntryId = StoreId},
				DatabaseGuid = databaseGuid,
				Subject = IsPrivate ? IS_PRIVATE : PellaRel.Common.Utils.NVL(appointmentItem.Subject, "No Subject"),
				ModifiedDate = appointmentItem.LastModificationTime,
				TimeZone = GetTimeZoneIDAndReleaseTimeZone(appointmentItem.StartTimeZone)
			};

			GrabStartEndDates(meeting);
			GrabRecurrence(meeting, ghostingOptions);

			log.Debug("Done.");

			return meeting;
		}

		/// <summary>
		/// Only the organizer is added in this stage; entityGhost is expected to be the Meeting
		/// built by FillKeyDataInEntityFromCOMObject.
		/// </summary>
		public override void FillAllDataInEntityFromCOMObject(Entity entityGhost, GhostingOptions ghostingOptions)
		{
			var meeting = entityGhost as Meeting;

			GrabOrganizer(meeting, ghostingOptions);
		}

		/// <summary>
		/// GrabReminder depends on DateStart and DateEnd already filled by the key-data stage, and
		/// the time zone is copied from the Meeting rather than read again from Outlook.
		/// </summary>
		public override void FillDataForSaveToCrmWithOverrideFromCOMObject(Entity entity, GhostingOptions ghostingOptions)
		{
			base.FillDataForSaveToCrmWithOverrideFromCOMObject(entity, ghostingOptions);

			var meeting = entity as Meeting;

			GrabAttendees(meeting, ghostingOptions);
			GrabReminder(meeting, ghostingOptions);

			dynamic dataForSaveToCrm = meeting.DataForSaveToCrm;
			dataForSaveToCrm.Importance = (int)appointmentItem.Importance; 
			dataForSaveToCrm.TimeZone = meeting.TimeZone;
			dataForSaveToCrm.Location = IsPrivate ? IS_PRIVATE : appointmentItem.Location;
			// Description is sent only for a meeting with no CRM id yet, so an existing CRM record
			// keeps its own description; the HTML field gets the same plain text.
			if (string.IsNullOrEmpty(entity.CrmId))
			{
				dataForSaveToCrm.Description = IsPrivate ? IS_PRIVATE : appointmentItem.Body;
				dataForSaveToCrm.DescriptionHtml = dataForSaveToCrm.Description;
			}
		}

		/// <summary>
		/// Worked example for the all-day check: start at 00:00 on day D and end at 00:00 on day D
		/// gives end D+1 and AllDayEvent true; start 00:00 on D with end 00:00 on D+2 gives false.
		/// The adjusted end feeds only the all-day flag and IsHeld; the Start and End entries keep
		/// the Meeting's own values.
		/// </summary>
		protected override Dictionary<string, object> GetDataForSaveInOutlook(Entity entity)
		{
			var meeting = entity as Meeting;

			var dateStart = meeting.DateStart;
			var dateEnd = meeting.DateEnd;
			bool isAllDaysEvent = false;
			bool isPrivate = string.Equals(meeting.Subject, IS_PRIVATE, StringComparison.OrdinalIgnoreCase);
			if (dateStart.HasValue && dateEnd.HasValue)
			{
				if (dateStart.Value.Hour == 0 && dateStart.Value.Minute == 0)
				{
					if (dateEnd.Value.Hour == 0 && dateEnd.Value.Minute == 0)
					{
						// Equal midnight start and end is how GrabStartEndDates stores an all-day
						// event outside the web version, so this turns it back into a one-day
						// span.
						if (dateStart.Value == dateEnd.Value)
						{
							dateEnd = dateStart.Value.AddDays(1);
						}

						isAllDaysEvent = (dateEnd.Value == dateStart.Value.AddDays(1));
					}
				}
			}

			// The existing pattern is cleared before the new properties are applied;
			// SetRecurrence, reached through SetRelatedEntities, rebuilds one when the Meeting has
			// Recurrence XML.
			this.appointmentItem.ClearRecurrencePattern();

			// A meeting whose end lies more than a day in the past gets 0 minutes, which also
			// makes ReminderSet false below.
			int reminderMinutes = IsHeld(dateEnd) ? 0 : ((Meeting)meeting).Get("ReminderMinutes").ToInt(0);

			var result = new Dictionary<string, object>
			             	{
								{"Start", meeting.DateStart},
	 							{"End", meeting.DateEnd},
								{"AllDayEvent", isAllDaysEvent},
			             		{"ReminderSet", reminderMinutes > 0},
			             		{"ReminderMinutesBeforeStart", reminderMinutes},
								{"Importance", ((Meeting)meeting).Get<int>("Importance")}
			             	};

			if (!isPrivate)
			{
				result.Add("Subject", (object)PellaRel.Common.Utils.NVL(meeting.Subject, "???"));
				result.Add("Location", ((Meeting)meeting).Get("Location"));

				// Body is written only when the Meeting has no EntryId, so an item that already
				// exists in Outlook keeps its body.
				if (string.IsNullOrEmpty(meeting.EntryId))
				{
					result.Add("Body", ((Meeting)meeting).Get("Description"));
				}
			}

			// The web version skips time-zone assignment entirely.
			if (!Settings.IsWebVersion)
			{
				var timeZoneID = meeting.TimeZone;
				if (timeZoneID != null)
				{
					var timeZones = AddinContext.App.TimeZones;

					try
					{
						// Outlook collections are 1-based, hence the loop from 1 to Count
						// inclusive.
						for (int i = 1; i <= timeZones.Count; i++)
						{
							var timeZone = timeZones[i];

							// The matching zone is not released because the returned dictionary
							// holds it for both StartTimeZone and EndTimeZone; every other zone is
							// released at once.
							if (timeZoneID.Equals(timeZone.ID))
							{
								result.Add("StartTimeZone", timeZone);
								result.Add("EndTimeZone", timeZone);
							}
							else
							{
								timeZone.ReleaseOutlookObject();
							}
						}
					}
					finally
					{
						timeZones.ReleaseOutlookObject();
					}
				}
			}

			return result;
		}

		protected override void SetRelatedEntities(Entity entity)
		{
			base.SetRelatedEntities(entity);

			var meeting = entity as Meeting;

			this.SetRecurrence(meeting);
			this.SetAttendees(meeting);
		}

		#region Private assisting methods

		/// <summary>
		/// Reads the ID of the appointment's start time zone and releases that COM object before
		/// returning; the result starts as an empty string.
		/// </summary>
		private string GetTimeZoneIDAndReleaseTimeZone(Microsoft.Office.Interop.Outlook.TimeZone timeZone)
		{
			string result = string.Empty;
			Microsoft.Office.Interop.Outlook.TimeZone tz = null;
			try
			{
				tz = appointmentItem.StartTimeZone;
				result = tz.ID;
			}
			finally
			{
				tz.ReleaseOutlookObject();
			}
			return result;
		}

		private void GrabStartEndDates(Meeting meeting)
		{
			{
				DateTime? dateStart = null;
				DateTime? dateEnd = null;

				// All-day items keep only the date part of the start. The end becomes start plus
				// one day in the web version and equals the start otherwise, which
				// GetDataForSaveInOutlook turns back into a one-day span.
				if(appointmentItem.AllDayEvent)
				{
					dateStart = TreatOutlookDateAsNullable(appointmentItem.Start, DateTimeKind.Unspecified);
					dateEnd = TreatOutlookDateAsNullable(appointmentItem.End, DateTimeKind.Unspecified);

					if(dateStart.HasValue)
					{
						dateStart = dateStart.Value.Date;
					}

					if(dateEnd.HasValue)
					{
						if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
						{
							dateEnd = dateStart.Value.AddDays(1);
						}
						else
						{
							dateEnd = dateStart;
						}
					}
				}
				else
				{
					// Non-all-day times are passed to TreatOutlookDateAsNullable as Local together
					// with the meeting's time-zone ID and come back as Unspecified.
					dateStart = TreatOutlookDateAsNullable(appointmentItem.Start, DateTimeKind.Local, meeting.TimeZone, DateTimeKind.Unspecified);
					dateEnd = TreatOutlookDateAsNullable(appointmentItem.End, DateTimeKind.Local, meeting.TimeZone, DateTimeKind.Unspecified);

					if(dateStart.HasValue)
					{
						// A start in year 1899 is moved to the current year with the same month
						// and day; its time of day is dropped.
						if(dateStart.Value.Year == 1899)
						{
							dateStart = new DateTime(DateTime.Now.Year, dateStart.Value.Month, dateStart.Value.Day);
						}
					}
					// An end earlier than the start is clamped to the start; if either value is
					// null the comparison is false and nothing changes.
					if(dateEnd < dateStart)
					{
						dateEnd = dateStart;
					}
				}

				meeting.DateStart = dateStart;
				meeting.DateEnd = dateEnd;
			}
		}

		private void GrabReminder(Meeting meeting, GhostingOptions ghostingOptions)
		{
			// Example: start 10:00 with 15 minutes before start gives ReminderMinutes 15 and
			// ReminderTime 09:45. Items without a reminder, or whose end is more than a day past,
			// send 0.
			if(appointmentItem.ReminderSet && false == IsHeld(meeting.DateEnd))
			{
				((dynamic) meeting.DataForSaveToCrm).ReminderMinutes = appointmentItem.ReminderMinutesBeforeStart;
				if(meeting.DateStart.HasValue)
				{
					((dynamic) meeting.DataForSaveToCrm).ReminderTime = meeting.DateStart.Value.AddMinutes(-appointmentItem.ReminderMinutesBeforeStart);
				}
			}
			else
			{
				((dynamic) meeting.DataForSaveToCrm).ReminderMinutes = 0;
			}
		}

		/// <summary>
		/// Non-recurring items return early and keep the dates set by GrabStartEndDates.
		/// </summary>
		private void GrabRecurrence(Meeting meeting, GhostingOptions ghostingOptions)
		{
			meeting.IsRecurring = appointmentItem.IsRecurring;

			if(false == meeting.IsRecurring)
			{
				return;
			}

			var recPattern = appointmentItem.GetRecurrencePattern();

			try
			{
				// RangeStartDate keeps only the pattern's date, OccurrenceStartTime only its time
				// of day on day 1 of year 1, and Duration is read as minutes.
				var recurrence = new MetaCalendarEventRecurrence
				                 	{
				                 		RangeStartDate = new DateTime(recPattern.PatternStartDate.Year, recPattern.PatternStartDate.Month, recPattern.PatternStartDate.Day),
				                 		OccurrenceStartTime = new DateTime(1, 1, 1, recPattern.StartTime.Hour, recPattern.StartTime.Minute, recPattern.StartTime.Second),
				                 		OccurrenceDuration = TimeSpan.FromMinutes(recPattern.Duration)
				                 	};

				// An interval of 0 is stored as 1 and also forces the daily branch of the switch
				// below, whatever type Outlook reports.
				var pintervalIsEmpty = recPattern.Interval.ToInt() == 0;
				recurrence.PatternInterval = pintervalIsEmpty ? 1 : recPattern.Interval;

				// Without an end date the range end is set equal to the range start.
				if (recPattern.NoEndDate)
				{
					recurrence.RangeLimit = MetaCalendarEventRecurrenceRangeLimit.NoLimit;
					recurrence.RangeEndDate = recurrence.RangeStartDate;
				}
				else
				{
					recurrence.RangeLimit = MetaCalendarEventRecurrenceRangeLimit.LimitByDate;
					// The occurrence count is recorded even though the limit is marked as by-date,
					// and an end date before the start is clamped to the start.
					recurrence.RangeMaxOccurrences = recPattern.Occurrences;
					DateTime? patternEndDate = new DateTime(recPattern.PatternEndDate.Year, recPattern.PatternEndDate.Month, recPattern.PatternEndDate.Day); 
					recurrence.RangeEndDate = patternEndDate < recurrence.RangeStartDate ? recurrence.RangeStartDate : patternEndDate.Value;
				}

				recurrence.PatternDaysOfWeek = (MetaCalendarEventRecurrencePatternDaysOfWeek)recPattern.DayOfWeekMask;
				recurrence.PatternDayOfMonth = recPattern.DayOfMonth;
				recurrence.PatternMonthOfYear = recPattern.MonthOfYear;
				recurrence.PatternOccurrenceOfDayInMonth = (MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth)recPattern.Instance;

				// For recurring items the Meeting's dates become the range bounds, replacing the
				// single-occurrence dates from GrabStartEndDates.
				meeting.DateStart = recurrence.RangeStartDate;
				meeting.DateEnd = recurrence.RangeEndDate;
				var outlookRecurrenceType = pintervalIsEmpty ? Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursDaily : recPattern.RecurrenceType;
				// The Nth variants map to Calculated pattern types and the plain monthly and
				// yearly ones to Explicit; SetRecurrence uses this distinction to choose the
				// Outlook type when writing back.
				switch (outlookRecurrenceType)
				{
					case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursDaily:
						recurrence.PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Daily;
						recurrence.PatternType = MetaCalendarEventRecurrencePatternType.Explicit;
						break;
					case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursWeekly:
						recurrence.PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Weekly;
						recurrence.PatternType = MetaCalendarEventRecurrencePatternType.Explicit;
						recurrence.PatternDaysOfWeek = pintervalIsEmpty ? MetaCalendarEventRecurrencePatternDaysOfWeek.AllWeekdays : (MetaCalendarEventRecurrencePatternDaysOfWeek)recPattern.DayOfWeekMask;
						break;
					case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthly:
						recurrence.PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Monthly;
						recurrence.PatternType = MetaCalendarEventRecurrencePatternType.Explicit;
						break;
					case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth:
						recurrence.PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Monthly;
						recurrence.PatternType = MetaCalendarEventRecurrencePatternType.Calculated;
						break;
					case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly:
						recurrence.PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Yearly;
						recurrence.PatternType = MetaCalendarEventRecurrencePatternType.Explicit;
						break;
					case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth:
						recurrence.PatternFrequency = MetaCalendarEventRecurrencePatternFrequency.Yearly;
						recurrence.PatternType = MetaCalendarEventRecurrencePatternType.Calculated;
						break;
				}

				meeting.OccurrenceStartTime = recurrence.OccurrenceStartTime;
				meeting.OccurrenceDuration = (int) recurrence.OccurrenceDuration.TotalMinutes;
				// The recurrence is stored on the Meeting as rendered XML, the same form
				// SetRecurrence parses.
				meeting.Recurrence = recurrence.GetXml().Render();
			}
			finally
			{
				recPattern.ReleaseOutlookObject();
			}
		}

		private void GrabOrganizer(Meeting meeting, GhostingOptions ghostingOptions)
		{
			log.Debug("Grabbing appointment organizer...");

			var propertyAccessor = appointmentItem.PropertyAccessor;
			try
			{
				// A binary MAPI property is read through PropertyAccessor and converted to a
				// string to open the address entry, which the using block disposes after ghosting
				// the contact.
				using(var addressEntry = new AddressEntryWrapper(propertyAccessor.BinaryToString(propertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x00410102"))))
				{
					meeting.Orgonizer = addressEntry.GhostContact(meeting.DatabaseGuid, ghostingOptions);
				}

				// When ghosting yields an address but no contact, a new Contact is built from that
				// address, with the name parsed from the item's Organizer display text.
				if(meeting.Orgonizer != null && meeting.Orgonizer.Contact == null)
				{
					var newContact = new Contact(meeting.Orgonizer.EmailAddressEntry) { DatabaseGuid = meeting.DatabaseGuid };

					Utils.RecipientUtils.ParseFullName(appointmentItem.Organizer, newContact);

					meeting.Orgonizer.Contact = newContact;
				}

			}
			finally
			{
				propertyAccessor.ReleaseOutlookObject();
			}

			log.Debug("Organizer is grabbed.");
		}

		/// <summary>
		/// The attendee list is recreated on each call; a recipient that fails to ghost is logged
		/// and skipped, so the rest are still collected.
		/// </summary>
		private void GrabAttendees(Meeting meeting, GhostingOptions ghostingOptions)
		{
			log.Debug("Grabbing attendees...");

			meeting.Attendees = new List<EmailAddress>();

			var recipients = appointmentItem.Recipients;
			try
			{
				for(int i = 1; i <= recipients.Count; i++)
				{
					var recepient = recipients[i];
					try
					{
						var emailAddress = RecipientUtils.GhostRecipient(meeting.DatabaseGuid, recepient, ghostingOptions);
						meeting.Attendees.Add(emailAddress);
					}
					catch(Exception err)
					{
						log.Error(err);
					}
					finally
					{
						recepient.ReleaseOutlookObject();
					}
				}
			}
			finally
			{
				recipients.ReleaseOutlookObject();
			}

			log.Debug("Attendees are grabbed.");
		}

		/// <summary>
		/// Example: an end 30 hours ago counts as held, one 12 hours ago does not; a null end never
		/// does.
		/// </summary>
		private bool IsHeld(DateTime? endDate)
		{
			return endDate != null && endDate < DateTime.Now.AddDays(-1);
		}

		/// <summary>
		/// Does nothing when the Meeting has no Recurrence XML. RecurrenceType is set first because
		/// the later switches read it back from the pattern to decide which fields apply.
		/// </summary>
		private void SetRecurrence(Meeting meeting)
		{
			string recurrence = meeting.Get<string>("Recurrence");

			if(string.IsNullOrEmpty(recurrence))
			{
				return;
			}

			var recurrenceObj = new MetaCalendarEventRecurrence();
			{
				recurrenceObj.SetXml(XmlItem.Parse(recurrence));

				var recPattern = appointmentItem.GetRecurrencePattern();

				try
				{
					recPattern.PatternStartDate = recurrenceObj.RangeStartDate;
					recPattern.StartTime = recurrenceObj.OccurrenceStartTime;
					recPattern.Duration = (int) recurrenceObj.OccurrenceDuration.TotalMinutes;

					switch (recurrenceObj.PatternFrequency)
					{
						case MetaCalendarEventRecurrencePatternFrequency.Daily:
							recPattern.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursDaily;
							break;
						case MetaCalendarEventRecurrencePatternFrequency.Weekly:
							recPattern.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursWeekly;
							break;
						case MetaCalendarEventRecurrencePatternFrequency.Monthly:
							if (recurrenceObj.PatternType == MetaCalendarEventRecurrencePatternType.Calculated)
							{
								recPattern.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth;
							}
							else
							{
								recPattern.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthly;
							}
							break;
						case MetaCalendarEventRecurrencePatternFrequency.Yearly:
							if (recurrenceObj.PatternType == MetaCalendarEventRecurrencePatternType.Calculated)
							{
								recPattern.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth;
							}
							else
							{
								recPattern.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly;
							}
							break;
					}

					// The day mask is written only for weekly and Nth types, and only when the
					// stored mask is not None.
					switch (recPattern.RecurrenceType)
					{
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursWeekly:
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth:
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth:
							if (recurrenceObj.PatternDaysOfWeek != MetaCalendarEventRecurrencePatternDaysOfWeek.None)
							{
								recPattern.DayOfWeekMask = (Microsoft.Office.Interop.Outlook.OlDaysOfWeek)recurrenceObj.PatternDaysOfWeek;
							}
							break;
					}

					// Monthly and yearly types take a day of month; the Nth types take an instance
					// instead.
					switch (recPattern.RecurrenceType)
					{
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthly:
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly:
							recPattern.DayOfMonth = recurrenceObj.PatternDayOfMonth;
							break;
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth:
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth:
							recPattern.Instance = (int) recurrenceObj.PatternOccurrenceOfDayInMonth;
							break;
					}

					switch (recPattern.RecurrenceType)
					{
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly:
						case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth:
							recPattern.MonthOfYear = recurrenceObj.PatternMonthOfYear;
							break;
					}

					recPattern.Interval = recurrenceObj.PatternInterval;

					// Only the by-count limit sets NoEndDate to false explicitly before writing
					// Occurrences.
					switch (recurrenceObj.RangeLimit)
					{
						case MetaCalendarEventRecurrenceRangeLimit.NoLimit:
							recPattern.NoEndDate = true;
							break;
						case MetaCalendarEventRecurrenceRangeLimit.LimitByDate:
							recPattern.PatternEndDate = recurrenceObj.RangeEndDate;
							break;
						case MetaCalendarEventRecurrenceRangeLimit.LimitByNumberOfOccurrences:
							recPattern.NoEndDate = false;
							recPattern.Occurrences = recurrenceObj.RangeMaxOccurrences;
							break;
					}
				}
				finally
				{
					recPattern.ReleaseOutlookObject();
				}
			}
		}

		/// <summary>
		/// Rebuilds the recipient list. Existing recipients are kept only when their contact has no
		/// first or last name but has a company name; all recipients are then removed, the kept
		/// ones re-added, and CRM attendees, owner and primary contact appended.
		/// </summary>
		private void SetAttendees(Meeting meeting)
		{
			var recipients = appointmentItem.Recipients;
			try
			{
				// Example: ("First", "Last", "f@l") gives "First Last (f@l)"; ("Company", "", "")
				// gives "Company"; blank parts are dropped.
				var joinFirstAndLastNameAndEmail = new Func<string, string, string, string>((firstName, lastName, email) =>
				{
					email = string.IsNullOrWhiteSpace(email) ? string.Empty : string.Format("({0})", email);
					return string.Join(" ", new[] { firstName, lastName, email }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
				});

				// Keys are compared ignoring case and serve both as the set of names to re-add and
				// as the duplicate check for addRecipient.
				var addedRecipients = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

				for (int i = 1; i <= recipients.Count; i++)
				{
					var recepient = recipients[i];
					try
					{
						var addressEntry = recepient.AddressEntry;
						try
						{
							var contact = addressEntry.GetContact();

							if (contact != null)
							{
								try
								{
									var companyName = contact.CompanyName;

									if (string.IsNullOrEmpty(contact.FirstName) && string.IsNullOrEmpty(contact.LastName) && !string.IsNullOrEmpty(companyName))
									{
										var email = contact.Email1Address;

										var name = joinFirstAndLastNameAndEmail(companyName, "", email);

										// A second recipient with the same name makes
										// Dictionary.Add throw; the catch below logs it and the
										// loop goes on.
										addedRecipients.Add(name, null);
									}
								}
								finally
								{
									contact.ReleaseOutlookObject();
								}
							}
						}
						catch (Exception e)
						{
							PellaRel.Common.Log.LogException(e, "");
						}
						finally
						{
							addressEntry.ReleaseOutlookObject();
						}
					}
					finally
					{
						recepient.ReleaseOutlookObject();
					}
				}

				// Remove(1) repeats because the 1-based collection shifts down after each removal.
				while(recipients.Count > 0)
				{
					recipients.Remove(1);
				}

				foreach (var recipient in addedRecipients)
				{
					string key = recipient.Key;
					recipients.Add(key).ReleaseOutlookObject();
				}

				// Null when there is no organizer or its address entry has an empty email, which
				// disables the organizer check in addRecipient.
				var meetingOrganizerEmail = meeting.Orgonizer == null
												? null
												: !string.IsNullOrEmpty(meeting.Orgonizer.EmailAddressEntry.Email)
														? meeting.Orgonizer.EmailAddressEntry.Email
														: null;

				var addRecipient = new Action<string, string, string>((firstName, lastName, email) =>
				{
					// The organizer is never added as a recipient; names that are empty or already
					// present are skipped too.
					if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(meetingOrganizerEmail) && string.Equals(email, meetingOrganizerEmail, StringComparison.OrdinalIgnoreCase))
						return;

					var name = joinFirstAndLastNameAndEmail(firstName, lastName, email);

					if (string.IsNullOrEmpty(name))
						return;

					if (addedRecipients.ContainsKey(name))
						return;

					Microsoft.Office.Interop.Outlook.Recipient recipientNew = null;
					try
					{
						recipientNew = recipients.Add(name);
						addedRecipients.Add(name, null);
					}
					finally
					{
						recipientNew.ReleaseOutlookObject();
					}
				});

				dynamic meetingOwner = meeting.Get("Assigned");
				dynamic primaryContact = meeting.Get("Contact");

				var crmAttendees = meeting.Get<IList<object>>("CrmAttendees");

				var crmContacts = meeting.Get<IList<object>>("CrmContacts");

				// When CrmAttendees is null, the owner and primary contact are not added either,
				// and the item keeps only the company recipients re-added above.
				if(crmAttendees != null)
				{
					// Union removes repeated objects by default equality; a null CrmContacts list
					// counts as empty.
					foreach (var crmAttendee in Enumerable.Cast<object>(crmAttendees).Union(Enumerable.Cast<object>(crmContacts ?? new List<object>())))
					{
						var emailFirstLastName = GetCrmAttendeeData(crmAttendee);
						string email = emailFirstLastName.Item1;
						addRecipient(emailFirstLastName.Item2, emailFirstLastName.Item3, email);
					}

					if (meetingOwner != null && meetingOwner.Employee != null)
					{
						addRecipient(meetingOwner.Employee.FirstName, meetingOwner.Employee.LastName, meetingOwner.Employee.Email);
					}

					if (primaryContact != null)
					{
						addRecipient(primaryContact.FirstName, primaryContact.LastName, primaryContact.Email);
					}
				}
			}
			finally
			{
				recipients.ReleaseOutlookObject();
			}
		}


		/// <summary>
		/// Returns email, first name and last name in that order. A SysUser's Employee is
		/// preferred, then its Contact; without a SysUser the attendee's own Contact is used.
		/// </summary>
		private Tuple<string, string, string> GetCrmAttendeeData(dynamic crmAttendee)
		{
			var getTuple = new Func<dynamic, Tuple<string, string, string>>((d) =>
			{
				return new Tuple<string, string, string>(d.Email, d.FirstName, d.LastName);
			});

			var sysUser = crmAttendee.SysUser;

			if (sysUser != null)
			{
				if (sysUser.Employee != null)
				{
					return getTuple(sysUser.Employee);
				}

				if (sysUser.Contact != null)
				{
					return getTuple(sysUser.Contact);
				}

				// This exception is not caught in SetAttendees, so it ends the rebuild after the
				// old recipients have already been removed.
				throw new Exception(string.Format("SysUser '{0}' is not assigned nor to an employee either to a contact", sysUser.Get("$uri")));
			}

			return getTuple(crmAttendee.Contact);
		}

		#endregion
	}
}
