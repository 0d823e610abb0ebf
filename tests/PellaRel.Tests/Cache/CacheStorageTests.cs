/*
 * Drives the NHibernate-backed entity cache through insert, lookup, update, delete, querying,
 * contact statistics, clearing and schema-version handling. The cache comes from a Ninject kernel
 * combining the cache module with a settings provider fixed to one CRM server URL. Helper
 * factories build contacts, emails and meetings tied to store S1 and database db1. RoundTrip runs
 * the same insert, load, update and delete sequence for each entity type. Dispose removes each
 * instance's folder, so no database file carries over to another test.
 */
using System;
using System.IO;
using System.Linq;
using Ninject;
using Ninject.Modules;
using NHibernate;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Cache;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using Xunit;

namespace PellaRel.Tests.Cache
{
    // The cache as the add-in's kernel binds it, on a file under a temporary folder: the test
    // config points cacheDb at %APPDATA%, which each test sets to its own folder.
    public class CacheStorageTests : IDisposable
    {
        /// <summary>
        /// Entities default to this database name, and the statistics and lookup tests set "db2"
        /// for the one that must be left out.
        /// </summary>
        const string Db = "db1";
        const string Url = "http://localhost/";
        /// <summary>
        /// The counter is static, so every CrmId built in the process gets a different number,
        /// whichever test builds it.
        /// </summary>
        static int next;
        /// <summary>
        /// Each test instance gets a fresh GUID folder under a shared parent.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "PellaRelCacheTests", Guid.NewGuid().ToString("N"));
        readonly ICacheStorage cache;

        /// <summary>
        /// GetSettings returns the same instance on every call, and saving is ignored, so the cache
        /// always sees the URL set here.
        /// </summary>
        public class TestSettingsProvider : ISettingsProvider
        {
            readonly Settings settings = new Settings { CrmServerUrl = Url };
            public event Action SettingsChanged;
            public Settings GetSettings() { return settings; }
            public void SaveSettings(Settings value) { }
        }

        class TestModule : NinjectModule
        {
            /// <summary>
            /// Singleton scope gives the cache one settings instance for the kernel's lifetime.
            /// </summary>
            public override void Load() { Bind<ISettingsProvider>().To<TestSettingsProvider>().InSingletonScope(); }
        }

        public CacheStorageTests()
        {
            // APPDATA must be set before NewCache, because the cache file's location is read from
            // it when the cache is built.
            Environment.SetEnvironmentVariable("APPDATA", folder);
            cache = NewCache();
        }

