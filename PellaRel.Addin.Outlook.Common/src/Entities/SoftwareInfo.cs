namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// Name and version of the running add-in, sent with every data service request.
	/// </summary>
	public static class SoftwareInfo
	{
		public static string Name { get; set; }

		public static string Version { get; set; }
	}
}
