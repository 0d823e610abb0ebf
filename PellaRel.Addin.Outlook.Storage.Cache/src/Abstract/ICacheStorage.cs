using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Cache.Abstract
{
	/// <summary>
	/// Local cache of the links between Outlook items and CRM records.
	/// </summary>
	public interface ICacheStorage
	{
		/// <summary>
		/// Guid stamped on the cache file; Init fills it.
		/// </summary>
		string CacheDatabaseGuid { get; }

		event Action<Contact> SavedContactWithFilledCrmID;
		event Action<Email> SavedEmailWithFilledCrmID;

		void Init();

		/// <summary>
		/// Opens a cache session; hand it back through DisposeSession.
		/// </summary>
		object GetSession();

		void DisposeSession(object session);

		CacheableObject LoadCachedEntity(CacheableObject cacheableObject, bool createIfNotExists);

		Contact TryToFindContactInAllDatabases(Contact contact);

		/// <summary>
		/// With forceUpdate an entity with no Id first takes the Id of its cached row, so that
		/// row is updated rather than a new one inserted.
		/// </summary>
		void InsertOrUpdateEntity(CacheableObject entity, bool forceUpdate = true);

		void DeleteEntity(CacheableObject entity);

		void Clear();

		/// <summary>
		/// Links of the cached entities of type T, keyed by EntryId (entryIds given) or by CRM key
		/// (crmKeys given); disposing the result releases it.
		/// </summary>
		EntityLinkCache CreateEntityLinkCache<T>(string databaseGuid, string[] entryIds, CrmKey[] crmKeys)
			where T : Entity;

		IList<T> GetCachedEntities<T>(string databaseGuid, Expression<Func<T, bool>> condition = null, int? top = null)
			where T : CacheableObject;

		DataTable GetContactStatistics(string databaseGuid);

		void CleanCachedStatistic();

		void ResetStopwatches();

		void LogStopwatches();
	}
}
