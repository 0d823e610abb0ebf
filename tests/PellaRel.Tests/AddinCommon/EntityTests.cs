/*
 * Checks the add-in's entity model: a CrmEntity, Contact or Email is built from JSON or in code,
 * changed through its property bag or helper methods, and then read back through typed properties,
 * the bag and its RawData JSON. The tests also cover BestContactDetailsResolver, which picks one
 * name per e-mail address, and Entity.RecursivelySetNewDatabaseGuid, which walks an email's sender
 * and related entities. They end with EntityLink, whose resolver is called once and whose keys
 * decide equality between entities. Each fact builds its own objects, so no state passes between
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Helpers;
using Xunit;

namespace PellaRel.Tests.AddinCommon
{
    public class EntityTests
    {
        [Fact]
        public void PropertyBag_KeepsLocalValuesOutOfRawDataAndRoundTripsRecordJson()
        {
            // The test expects SourceName to come from the Id's last segment, so Person(7) yields
            // Person, while keys with no typed property stay in the bag.
            var records = JsonConvert.DeserializeObject<List<CrmEntity>>(
                "[{\"Id\":\"http://crm/ds/Person(7)\",\"Name\":\"Ann Lee\",\"IsDeleted\":1,\"EmailAddresses\":[{\"Email\":\"ann@example.com\"}]}]");
            var person = records.Single();
            Assert.Equal("http://crm/ds/Person(7)", person.Id);
            Assert.Equal("Person", person.SourceName);
            // Json.NET reads a JSON integer as Int64, so the test compares with 1L, not the int 1.
            Assert.Equal(1L, person.Get<long>("IsDeleted"));
            // A nested JSON array comes back as a list whose items are CustomExpandoObject
            // instances, each read by key with Get.
            Assert.Equal("ann@example.com", ((PellaRel.Addin.Outlook.Common.Dynamic.CustomExpandoObject)person.Get<IList<object>>("EmailAddresses")[0]).Get("Email"));

            // A bound view hears of a set value (a scan progress row).
            string changed = null;
            // Keeps only the last property name raised, so the assertion below checks the Set call
            // and not the earlier SetPredefineSourceName.
            person.PropertyChanged += (sender, e) => changed = e.PropertyName;
            person.SetPredefineSourceName("Contact");
            person.Set("Company", "http://crm/ds/Company(3)");
            Assert.Equal("Company", changed);
            person.Delete("IsDeleted");
            var copy = person.Copy();
            Assert.Equal("Contact", copy.SourceName);
            Assert.Equal("Ann Lee", copy.Name);
            // After Delete, Get<long> on the copy gives the type's default of 0 rather than
            // throwing.
            Assert.Equal(0L, copy.Get<long>("IsDeleted"));
            Assert.DoesNotContain("_sourceName", copy.RawData);
            // RawData is a JSON object string, so the value set on the original is read back by
            // deserializing the copy's RawData.
            Assert.Equal("http://crm/ds/Company(3)", JsonConvert.DeserializeObject<IDictionary<string, object>>(copy.RawData)["Company"]);

            // A contact read from the data service: typed fields set, the rest in the bag, the
            // local cache id untouched by the record's own id.
            var contact = JsonConvert.DeserializeObject<Contact>("{\"Id\":\"/Person(7)\",\"FirstName\":\"Ann\",\"Email\":\"ann@example.com\",\"$uri\":\"/Person(7)\"}");
            Assert.Equal("Ann", contact.FirstName);
            // Contact.Id is the local int id, and the record's string Id in the JSON leaves it at
            // 0.
            Assert.Equal(0, contact.Id);
            Assert.Equal("ann@example.com", contact.Get<string>("Email"));
            // UpdateRawData merges: $uri from the first read stays, and LastName is added to the
            // bag and also shows on the typed LastName property.
            contact.UpdateRawData("{\"LastName\":\"Lee\"}");
            Assert.Equal("/Person(7)", contact.Get<string>("$uri"));
            Assert.Equal("Lee", contact.Get<string>("LastName"));
            Assert.Equal("Lee", contact.LastName);
            contact.RawData = null;
            // With RawData cleared, Get on a missing key returns null instead of throwing.
            Assert.Null(contact.Get("$uri"));

            var email = new Email { Id = 4, Subject = "Offer", Sender = new EmailAddress(new EmailAddressEntry { Email = "ann@example.com" }, contact) };
            email.Related.Add(person);
            email.Set("Folder", "/Folder(1)");
            // Subject, the bag value, the sender's address and the related entity survive ToJson
            // and back, but the local Id of 4 comes back as 0.
            var restored = JsonConvert.DeserializeObject<Email>(email.ToJson());
            Assert.Equal("Offer", restored.Subject);
            Assert.Equal(0, restored.Id);
            Assert.Equal("/Folder(1)", restored.Get<string>("Folder"));
            Assert.Equal("ann@example.com", restored.Sender.EmailAddressEntry.Email);
            Assert.Equal("Ann Lee", restored.Related.Single().Name);
        }

        [Fact]
        public void Contact_TakesBestNamesPerEmailAndResolvesCrmMatch()
        {
            // Three contacts share one address, compared without case: one is named with the
            // address itself, one has a first and last name, and one has no name.
            var byAddress = new Contact(new EmailAddressEntry { Email = "ann@example.com" }) { FirstName = "ann@example.com" };
            var byName = new Contact(new EmailAddressEntry { Email = "ANN@example.com" }) { FirstName = "Ann", LastName = "Lee" };
            var unnamed = new Contact(new EmailAddressEntry { Email = "ann@example.com" });
            var resolver = new BestContactDetailsResolver();
            resolver.Add(byAddress);
            resolver.Add(byName);
            resolver.Add(unnamed);
            resolver.Resolve();
            // After Resolve, each of the three takes the full name of the contact that has both
            // parts.
            Assert.All(new[] { byAddress, byName, unnamed }, c => Assert.Equal("Ann Lee", c.FullName));

            byName.Id = 5;
            // Taking a match sets CrmId in lower case, resets the local Id to 0, marks the contact
            // resolved and selects the match.
            byName.ResolveCrmIdFromCrmMatches(new CrmEntity { Id = "/Person(7)", DatabaseGuid = "db1", Name = "Ann Lee" });
            Assert.Equal("/person(7)", byName.CrmId);
            Assert.Equal(0, byName.Id);
            Assert.True(byName.IsResolved);
            Assert.True(byName.CrmMatches.Single().IsSelected);
            // A match with no Id or database is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => byName.ResolveCrmIdFromCrmMatches(new CrmEntity()));

            byName.PictureContent = new byte[] { 1 };
            // Builds the dictionary for saving: PictureContent goes under Picture, and Email1
            // keeps the address as it was entered, upper case included.
            byName.FillDataForSaveToCrm();
            object data = byName.DataForSaveToCrm;
            Assert.Equal(new byte[] { 1 }, ((IDictionary<string, object>)data)["Picture"]);
            Assert.Equal("Ann", ((IDictionary<string, object>)data)["FirstName"]);
            Assert.Equal("ANN@example.com", ((IDictionary<string, object>)data)["Email1"]);

            // With three words, the first becomes the first name and the other two go into
            // LastName.
            byName.ParseFullName("Ann Marie Lee");
            Assert.Equal("Marie Lee", byName.LastName);
        }

        [Fact]
        public void RecursivelySetNewDatabaseGuid_MovesTheWholeGraphToAnotherDatabase()
        {
            var contact = new Contact { Id = 3, CrmId = "/Person(7)", DatabaseGuid = "db1" };
            var email = new Email { Id = 4, CrmId = "/Message(1)", DatabaseGuid = "db1", Sender = new EmailAddress(new EmailAddressEntry { Email = "ann@example.com" }, contact) };
            email.Related.Add(new CrmEntity { Id = "/Opportunity(2)", DatabaseGuid = "db1" });

            // With true, all three entities move to db2, including the sender's contact and each
            // Related entry, and the ids stay but CrmId is lowered.
            Entity.RecursivelySetNewDatabaseGuid(email, "db2", true);
            Assert.Equal(new[] { "db2", "db2", "db2" }, new[] { email.DatabaseGuid, contact.DatabaseGuid, email.Related[0].DatabaseGuid });
            Assert.Equal("/person(7)", contact.CrmId);

            // With false, the move also drops ids: the contact's local Id becomes 0, the email's
            // CrmId null and the related entity's Id an empty string, while DatabaseGuid is still
            // set.
            Entity.RecursivelySetNewDatabaseGuid(email, "db3", false);
            Assert.Equal(0, contact.Id);
            Assert.Null(email.CrmId);
            Assert.Equal("", email.Related[0].Id);
            Assert.Equal("db3", email.Related[0].DatabaseGuid);
        }

        [Fact]
        public void EntityLink_ResolvesOnceAndMatchesEntitiesByIdentity()
        {
            var store = new Store { EntryId = "S1" };
            int calls = 0;
            // The resolver counts its calls so that the test can prove the result is cached.
            var link = new EntityLink("options")
            {
                EntryId = "E1",
                Store = store,
                EntityResolver = (l, o) => { calls++; return new Contact { Id = 9, EntryId = "E1", Store = store, SyncDate = new DateTime(2020, 1, 2) }; }
            };
            Assert.False(link.IsSynced());
            // OutlookKey is 32 characters long when both EntryId and the store's EntryId are set;
            // a store with no EntryId gives a null key.
            Assert.Equal(32, link.OutlookKey.Length);
            Assert.Null(EntityLink.GetOutlookKey("E1", new Store()));

            var entity = link.ResolveEntity();
            // A second ResolveEntity returns the same instance without calling the resolver again.
            Assert.Same(entity, link.ResolveEntity());
            Assert.Equal(1, calls);
            // Resolution copies the entity's Id onto the link, and IsSynced becomes true
            // afterwards.
            Assert.Equal(9, link.Id);
            Assert.True(link.IsSynced());
            Assert.Equal(entity.OutlookKey, link.OutlookKey);
            Assert.True(EntityLink.CompareIDs(entity, link));
            // Two blank objects do not count as the same, so empty ids never match.
            Assert.False(EntityLink.CompareIDs(new Contact(), new EntityLink()));

            // Equality works across types: a Meeting and a link with the same EntryId and store
            // EntryId are equal.
            Assert.True(new Meeting { EntryId = "E1", Store = new Store { EntryId = "S1" } }.Equals(link));
            // CrmId and DatabaseGuid are compared without regard to case, but a different database
            // makes the entities unequal.
            Assert.True(new Contact { CrmId = "/Person(1)", DatabaseGuid = "DB" }.Equals(new Contact { CrmId = "/person(1)", DatabaseGuid = "db" }));
            Assert.False(new Contact { CrmId = "/Person(1)", DatabaseGuid = "a" }.Equals(new Contact { CrmId = "/Person(1)", DatabaseGuid = "b" }));
            // Any object that is not an entity compares unequal, even a string equal to the
            // EntryId.
            Assert.False(new Contact().Equals("E1"));
        }
    }
}
