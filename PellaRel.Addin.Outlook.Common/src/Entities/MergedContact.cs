/*
 * Holds a master and slave contact pair as a cacheable object.
 */
namespace PellaRel.Addin.Outlook.Common.Entities
{
	public class MergedContact : CacheableObject
	{
		public Contact MasterContact { get; set; }
		public Contact SlaveContact { get; set; }
	}
}
