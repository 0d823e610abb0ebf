namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// One e-mail address; Domain is the part after the last '@', null when there is none.
	/// </summary>
	public class EmailAddressEntry : CacheableObject
	{
		public virtual string Email { get; set; }

		public virtual string Domain
		{
			get { return (Email == null || Email.IndexOf('@') < 0) ? null : Email.Substring(Email.LastIndexOf('@') + 1); }
		}

		public override string ToString()
		{
			return Email;
		}
	}
}
