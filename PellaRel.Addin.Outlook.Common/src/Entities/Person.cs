namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// A person record of the CRM; the name fields are data fields, so they go into RawData.
	/// </summary>
	public class Person : CrmEntity
	{
		public string FirstName
		{
			get { return Get<string>("FirstName"); }
			set { Set("FirstName", value); }
		}

		public string LastName
		{
			get { return Get<string>("LastName"); }
			set { Set("LastName", value); }
		}

		public string Salutation
		{
			get { return Get<string>("Salutation"); }
			set { Set("Salutation", value); }
		}

		public string Description
		{
			get { return Get<string>("Description"); }
			set { Set("Description", value); }
		}

		public Person()
		{
		}

		public Person(string databaseGuid)
		{
			DatabaseGuid = databaseGuid;
		}
	}
}
