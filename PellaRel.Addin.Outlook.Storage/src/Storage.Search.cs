using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Query;

namespace PellaRel.Addin.Outlook.Storage
{
	public partial class Storage
	{
		/// <summary>
		/// Turns the Outlook search result into links for the merge: each item takes the Id, CRM
		/// link and sync date of its cached row, when there is one, and the modification time that
		/// Outlook reports now. The entity itself is resolved on demand through EntityResolver.
		/// </summary>
		List<EntityLink> ProcessOutlookSearchItemsForSyncing<T>(string databaseGuid, IList<SearchItem> searchItems, GhostingOptions ghostingOptions) where T : Entity
		{
			var entityLinks = new List<EntityLink>();
			if (searchItems == null || searchItems.Count == 0) return entityLinks;

			using (var entityLinkCache = this.CacheStorage.CreateEntityLinkCache<T>(databaseGuid, searchItems.Select(item => item.EntryId).ToArray(), null))
			{
				foreach (var searchItem in searchItems)
				{
					var cachedLink = entityLinkCache.GetEntityLinkByStoreEntryIdAndEntryId(searchItem.StoreId, searchItem.EntryId);
					var entityLink = new EntityLink(ghostingOptions)
					{
						EntryId = searchItem.EntryId,
						Store = cachedLink != null ? cachedLink.Store : new Store { EntryId = searchItem.StoreId },
						DatabaseGuid = databaseGuid,
						ModifiedDate = searchItem.ModifiedDate ?? (cachedLink != null ? cachedLink.ModifiedDate : null),
						EntityResolver = this.EntityResolver<T>
					};
					if (cachedLink != null)
					{
						entityLink.Id = cachedLink.Id;
						entityLink.CrmId = cachedLink.CrmId;
						entityLink.SyncDate = cachedLink.SyncDate;
						entityLink.CachedDate = cachedLink.CachedDate;
						entityLink.IsInvalidatedCRMDataInCache = cachedLink.IsInvalidatedCRMDataInCache;
					}
					entityLinks.Add(entityLink);
				}
			}

			return entityLinks;
		}
	}
}
