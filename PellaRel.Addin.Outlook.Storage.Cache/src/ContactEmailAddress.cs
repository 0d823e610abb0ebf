using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Cache
{
	/// <summary>
	/// A row of the table that links a cached contact to its own e-mail address entries
	/// (Contact.EmailAddressesEntries); read only, identified by the two ids.
	/// </summary>
	public class ContactEmailAddress
	{
		public virtual Contact Contact { get; set; }
		public virtual EmailAddressEntry EmailAddressEntry { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as ContactEmailAddress;
			return (other != null) && (IdOf(Contact) == IdOf(other.Contact)) && (IdOf(EmailAddressEntry) == IdOf(other.EmailAddressEntry));
		}

		public override int GetHashCode()
		{
			return (IdOf(Contact) * 397) ^ IdOf(EmailAddressEntry);
		}

		private static int IdOf(CacheableObject cacheableObject)
		{
			return cacheableObject == null ? 0 : cacheableObject.Id;
		}
	}
}
