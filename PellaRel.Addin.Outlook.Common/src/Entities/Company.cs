namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// A company record of the CRM.
	/// </summary>
	public class Company : CrmEntity
	{
		public Company(string databaseGuid)
		{
			DatabaseGuid = databaseGuid;
		}
	}
}
