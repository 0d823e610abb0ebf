namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// An address on a mail or meeting: the entry used and the contact it belongs to.
	/// </summary>
	public class EmailAddress : CacheableObject
	{
		public virtual Contact Contact { get; set; }

		public virtual EmailAddressEntry EmailAddressEntry { get; set; }

		public EmailAddress()
		{
		}

		public EmailAddress(EmailAddressEntry emailAddressEntry, Contact contact)
		{
			EmailAddressEntry = emailAddressEntry;
			Contact = contact;
		}

		public override string ToString()
		{
			return EmailAddressEntry == null ? string.Empty : EmailAddressEntry.Email;
		}
	}
}
