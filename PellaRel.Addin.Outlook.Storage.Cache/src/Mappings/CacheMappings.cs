using FluentNHibernate.Cfg;
using FluentNHibernate.Mapping;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Cache
{
	// The tables of the cache file, from which SchemaUpdate creates what the cache's queries and
	// SQL read: Entity with one joined table per subclass (key Entity_id), Store, EmailAddress,
	// EmailAddressEntry with Domain, ContactEmailAddress and DatabaseInfo. Saving an entity saves
	// the new objects it refers to.

	public static class CacheMappings
	{
		/// <summary>
		/// The maps are named here rather than searched for among the add-in assembly's types: under
		/// Mono the assembly's WPF views cannot load, so its types cannot be listed.
		/// </summary>
		public static FluentMappingsContainer AddCacheMappings(this FluentMappingsContainer mappings)
		{
			return mappings.Add<EntityMap>().Add<ContactMap>().Add<EmailMap>().Add<MeetingMap>().Add<StoreMap>()
				.Add<EmailAddressMap>().Add<EmailAddressEntryMap>().Add<ContactEmailAddressMap>().Add<DatabaseInfoMap>();
		}
	}

	public class EntityMap : ClassMap<Entity>
	{
		public EntityMap()
		{
			Id(x => x.Id);
			Map(x => x.CachedDate);
			Map(x => x.EntryId);
			References(x => x.Store).Cascade.SaveUpdate();
			Map(x => x.CrmId);
			Map(x => x.DatabaseGuid);
			Map(x => x.NonDefaultDatabaseMatchedCrmId);
			Map(x => x.NonDefaultDatabaseMatchedDatabaseGuid);
			Map(x => x.SyncDate);
			Map(x => x.ModifiedDate);
			Map(x => x.RawData);
		}
	}

	public class ContactMap : SubclassMap<Contact>
	{
		public ContactMap()
		{
			Map(x => x.FirstName);
			Map(x => x.LastName);
			Map(x => x.CompanyName);
			Map(x => x.Status);
			Map(x => x.FirstContactDate);
			Map(x => x.LastContactDate);
			Map(x => x.SentEmailCount);
			Map(x => x.ReceivedEmailCount);
			Map(x => x.IsUploaded);
			HasManyToMany(x => x.EmailAddressesEntries).Table("ContactEmailAddress")
				.ParentKeyColumn("Contact_id").ChildKeyColumn("EmailAddressEntry_id").Cascade.SaveUpdate();
		}
	}

	public class EmailMap : SubclassMap<Email>
	{
		public EmailMap()
		{
			Map(x => x.Subject);
			Map(x => x.ImapMessageId);
			Map(x => x.ConversationID);
			References(x => x.Sender).Cascade.SaveUpdate();
			HasManyToMany(x => x.To).Table("EmailTo").ParentKeyColumn("Email_id").ChildKeyColumn("EmailAddress_id").Cascade.SaveUpdate();
			HasManyToMany(x => x.CC).Table("EmailCC").ParentKeyColumn("Email_id").ChildKeyColumn("EmailAddress_id").Cascade.SaveUpdate();
		}
	}

	public class MeetingMap : SubclassMap<Meeting>
	{
		public MeetingMap()
		{
			Map(x => x.Subject);
			Map(x => x.DateStart);
			Map(x => x.DateEnd);
			Map(x => x.IsRecurring);
			Map(x => x.OccurrenceStartTime);
			Map(x => x.OccurrenceDuration);
			References(x => x.Orgonizer).Cascade.SaveUpdate();
			HasManyToMany(x => x.Attendees).Table("MeetingAttendee")
				.ParentKeyColumn("Meeting_id").ChildKeyColumn("EmailAddress_id").Cascade.SaveUpdate();
		}
	}

	public class StoreMap : ClassMap<Store>
	{
		public StoreMap()
		{
			Id(x => x.Id);
			Map(x => x.EntryId);
		}
	}

	public class EmailAddressMap : ClassMap<EmailAddress>
	{
		public EmailAddressMap()
		{
			Id(x => x.Id);
			References(x => x.Contact).Cascade.SaveUpdate();
			References(x => x.EmailAddressEntry).Cascade.SaveUpdate();
		}
	}

	public class EmailAddressEntryMap : ClassMap<EmailAddressEntry>
	{
		public EmailAddressEntryMap()
		{
			Id(x => x.Id);
			Map(x => x.Email);
			Map(x => x.Domain).Access.ReadOnly();
		}
	}

	public class ContactEmailAddressMap : ClassMap<ContactEmailAddress>
	{
		public ContactEmailAddressMap()
		{
			Table("ContactEmailAddress");
			CompositeId().KeyReference(x => x.Contact, "Contact_id").KeyReference(x => x.EmailAddressEntry, "EmailAddressEntry_id");
			ReadOnly();
		}
	}

	public class DatabaseInfoMap : ClassMap<DatabaseInfo>
	{
		public DatabaseInfoMap()
		{
			Id(x => x.Id);
			Map(x => x.DatabaseGuid);
			Map(x => x.Version);
		}
	}
}
