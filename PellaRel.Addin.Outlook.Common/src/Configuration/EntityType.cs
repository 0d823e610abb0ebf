namespace PellaRel.Addin.Outlook.Configuration
{
	/// <summary>
	/// The CRM sources that the add-in's record models stand for; a record's EntityType is the
	/// source it is saved to.
	/// </summary>
	public static class EntityType
	{
		public static class Models
		{
			public const string Person = "Person";
			public const string Company = "Company";
		}
	}
}