        public void Dispose()
        {
            // An IOException during cleanup, such as from a file still held open, is swallowed so
            // it cannot fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        static ICacheStorage NewCache()
        {
            // Each call builds a new kernel. A second cache in the same test therefore opens the
            // file the first one created. Init runs before the cache is returned.
            var storage = new StandardKernel(new CacheStorageModule(), new TestModule()).Get<ICacheStorage>();
            storage.Init();
            return storage;
        }

        // Ids as the cache gives them back: lower case, under the CRM server of the settings.
        static string CrmId(string source) { return (Url + "api/" + source + "(" + (++next) + ")").ToLower(); }

        /// <summary>
        /// EntryId is derived from the email, so two contacts built with the same address match on
        /// store S1 and EntryId.
        /// </summary>
        static Contact NewContact(string email, string crmId = null, string db = Db)
        {
            return new Contact(new EmailAddressEntry { Email = email })
            {
                FirstName = "Ann", LastName = "Lee", CrmId = crmId, DatabaseGuid = db,
                EntryId = "C-" + email, Store = new Store { EntryId = "S1" }
            };
        }

        static Email NewEmail(string subject, string crmId = null)
        {
            var contact = NewContact(subject + "@acme.com");
            return new Email
            {
                Subject = subject, CrmId = crmId, DatabaseGuid = Db, EntryId = "E-" + subject, Store = new Store { EntryId = "S1" },
                Sender = new EmailAddress(contact.EmailAddressesEntries[0], contact)
            };
        }

        static Meeting NewMeeting(string subject)
        {
            // Every call mints a new CrmId, so a copy meant to match must take the original's.
            return new Meeting
            {
                Subject = subject, CrmId = CrmId("Appointment"), DatabaseGuid = Db, EntryId = "M-" + subject,
                Store = new Store { EntryId = "S1" }, DateStart = new DateTime(2026, 1, 5, 9, 0, 0), DateEnd = new DateTime(2026, 1, 5, 10, 0, 0)
            };
        }

        // Insert, load by EntryId and by CrmId, update, delete.
        void RoundTrip<T>(T entity, Func<T> ghost, Action<T> change, Func<T, string> value) where T : Entity
        {
            // Inserting assigns a nonzero Id to the entity itself.
            cache.InsertOrUpdateEntity(entity);
            Assert.NotEqual(0, entity.Id);

            // Clearing CrmId on a fresh copy forces a match by store and EntryId. Clearing EntryId
            // and Store on another copy forces a match by CrmId alone.
            var byEntryId = ghost();
            byEntryId.CrmId = null;
            Assert.Equal(entity.Id, cache.LoadCachedEntity(byEntryId, false).Id);
            var byCrmId = ghost();
            byCrmId.EntryId = null;
            byCrmId.Store = null;
            Assert.Equal(entity.Id, cache.LoadCachedEntity(byCrmId, false).Id);

            change(entity);
            cache.InsertOrUpdateEntity(entity);
            // The changed value must survive the update. It is compared as a string through the
            // value selector.
            var updated = (T)cache.LoadCachedEntity(ghost(), false);
            Assert.Equal(entity.Id, updated.Id);
            Assert.Equal(value(entity), value(updated));

            cache.DeleteEntity(entity);
            // After the delete, even a copy with every key set finds nothing.
            Assert.Null(cache.LoadCachedEntity(ghost(), false));
        }

        [Fact]
        public void Init_CreatesTheSchemaAndKeepsTheDatabaseGuid()
        {
            // The GUID exists from the first Init. A second cache on the same file reports the
            // same GUID, so it is kept in the database rather than made per instance.
            Assert.True(Guid.TryParse(cache.CacheDatabaseGuid, out _));
            Assert.Empty(cache.GetCachedEntities<Contact>(Db, c => c.Id > 0));
            Assert.Equal(cache.CacheDatabaseGuid, NewCache().CacheDatabaseGuid);
        }

        [Fact]
        public void Contact_IsInsertedLoadedUpdatedAndDeleted()
        {
            var crmId = CrmId("Person");
            RoundTrip(NewContact("ann@acme.com", crmId), () => NewContact("ann@acme.com", crmId),
                c => c.Status = "Lead", c => c.Status);
        }

        [Fact]
        public void Email_IsInsertedLoadedUpdatedAndDeleted()
        {
            var crmId = CrmId("Email");
            RoundTrip(NewEmail("offer", crmId), () => NewEmail("offer", crmId), e => e.ConversationID = "conv", e => e.ConversationID);
        }

        [Fact]
        public void Meeting_IsInsertedLoadedUpdatedAndDeleted()
        {
            var meeting = NewMeeting("review");
            // The copy takes the original's CrmId, since NewMeeting gives each meeting a new one.
            Func<Meeting> ghost = () => { var m = NewMeeting("review"); m.CrmId = meeting.CrmId; return m; };
            RoundTrip(meeting, ghost, m => m.OccurrenceDuration = 30, m => m.OccurrenceDuration.ToString());
        }

        [Fact]
        public void GetCachedEntities_AppliesTheConditionAndTop()
        {
            foreach (var email in new[] { "a@acme.com", "b@acme.com", "c@acme.com" })
                cache.InsertOrUpdateEntity(NewContact(email));
            // Three contacts share LastName "Lee" and a fourth does not, so the condition yields 3
            // and a top of 2 cuts the result to 2.
            var other = NewContact("d@acme.com");
            other.LastName = "Other";
            cache.InsertOrUpdateEntity(other);

            Assert.Equal(3, cache.GetCachedEntities<Contact>(Db, c => c.LastName == "Lee").Count);
            Assert.Equal(2, cache.GetCachedEntities<Contact>(Db, c => c.LastName == "Lee", 2).Count);
        }

        [Fact]
        public void TryToFindContactInAllDatabases_FindsTheContactOfAnotherDatabaseByEmail()
        {
            var crmId = CrmId("Person");
            cache.InsertOrUpdateEntity(NewContact("ann@acme.com", crmId, "db2"));
            var ghost = NewContact("ANN@acme.com");
            // With no EntryId and no CrmId, the copy can only match by email, and LoadCachedEntity
            // finds nothing that way.
            ghost.EntryId = null;

            Assert.Equal(crmId, cache.TryToFindContactInAllDatabases(ghost).CrmId);
            Assert.Null(cache.LoadCachedEntity(ghost, false));
        }

        [Fact]
        public void EntityLinkCache_GivesTheLinksByCrmIdAndByEntryId()
        {
            var crmId = CrmId("Person");
            var contact = NewContact("ann@acme.com", crmId);
            cache.InsertOrUpdateEntity(contact);

            // One link cache is built from CrmKeys and the other from EntryIds. Each is disposed
            // after its lookups.
            using (var links = cache.CreateEntityLinkCache<Contact>(Db, null, new[] { new CrmKey(Db, crmId) }))
                Assert.Equal(contact.Id, links.GetEntityLinkByCrmId(Db, crmId).Id);
            using (var links = cache.CreateEntityLinkCache<Contact>(Db, new[] { contact.EntryId }, null))
            {
                Assert.Equal(contact.Id, links.GetEntityLinkByStoreEntryIdAndEntryId("S1", contact.EntryId).Id);
                // While the EntryId link cache is open, a contact with another email but the same
                // EntryId loads through it. LoadCachedEntity returns that same object with the
                // cached Id filled in, not a new one.
                var ghost = NewContact("other@acme.com");
                ghost.EntryId = contact.EntryId;
                Assert.Same(ghost, cache.LoadCachedEntity(ghost, false));
                Assert.Equal(contact.Id, ghost.Id);
            }
        }

        [Fact]
        public void GetContactStatistics_CountsPerContactAndCleanCachedStatisticResetsThem()
        {
            var email = NewEmail("ann");
            // The count is set on the sender's contact, which is saved along with the email.
            email.Sender.Contact.SentEmailCount = 3;
            cache.InsertOrUpdateEntity(email);
            // A contact of another database is not counted.
            var other = NewEmail("bob");
            other.Sender.Contact.DatabaseGuid = "db2";
            cache.InsertOrUpdateEntity(other);

            // Only the db1 contact gives a row. FullName joins the first and last names with a
            // space, and PrimaryEmailDomain is the part after @.
            var row = cache.GetContactStatistics(Db).Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal("Ann Lee", row["FullName"]);
            Assert.Equal("acme.com", row["PrimaryEmailDomain"]);
            // Convert.ToInt64 accepts whichever integer type the row holds, so the comparison is
            // made as a long.
            Assert.Equal(3L, Convert.ToInt64(row["SentEmailCount"]));

            // CleanCachedStatistic resets the count to 0 but keeps the contact's row.
            cache.CleanCachedStatistic();
            Assert.Equal(0L, Convert.ToInt64(cache.GetContactStatistics(Db).Rows[0]["SentEmailCount"]));
        }

        [Fact]
        public void Clear_RecreatesTheCacheWithANewGuid()
        {
            var guid = cache.CacheDatabaseGuid;
            cache.InsertOrUpdateEntity(NewContact("ann@acme.com"));
            // Clear both empties the data and replaces the cache's GUID.
            cache.Clear();

            Assert.NotEqual(guid, cache.CacheDatabaseGuid);
            Assert.Empty(cache.GetCachedEntities<Contact>(Db, c => c.Id > 0));
        }

        [Fact]
        public void Saving_WithACrmId_RaisesTheSavedEvents()
        {
            Contact savedContact = null;
            Email savedEmail = null;
            // Each handler keeps the last entity it received, so Same can check that the very
            // instance saved was passed on.
            cache.SavedContactWithFilledCrmID += c => savedContact = c;
            cache.SavedEmailWithFilledCrmID += e => savedEmail = e;

            // An email without a CrmId raises nothing.
            cache.InsertOrUpdateEntity(NewEmail("no-crm-id"));
            Assert.Null(savedEmail);
            var contact = NewContact("ann@acme.com", CrmId("Person"));
            var email = NewEmail("offer", CrmId("Email"));
            cache.InsertOrUpdateEntity(contact);
            cache.InsertOrUpdateEntity(email);

            Assert.Same(contact, savedContact);
            Assert.Same(email, savedEmail);
        }

        [Fact]
        public void Init_RebuildsACacheOfAnotherVersion()
        {
            var guid = cache.CacheDatabaseGuid;
            cache.InsertOrUpdateEntity(NewContact("ann@acme.com"));
            // Raw SQL through the session marks the stored schema version as 1. A cache built
            // afterwards then treats the file as another version and rebuilds it with a new GUID
            // and no data.
            var session = cache.GetSession();
            ((ISession)session).CreateSQLQuery("UPDATE DatabaseInfo SET Version = 1").ExecuteUpdate();
            // The session goes back to the cache before a second cache opens the same file.
            cache.DisposeSession(session);

            var rebuilt = NewCache();
            Assert.NotEqual(guid, rebuilt.CacheDatabaseGuid);
            Assert.Empty(rebuilt.GetCachedEntities<Contact>(Db, c => c.Id > 0));
        }
    }
}
