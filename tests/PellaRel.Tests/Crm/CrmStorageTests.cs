/*
 * Drives the CRM storage and its data service client end to end against DataServiceFixture, which
 * xUnit shares across the class as a class fixture. For each test, the constructor gets a new
 * Ninject kernel from the fixture and resolves ICrmStorage and IDataServiceClient from it. Each
 * test runs one storage job, such as authorizing, finding, loading or saving an entity, then reads
 * records back through the client to check what reached the service. Error tests build their own
 * kernel with a wrong password, or their own fixture with a short token life.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using Ninject;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Cache;
using Xunit;

namespace PellaRel.Tests.Crm
{
    /// <summary>
    /// The CRM storage's jobs through CrmStorage and DataServiceClient against the data service stand-in.
    /// </summary>
    public class CrmStorageTests : IClassFixture<DataServiceFixture>
    {
        private const string Database = DataServiceFixture.Database;
        /// <summary>
        /// This is the text the service returns for a record that does not exist; a failed save
        /// must carry it into LastError.
        /// </summary>
        private const string NotFound = "The resource you are looking for has been removed";

        private readonly DataServiceFixture server;
        private readonly IKernel kernel;
        private readonly ICrmStorage storage;
        private readonly IDataServiceClient client;

        public CrmStorageTests(DataServiceFixture server)
        {
            this.server = server;
            // Each test instance gets a fresh kernel, while the fixture behind it is shared by the
            // whole class.
            kernel = server.CreateKernel();
            storage = kernel.Get<ICrmStorage>();
            client = kernel.Get<IDataServiceClient>();
        }

        [Fact]
        public void AuthorizeLogsInAndTakesPermissionsAndSecurityLevels()
        {
            // Passing null still yields the fixture's database id.
            Assert.Equal(Database, storage.Authorize(null));

            // Logging in sets UserUri to the signed-in user's record link.
            Assert.Equal(Link("SysUser", 1), client.UserUri);
            Assert.False(storage.Permissions.SmartBar.ShowRoles);
            Assert.True(storage.Permissions.SmartBar.ShowSummary);
            var levels = storage.SecurityLevels.GetFromRepository(Database);
            // Levels come back in the service's order, and the second one has record id 2.
            Assert.Equal(new[] { "Public", "Private" }, levels.Select(l => l.Name));
            Assert.Equal(Link("SecurityLevel", 2), levels[1].ID);
        }

        [Fact]
        public void FindEntityMatchesAContactByEmailAddress()
        {
            var contact = NewContact("Jane", "Doe", "jane.doe@example.com");

            // A match by email address fills CrmId and the company on the contact object itself.
            Assert.True(storage.FindEntity(contact).Result.IsFound);

            // Case is ignored, since only the link's content matters, not its letter case.
            Assert.Equal(Link("Person", 3), contact.CrmId, ignoreCase: true);
            Assert.Equal("Example Ltd", contact.Company.Name);
            // An address with no domain, as Exchange gives, is searched without domains.
            Assert.False(storage.FindEntity(NewContact("Pat", "Lee", "/O=EXCHANGE/CN=PAT")).Result.IsFound);
        }

        [Fact]
        public void GetEntityDataLoadsAContactWithItsCompany()
        {
            var contact = NewContact("Jane", "Doe", "jane.doe@example.com");
            contact.CrmId = Link("Person", 3);

            Assert.True(storage.GetEntityData(contact, true).Result);

            // Loaded values land in the contact's named data, so the phone and the company are
            // read by field name.
            Assert.Equal("+44 20 7946 0100", contact.Get<string>("WorkPhone"));
            Assert.Equal("Example Ltd", (string)((dynamic)contact.Get("Company")).Name);
        }

        [Fact]
        public void SaveEntityCreatesAContactWithItsOutlookLink()
        {
            var contact = NewContact("Sam", "Taylor", "sam.taylor@example.org");
            contact.WorkPhone = "+44 20 7946 0200";
            // FillDataForSaveToCrm runs before SaveEntity to prepare the data that is sent; the
            // work phone set here is stored as Phone1.
            contact.FillDataForSaveToCrm();

            Assert.True(storage.SaveEntity(contact, kernel.Get<ICacheStorage>()).Result);

            var saved = client.GetDataByUri<CrmEntity>(Database, null, contact.CrmId, "$select=FirstName,Phone1,Email1");
            Assert.Equal("+44 20 7946 0200", saved.Get<string>("Phone1"));
            Assert.Equal("sam.taylor@example.org", saved.Get<string>("Email1"));
            // The save also creates exactly one OutlookSync record pointing at the new contact.
            Assert.Single(client.GetData<CrmEntity>(Database, null, "OutlookSync", $"$filter=Object eq '{contact.CrmId}'"));
        }

        [Fact]
        public void SaveEntityCreatesAnEmailWithItsRecipients()
        {
            var jane = NewContact("Jane", "Doe", "jane.doe@example.com");
            var john = NewContact("John", "Smith", "john.smith@example.com");
            var email = new Email { Subject = "Order 42", Type = EmailType.Incoming, SentDate = new DateTime(2026, 12, 10, 9, 30, 0), DatabaseGuid = Database };
            email.Sender = new EmailAddress(jane.EmailAddressesEntries[0], jane);
            email.To.Add(new EmailAddress(john.EmailAddressesEntries[0], john));
            // The subject, dates and priority are written straight into DataForSaveToCrm after
            // FillDataForSaveToCrm has built it.
            email.FillDataForSaveToCrm();
            email.DataForSaveToCrm.Subject = email.Subject;
            email.DataForSaveToCrm.SendDate = email.SentDate;
            email.DataForSaveToCrm.SentDate = email.SentDate;
            email.DataForSaveToCrm.PriorityInt = 1;
            // The attachment is a dynamic object with Name, FileName and IsEmbedded. Its file text
            // is 12 characters long, which is why the stored document's Size is 12.
            dynamic attachment = new ExpandoObject();
            attachment.Name = "terms.txt";
            attachment.FileName = Path.GetTempFileName();
            attachment.IsEmbedded = false;
            File.WriteAllText(attachment.FileName, "Net 30 days.");
            email.Attachments = new List<object> { attachment };

            // The email must not be stored already, so the save that follows has to create it.
            Assert.False(storage.FindEntity(email).Result.IsFound);
            Assert.True(storage.SaveEntity(email, kernel.Get<ICacheStorage>()).Result);

            var saved = client.GetDataByUri<CrmEntity>(Database, null, email.CrmId, "$select=SenderObject,Folder,Priority");
            // The sender resolves to a Person record. Folder and priority become dictionary value
            // links, with priority 1 mapping to value 6 in the fixture's data.
            Assert.Equal(Link("Person", 3), saved.Get<string>("SenderObject"));
            Assert.Equal(Link("DictionaryValue", 1), saved.Get<string>("Folder"));
            Assert.Equal(Link("DictionaryValue", 6), saved.Get<string>("Priority"));
            // The To recipient is stored as one MessageRecipient pointing at an Employee, with
            // type value 8.
            var recipient = client.GetData<CrmEntity>(Database, null, "MessageRecipient", $"$filter=Message eq '{email.CrmId}'").Single();
            Assert.Equal(Link("Employee", 1), recipient.Get<string>("RecipientObject"));
            Assert.Equal(Link("DictionaryValue", 8), recipient.Get<string>("Type"));
            // Document is expanded so that its Size arrives inline with the attachment record.
            var document = client.GetData<CrmEntity>(Database, null, "MessageAttachment", $"$filter=Message eq '{email.CrmId}'&$select=Document/Name,Document/Size&$expand=Document").Single();
            Assert.Equal(12L, (long)((dynamic)document.Get("Document")).Size);
        }

        [Fact]
        public void SaveEntityCreatesAMeeting()
        {
            var meeting = new Meeting { Subject = "Quarterly review", DateStart = new DateTime(2027, 1, 11, 9, 0, 0), DateEnd = new DateTime(2027, 1, 11, 10, 0, 0), TimeZone = "UTC", DatabaseGuid = Database };
            meeting.FillDataForSaveToCrm();

            Assert.True(storage.SaveEntity(meeting, kernel.Get<ICacheStorage>()).Result);

            var saved = client.GetDataByUri<CrmEntity>(Database, null, meeting.CrmId, "$select=Subject,DateStart");
            Assert.Equal("Quarterly review", saved.Get<string>("Subject"));
            Assert.Equal(new DateTime(2027, 1, 11, 9, 0, 0), saved.Get<DateTime>("DateStart"));
        }

        [Fact]
        public void GetEntitiesToSyncGivesTheUsersContactsWithAbsoluteLinks()
        {
            storage.Authorize(Database);
            var contacts = storage.GetEntitiesToSync<Contact>(Database).Result.Cast<Contact>().ToList();

            // Only the user's contacts come back, in the service's order, and each CrmId is an
            // absolute link.
            Assert.Equal(new[] { "Doe", "Brown" }, contacts.Select(c => c.LastName));
            Assert.Equal(Link("Person", 3), contacts[0].CrmId, ignoreCase: true);
            // All of a contact's email addresses are kept, in their order.
            Assert.Equal(new[] { "bob.brown@example.com", "bob@brown.example.org" }, contacts[1].EmailAddressesEntries.Select(e => e.Email));
        }

        [Fact]
        public void UploadContactCreatesThenUpdatesTheOutlookContact()
        {
            storage.Authorize(Database);
            var contact = NewContact("Lee", "Wong", "lee.wong@example.org");
            contact.Id = 7;
            contact.SentEmailCount = 3;
            // The first upload creates the record for cache id 7. The second, with count 5,
            // updates that record instead of adding one, which Single on the query below confirms.
            Assert.True(storage.UploadContact(contact).Result);
            contact.SentEmailCount = 5;

            Assert.True(storage.UploadContact(contact).Result);

            var uploaded = client.GetData<CrmEntity>(Database, null, "OutlookContact", "$filter=CacheId eq 7&$expand=EmailAddresses").Single();
            Assert.Equal(5L, uploaded.Get<long>("SentEmailCount"));
            Assert.Equal("lee.wong@example.org", (string)((dynamic)uploaded.Get("EmailAddresses"))[0].Email);
        }

        [Fact]
        public void DictionaryAndCountryCachesGiveTheRecordLinks()
        {
            // Dictionary links are looked up either by code, or by source, field and value; the
            // country link is looked up by name.
            Assert.Equal(Link("DictionaryValue", 9), kernel.Get<IDictionaryCache>().GetUri(Database, "MESSAGE_RECIPIENT_TYPE_CC"));
            Assert.Equal(Link("ActivityStatus", 2), kernel.Get<IDictionaryCache>().GetUri(Database, "ActivityStatus", "ActivityStatusName", "Sent"));
            Assert.Equal(Link("Country", 2), new CountryCache(client).GetUri(Database, "USA"));
        }

        [Fact]
        public void ActionSearchFindsRecordsByAnEscapedKey()
        {
            var search = kernel.Get<ICrmModelFactory>().GetCrmActionSearch(Database, null, "search");

            // The key holds characters that need escaping in the query, yet it still finds exactly
            // one row.
            var table = search.GetGridData("jane.doe@example.com", "Person").Result;

            Assert.Equal("Jane", table.Rows.Cast<System.Data.DataRow>().Single()["First Name"]);
        }

        [Fact]
        public void QueryValuesAreEscapedOnce()
        {
            // The plus sign becomes %2B, while the percent sign and the space become %25 and %20.
            // Each is escaped once, so no %2525 appears.
            Assert.Equal("a%2Bb", "a+b".EscapeNotSupportedChars());
            Assert.Equal("100%25%20Pure", "100% Pure".EscapeNotSupportedChars());
        }

        [Fact]
        public void MetadataDescribesASource()
        {
            var person = client.GetMetadata(Database, "Person");

            Assert.Equal("Contacts", person.Title);
            Assert.True(person.Fields["LastName"].IsDescriptor);
            Assert.Equal("Company", person.References["Company"].Source);
            Assert.Contains(client.GetMetadatas(Database), s => s.Name == "Meeting" && s.UseInGUI);
        }

        [Fact]
        public void AWrongPasswordIsRefusedWithTheServersText()
        {
            // This kernel talks to the same service but logs in with a wrong password.
            var refused = server.CreateKernel("wrong").Get<ICrmStorage>();

            var ex = Assert.Throws<Exception>(() => refused.Authorize(null));

            Assert.Contains("The username or password is incorrect", ex.Message);
            // The thrown message is also kept in LastError.
            Assert.Equal(ex.Message, refused.LastError);
        }

        [Fact]
        public void AnExpiredTokenIsRenewedOnce()
        {
            // This fixture is built with 1 as its token argument, and the 1500 ms sleep lets the
            // token lapse, so the update call must renew it.
            using (var shortLived = new DataServiceFixture(1))
            {
                var renewing = shortLived.CreateKernel().Get<ICrmStorage>();
                renewing.Authorize(Database);
                Thread.Sleep(1500);

                renewing.UpdateScanProgress(Database, 40).Wait();

                // Reading back progress 40 for the user shows that the renewed call went through.
                Assert.Equal(40L, renewing.GetScanProgress(Database).Result.Single(u => u.Get<string>("SysUserName") == "john.smith@example.com").Get<long>("Progress"));
            }
        }

        [Fact]
        public void SavingARemovedRecordFailsWithTheServersTextInLastError()
        {
            var contact = NewContact("Ann", "Gone", "ann.gone@example.com");
            // No Person record with id 99 exists, so the save fails with the service's not-found
            // text.
            contact.CrmId = Link("Person", 99);
            contact.FillDataForSaveToCrm();

            Assert.False(storage.SaveEntity(contact, kernel.Get<ICacheStorage>()).Result);

            Assert.Contains(NotFound, storage.LastError);
        }

        private Contact NewContact(string firstName, string lastName, string email)
        {
            var contact = new Contact { FirstName = firstName, LastName = lastName, DatabaseGuid = Database };
            contact.AddEmailAddressEntry(email);
            return contact;
        }

        private string Link(string source, int id)
        {
            // Builds the same absolute link the client makes for a source and id, so expected
            // values follow the client's link format.
            return client.CreateObjectLink(source, id.ToString()).AbsoluteUri;
        }
    }
}
