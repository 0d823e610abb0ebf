namespace PellaRel.Addin.Outlook.Common.Entities.Enums
{
	/// <summary>
	/// Whether the sync banner is shown for an e-mail.
	/// </summary>
	public enum EmailSyncBanner
	{
		Show,
		Never
	}
}
