namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// A security level an activity can be saved with, by its CRM id.
	/// </summary>
	public class ActivitySecurityLevel
	{
		public string ID { get; private set; }

		public string Name { get; private set; }

		public ActivitySecurityLevel(string id, string name)
		{
			ID = id;
			Name = name;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
