/*
 * Read-only lookup over a dictionary of entity links that its creator fills. A link is found
 * either by store and item EntryId or by database guid and CrmId, and both key forms are built by
 * the static helpers. The generic subclass only reports which entity type it serves. Dispose hands
 * the cache back to the creator's callback at most once.
 */
using System;
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Cache.Abstract
{
	/// <summary>
	/// In-memory links of cached entities, keyed by store and item EntryId or by database and
	/// CrmId; disposing it hands it back to the callback given by its creator, once.
	/// </summary>
	public abstract class EntityLinkCache : IDisposable
	{
		private readonly Dictionary<string, EntityLink> entityLinks;
		private Action<EntityLinkCache> onDispose;

		protected EntityLinkCache(Dictionary<string, EntityLink> entityLinks, Action<EntityLinkCache> onDispose)
		{
			this.entityLinks = entityLinks;
			this.onDispose = onDispose;
		}

		public static string GetKey(string storeEntryId, string entryId)
		{
			// The ids are joined with an underscore, so "S1" and "E7" give "S1_E7". The dictionary
			// only answers when it was filled with keys built the same way.
			return string.Format("{0}_{1}", storeEntryId, entryId);
		}

		public static string GetKeyByCrmID(string databaseGuid, string crmId)
		{
			// This has the same form as GetKey, so a link found by CrmId must be stored under
			// "databaseGuid_crmId".
			return string.Format("{0}_{1}", databaseGuid, crmId);
		}

		public abstract Type GetSupportedType();

		public EntityLink GetEntityLinkByStoreEntryIdAndEntryId(string storeEntryId, string entryId)
		{
			return GetEntityLink(GetKey(storeEntryId, entryId));
		}

		public EntityLink GetEntityLinkByCrmId(string databaseGuid, string crmId)
		{
			return GetEntityLink(GetKeyByCrmID(databaseGuid, crmId));
		}

		public void Dispose()
		{
			// The callback is cleared before it runs. A second Dispose, even one made from inside
			// the callback, then does nothing.
			var callback = onDispose;
			onDispose = null;
			if (callback != null)
				callback(this);
		}

		private EntityLink GetEntityLink(string key)
		{
			EntityLink entityLink;
			// A missing key gives null instead of an exception.
			return entityLinks.TryGetValue(key, out entityLink) ? entityLink : null;
		}
	}

	public class EntityLinkCache<T> : EntityLinkCache
		where T : Entity
	{
		public EntityLinkCache(Dictionary<string, EntityLink> entityLinks, Action<EntityLinkCache> onDispose)
			: base(entityLinks, onDispose)
		{
		}

		public override Type GetSupportedType()
		{
			return typeof(T);
		}
	}
}
