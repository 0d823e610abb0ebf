/*
 * Drives IStorage end to end as the add-in's commands and sync queue do. Each test changes the
 * Outlook mailbox or the CRM records, runs the GetEntitiesToSync merge, syncs single entities
 * through SyncEntityTask, and checks the outcome by reading Outlook folders or querying the CRM
 * through StorageWorld.Crm. xUnit makes a new instance per test, so each test gets its own world
 * from the field initializer, and Dispose tears it down. All calls use UTC date-time mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.AddIn.Outlook.Sync;
using Xunit;

namespace PellaRel.Tests.Storage
{
	/// <summary>
	/// IStorage's jobs as the add-in's commands call them, over the sample mailbox (Jane Doe and Bob
	/// Brown are in Outlook and in the CRM, Carol White is a private Outlook contact) and the CRM data.
	/// </summary>
	public class StorageTests : IDisposable
	{
		const string Db = StorageWorld.Database;
		readonly StorageWorld world = new StorageWorld();
		readonly GhostingOptions options = new GhostingOptions { GetDateTimeMode = () => DateTimeMode.UTC };

		public void Dispose()
		{
			world.Dispose();
		}

		IList<Entity> ToSync<T>() where T : Entity
		{
			// Waiting at most a minute turns a hang into a failed assertion. Wait rethrows if the
			// merge task faults, which the unreachable-CRM test counts on.
			var merge = world.Storage.GetEntitiesToSync<T>(Db, options);
			Assert.True(merge.Wait(TimeSpan.FromMinutes(1)), "The merge hangs.");
			return merge.Result;
		}

		static Contact Named(IEnumerable<Entity> entities, string lastName)
		{
			// Single throws unless exactly one contact has that last name, so a duplicate from the
			// merge also fails the test.
			return entities.OfType<Contact>().Single(c => c.LastName == lastName);
		}

		/// <summary>Runs the sync as the add-in's sync queue does, through a SyncEntityTask.</summary>
		void Sync(Entity entity)
		{
			// The task wraps SyncEntity as its action, and any status other than Complited after
			// Run fails the test.
			var task = new SyncEntityTask(entity, options, world.Storage.SyncEntity);
			task.Run();
			Assert.Equal(SyncTaskStatus.Complited, task.Status);
		}

		ContactItem OutlookContact(string lastName)
		{
			return world.Items<ContactItem>(OlDefaultFolders.olFolderContacts).SingleOrDefault(c => c.LastName == lastName);
		}

		/// <summary>A contact that is in Outlook only: Dave Black.</summary>
		void AddOutlookContact()
		{
			var contact = (ContactItem)world.Outlook.CreateItem(OlItemType.olContactItem);
			contact.FirstName = "Dave";
			contact.LastName = "Black";
			contact.Email1Address = "dave.black@example.com";
			contact.Save();
		}

		MailItem Mail(string subject)
		{
			return world.Items<MailItem>(OlDefaultFolders.olFolderInbox).Single(m => m.Subject == subject);
		}

		[Fact]
		public void InitOpensTheCacheAndStampsItsGuidForOutlookItems()
		{
			Assert.False(string.IsNullOrEmpty(world.Storage.CacheStorage.CacheDatabaseGuid));
			Assert.Equal(world.Storage.CacheStorage.CacheDatabaseGuid, ExtendedOutlookItemProperties.CacheDatabaseGuid);
		}

		[Fact]
		public void EntitiesToSyncMergeCrmRecordsWithOutlookItemsIntoDirections()
		{
			OutlookContact("Brown").Delete();
			// Brown is removed from Outlook only, Black is added to Outlook only, and Doe stays in
			// both, so each should land in a different direction.
			AddOutlookContact();

			var entities = ToSync<Contact>();

			Assert.Equal(SyncDirection.ToCache, Named(entities, "Doe").GetSyncDirection());
			Assert.Equal(SyncDirection.ToOutlook, Named(entities, "Brown").GetSyncDirection());
			Assert.Equal(SyncDirection.ToCrm, Named(entities, "Black").GetSyncDirection());
			// White is in Outlook but must not appear in the merge at all.
			Assert.DoesNotContain(entities.OfType<Contact>(), c => c.LastName == "White");
		}

		[Fact]
		public void ContactFromOutlookIsSavedToTheCrm()
		{
			AddOutlookContact();

			Sync(Named(ToSync<Contact>(), "Black"));

			// Exactly one Person row with that address shows the contact was created once.
			Assert.Single(world.Crm("Person", "$filter=Email1 eq 'dave.black@example.com'"));
		}

		[Fact]
		public void ContactFromTheCrmIsSavedToOutlook()
		{
			OutlookContact("Brown").Delete();

			Sync(Named(ToSync<Contact>(), "Brown"));

			Assert.Equal("bob.brown@example.com", OutlookContact("Brown").Email1Address);
		}

		[Fact]
		public void ContactDeletedInTheCrmIsRemovedFromOutlook()
		{
			Sync(Named(ToSync<Contact>(), "Doe"));
			// The first sync links Doe to its CRM record, and the record is then deleted in the
			// CRM by its $uri.
			world.Kernel.Get<IDataServiceClient>().Delete(Db, world.Crm("Person", "$filter=LastName eq 'Doe'")[0].Value<string>("$uri"));

			// Single requires that only the deleted record's entity comes out with ToOutlook.
			Sync(ToSync<Contact>().Single(e => e.GetSyncDirection() == SyncDirection.ToOutlook));

			Assert.Null(OutlookContact("Doe"));
		}

		[Fact]
		public void MeetingFromOutlookIsSavedToTheCrm()
		{
			Sync(ToSync<Meeting>().OfType<Meeting>().Single(m => m.Subject == "Weekly team sync"));

			Assert.Single(world.Crm("Meeting", "$filter=Subject eq 'Weekly team sync'"));
		}

		[Fact]
		public void MeetingFromTheCrmIsSavedToOutlookWithItsAttendees()
		{
			Func<AppointmentItem> review = () => world.Items<AppointmentItem>(OlDefaultFolders.olFolderCalendar).SingleOrDefault(a => a.Subject == "Example Ltd contract review");
			// Removed from Outlook so that the merge offers the CRM's copy to Outlook.
			review().Delete();

			Sync(ToSync<Meeting>().OfType<Meeting>().Single(m => m.Subject == "Example Ltd contract review"));

			// review runs again after the sync to find the newly written appointment.
			Assert.Contains(review().Recipients.Cast<Recipient>(), r => r.Address == "jane.doe@example.com");
		}

		[Fact]
		public void EmailIsSavedToTheCrmWithSenderAndRecipientsMatchedToCrmContacts()
		{
			// Passing true caches the mail, FindEntity looks up its CRM match, and the saving
			// option and direction are then set by hand, as the queue would.
			var email = (Email)world.Storage.CreateEntityFromOutlookItemAndCache(Db, null, Mail("Delivery schedule"), true, options).Result;
			world.Storage.CrmStorage.FindEntity(email).Wait();
			email.SavingOption = SavingOption.SaveEntityToCRM;
			email.SetSyncDirection(SyncDirection.ToCrm);

			Sync(email);

			var message = world.Crm("MessageEmail", "$filter=Subject eq 'Delivery schedule'").Single();
			var bob = world.Crm("Person", "$filter=Email1 eq 'bob.brown@example.com'").Single();
			// The sender link must hold the CRM Person's $uri; the comparison ignores case.
			Assert.Equal(bob.Value<string>("$uri"), message.Value<string>("SenderObject"), ignoreCase: true);
			Assert.NotEmpty(world.Crm("MessageRecipient", string.Format("$filter=Message eq '{0}'", message.Value<string>("$uri"))));
		}

		/// <summary>An e-mail that is not cached yet, as the queue gets it from a quick sync, reaches the CRM.</summary>
		[Fact]
		public void UncachedEmailIsSavedToTheCrm()
		{
			// Passing null instead of true leaves the mail uncached, and FindEntity is not called,
			// unlike the test above.
			var email = world.Storage.CreateEntityFromOutlookItemAndCache(Db, null, Mail("Delivery schedule"), null, options).Result;
			email.SavingOption = SavingOption.SaveEntityToCRM;
			email.SetSyncDirection(SyncDirection.ToCrm);

			Sync(email);

			Assert.Single(world.Crm("MessageEmail", "$filter=Subject eq 'Delivery schedule'"));
		}

		[Fact]
		public void EmailInfoOffersTheDatabaseSecurityLevelsAndSuggestions()
		{
			var email = (Email)world.Storage.CreateEntityFromOutlookItemAndCache(Db, null, Mail("Quote for Example Ltd"), true, options).Result;
			world.Storage.CrmStorage.FindEntity(email).Wait();

			var info = world.Kernel.Get<IModelFactory>().GetEmailInfoModel(email);

			Assert.True(info.IsInboundEmail);
			// The database key is the GUID parsed from the Db string.
			Assert.Equal(new Guid(Db), info.CurrentDatabase.Value.Key);
			Assert.Equal(new[] { "Public", "Private" }, info.SecurityLevels.Select(l => l.Name));
			// The default security level must be the same object as the first one offered.
			Assert.Same(info.SecurityLevels[0], info.SecurityLevel);
			Assert.Contains(info.SuggestionsForRelated, s => s.Name == "Example Ltd renewal 2027");
		}

		[Fact]
		public void UnreachableCrmFailsTheMergeAndReleasesItsWaiters()
		{
			world.StopCrm();

			Assert.ThrowsAny<System.Exception>(() => ToSync<Contact>());
			// WaitOne(0) checks, without blocking, that the not-merging signal is set again after
			// the failure, so later merges are not kept waiting.
			Assert.True(world.Storage.AreEntitiesNotMerging.WaitOne(0));
		}

		[Fact]
		public void EmailGoneFromOutlookGivesNoEntity()
		{
			var mail = Mail("Delivery schedule");
			var storeId = ((MAPIFolder)mail.Parent).StoreID;
			Assert.NotNull(world.Storage.CreateEntityFromOutlookItemAndCache<Email>(Db, mail.EntryID, storeId).Result);
			mail.Delete();
			mail.Delete();

			// EntryID is read from the deleted item's object; with the item gone, the result is
			// null rather than a fault.
			Assert.Null(world.Storage.CreateEntityFromOutlookItemAndCache<Email>(Db, mail.EntryID, storeId).Result);
		}
	}
}
