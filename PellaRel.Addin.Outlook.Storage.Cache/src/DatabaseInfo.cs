namespace PellaRel.Addin.Outlook.Storage.Cache
{
	/// <summary>
	/// The one row that stamps the cache file with its guid and cache version.
	/// </summary>
	public class DatabaseInfo
	{
		public virtual int Id { get; set; }
		public virtual string DatabaseGuid { get; set; }
		public virtual int Version { get; set; }
	}
}
