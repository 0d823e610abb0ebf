/*
 * Tests the Outlook storage that OutlookStorageModule binds. Each test either reads mailbox items
 * into entities with Ghost and GetEntityData, writes CRM data back with SaveEntity, or runs Search
 * over folders, then checks the items or the results. xUnit builds a new instance per test, so the
 * constructor reloads the mailbox from SampleMailbox.xml, registers it with AddinContext and
 * resolves a new storage each time, and Dispose releases that storage afterwards. Settings reach
 * the storage through a static field on TestSettingsProvider, which is set before the kernel is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ninject;
using Ninject.Modules;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Query;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace PellaRel.Tests.OutlookStorage
{
    /// <summary>
    /// IOutlookStorage as OutlookStorageModule binds it, on the sample mailbox of the Outlook
    /// stand-in, loaded afresh for each test.
    /// </summary>
    [Collection("AddinContext")]
    public class OutlookStorageTests : IDisposable
    {
        private const string Db = "db-1";
        /// <summary>
        /// Entry ids in the sample mailbox are this store id followed by an eight-character suffix,
        /// which Item appends.
        /// </summary>
        private const string StoreId = "000000001BC5EDB4799FD8EEC67C66122F47EB73";
        /// <summary>
        /// Folder path prefix of the mailbox root; the settings and the Search folder lists append
        /// folder names to it.
        /// </summary>
        private const string Root = @"\\john.smith@example.com\";

        private readonly Outlook.Application app;
        private readonly IOutlookStorage storage;
        /// <summary>
        /// Every Ghost, GetEntityData and Search call in this class uses local date-time mode.
        /// </summary>
        private readonly GhostingOptions options = new GhostingOptions { GetDateTimeMode = () => DateTimeMode.Local };

        public OutlookStorageTests()
        {
            // A fresh mailbox per test, so deletions and saves in one test never reach another.
            app = Outlook.Application.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleMailbox.xml"));
            // Registered globally before the storage is resolved; the AddinContext collection
            // keeps this class from running in parallel with other classes that register their own
            // application.
            AddinContext.Register(app);
            // Set before the kernel resolves the storage, because every TestSettingsProvider
            // instance returns this one static value.
            TestSettingsProvider.Settings = new Settings
            {
                CrmContactFolder = Root + "Contacts",
                CrmCalendarFolder = Root + "Calendar",
                FoldersToSync = new List<string>(),
                CrmEventAge = 3
            };
            storage = new StandardKernel(new OutlookStorageModule(), new TestSettingsModule()).Get<IOutlookStorage>();
        }

        public void Dispose()
        {
            storage.Dispose();
        }

        private object Item(string idSuffix)
        {
            // Resolves an item by its full entry id (store id plus the given suffix) within that
            // store.
            return app.Session.GetItemFromID(StoreId + idSuffix, StoreId);
        }

        [Fact]
        public void EmailIsReadWithSenderRecipientsTypeConversationAndAttachments()
        {
            var mail = (Outlook.MailItem)Item("0000000A");
            var email = (Email)storage.Ghost(Db, mail, options);
            // The sender, recipient and attachment checks below rely on GetEntityData having run
            // with true after Ghost.
            storage.GetEntityData(email, true, options);

            Assert.Equal("bob.brown@example.com", email.Sender.EmailAddressEntry.Email);
            Assert.Equal(EmailType.Incoming, email.Type);
            Assert.Equal(mail.ConversationIndex, email.ConversationIndex);
            Assert.Equal("mary.jones@example.com", email.CC.Single().EmailAddressEntry.Email);
            Assert.Equal("john.smith@example.com", email.To.Single().EmailAddressEntry.Email);
            // Each attachment comes as a dictionary whose FileName names a file on disk with its
            // content, which the test reads back.
            var attachment = (IDictionary<string, object>)email.Attachments.Single();
            Assert.Equal("schedule.txt", attachment["Name"]);
            Assert.Contains("Week 51", File.ReadAllText((string)attachment["FileName"]));

            // The item with suffix 0000000D is a sent mail, so its type is Outgoing and its To
            // holds the one addressee.
            var sent = (Email)storage.Ghost(Db, Item("0000000D"), options);
            Assert.Equal(EmailType.Outgoing, sent.Type);
            Assert.Equal("jane.doe@example.com", sent.To.Single().EmailAddressEntry.Email);
        }

        [Fact]
        public void ContactIsReadAndCrmDataIsWrittenBack()
        {
            var contact = (Contact)storage.Ghost(Db, Item("0000000E"), options);
            Assert.Equal("Jane", contact.FirstName);
            Assert.Equal("Example Ltd", contact.CompanyName);
            Assert.Equal("jane.doe@example.com", contact.EmailAddressesEntries.Single().Email);

            // UpdateRawData takes the CRM's JSON for the contact, and SaveEntity must map
            // LastName, Mobile and Email onto the Outlook fields checked below.
            contact.UpdateRawData("{\"FirstName\":\"Jane\",\"LastName\":\"Doe-Smith\",\"Mobile\":\"+44 7700 900999\",\"Email\":\"jane@example.org\"}");
            storage.SaveEntity(contact);

            // Fetched again by id, so the checks read the saved item rather than the entity.
            var item = (Outlook.ContactItem)Item("0000000E");
            Assert.Equal("Doe-Smith", item.LastName);
            Assert.Equal("+44 7700 900999", item.MobileTelephoneNumber);
            Assert.Equal("jane@example.org", item.Email1Address);
        }

        [Fact]
        public void NewCompanyGetsItsNotesAsHtmlDescriptionThroughWord()
        {
            var item = (Outlook.ContactItem)app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items.Add();
            item.CompanyName = "Contoso Inc";
            item.Body = "Partner since 2020 & key account.";
            item.Save();

            var company = (Contact)storage.Ghost(Db, item, options);
            storage.GetEntityData(company, true, options);

            // The ampersand from the body must come out as &amp;, which shows the notes were
            // turned into HTML rather than copied as text.
            Assert.Contains("Partner since 2020 &amp; key account.", company.GetDescription().GetHtmlDocument().Html);
        }

        [Fact]
        public void RecurringAppointmentIsReadIntoMeetingAndWrittenBack()
        {
            // Ghost alone already gives IsRecurring, DateStart and the recurrence XML; the
            // organizer and attendees need GetEntityData.
            var meeting = (Meeting)storage.Ghost(Db, Item("00000012"), options);
            Assert.True(meeting.IsRecurring);
            Assert.Equal(new DateTime(2026, 11, 2), meeting.DateStart);
            Assert.Contains("PatternFrequency=\"Weekly\"", meeting.Recurrence);
            storage.GetEntityData(meeting, true, options);
            Assert.Equal("mary.jones@example.com", meeting.Orgonizer.EmailAddressEntry.Email);
            Assert.Equal("john.smith@example.com", meeting.Attendees.Single().EmailAddressEntry.Email);

            // An entity shaped as it would come from the CRM, with no entry id, carrying the
            // recurrence read above; its start falls on a Monday and it lasts 30 minutes.
            var fromCrm = new Meeting { Subject = "Weekly team sync", DateStart = new DateTime(2026, 11, 2, 9, 0, 0), DateEnd = new DateTime(2026, 11, 2, 9, 30, 0) };
            fromCrm.Set("Recurrence", meeting.Recurrence);
            // SaveEntity creates the appointment and sets fromCrm.EntryId, which the lookup below
            // relies on.
            storage.SaveEntity(fromCrm);

            var written = (Outlook.AppointmentItem)app.Session.GetItemFromID(fromCrm.EntryId, StoreId);
            var pattern = written.GetRecurrencePattern();
            Assert.Equal(Outlook.OlRecurrenceType.olRecursWeekly, pattern.RecurrenceType);
            Assert.Equal(Outlook.OlDaysOfWeek.olMonday, pattern.DayOfWeekMask);
            Assert.True(pattern.NoEndDate);
            // Duration is in minutes: DateStart to DateEnd is 9:00 to 9:30, which gives 30.
            Assert.Equal(30, pattern.Duration);
        }

        [Fact]
        public void ItemIsGhostedByEntryId()
        {
            // This overload takes an entry id and a store id instead of an item, and the entity's
            // Store carries the store id passed in.
            var email = storage.Ghost<Email>(Db, StoreId + "0000000A", StoreId, options);

            Assert.Equal("Delivery schedule", email.Subject);
            Assert.Equal(StoreId, email.Store.EntryId);
        }

        [Fact]
        public void AdvancedSearchFindsMailsOfTheSyncedFoldersByAddress()
        {
            IList<SearchItem> found = null;
            // Results arrive through the callback, and found is read straight after Search
            // returns, so the test relies on the callback having run by then.
            storage.Search<Email>((items, o) => found = items, null,
                "(\"http://schemas.microsoft.com/mapi/proptag/0x0C1F001E\" = 'bob.brown@example.com')", options);

            // Each SearchItem carries the entry id and store id of its match, which is what the
            // id-based Ghost overload takes.
            Assert.Equal(StoreId + "0000000A", found.Single().EntryId);
            Assert.Equal(StoreId, found.Single().StoreId);
        }

        [Fact]
        public void ItemThatNoLongerExistsOrHasAnotherTypeGivesNoGhost()
        {
            var mail = (Outlook.MailItem)Item("0000000A");
            mail.Delete();
            // In Outlook a first Delete moves an item to Deleted Items and a second removes it, so
            // the entry id no longer resolves.
            mail.Delete();

            Assert.Null(storage.Ghost<Email>(Db, StoreId + "0000000A", StoreId, options));
            // The sent mail's id exists but is not a contact, so asking for a Contact gives null
            // rather than an exception.
            Assert.Null(storage.Ghost<Contact>(Db, StoreId + "0000000D", StoreId, options));
        }

        [Fact]
        public void FolderThatCannotBeSearchedLeavesTheOtherFoldersResults()
        {
            IList<SearchItem> found = null;
            // The Archive path is the folder that cannot be searched; the Calendar results must
            // still reach the callback.
            storage.Search<Meeting>((items, o) => found = items, new[] { Root + "Calendar", Root + "Archive" },
                "(\"urn:schemas:calendar:location\" = 'Meeting room 2')", options);

            Assert.Equal(StoreId + "00000012", found.Single().EntryId);
            // MeetingSubject is filled on the search result itself, without ghosting the item.
            Assert.Equal("Weekly team sync", found.Single().MeetingSubject);
        }

        [Fact]
        public void ContactFolderWithoutAccessIsLeftOutOfTheSyncSearch()
        {
            IList<SearchItem> found = null;
            // With a null folder list and a null filter, the sync search finds two contacts before
            // the change.
            storage.Search<Contact>((items, o) => found = items, null, null, options);
            Assert.Equal(2, found.Count);

            // Once this property of the default contacts folder is set to 0, the same search must
            // give an empty list, not null.
            app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).PropertyAccessor
                .SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FF40003", 0);
            storage.Search<Contact>((items, o) => found = items, null, null, options);
            Assert.Empty(found);
        }

        //-------------------------------------------------------------------------------------

        private class TestSettingsModule : NinjectModule
        {
            public override void Load()
            {
                // No singleton scope: each resolve makes a new provider, but all of them share the
                // static Settings.
                Bind<ISettingsProvider>().To<TestSettingsProvider>();
            }
        }

        private class TestSettingsProvider : ISettingsProvider
        {
            public static Settings Settings;

            public event Action SettingsChanged;

            public Settings GetSettings()
            {
                return Settings;
            }

            public void SaveSettings(Settings settings)
            {
                // Replaces the shared object instead of copying values into it, then raises
                // SettingsChanged.
                Settings = settings;
                SettingsChanged?.Invoke();
            }
        }
    }
}
