namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// A mail store, known by its EntryId; the store part of an item's identity.
	/// </summary>
	public class Store : CacheableObject
	{
		public virtual string EntryId { get; set; }
	}
}
