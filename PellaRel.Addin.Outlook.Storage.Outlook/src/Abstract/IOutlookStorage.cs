/*
 * Contract for disposable Outlook-backed storage that turns Outlook items into entity ghosts,
 * loads their data, saves, searches and deletes them, keeping an error message in LastError. Ghost
 * accepts either a live Outlook item or an entry ID with a store ID, and GetEntityDataToSync also
 * takes a cache storage.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Query;
using System;
using System.Collections.Generic;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Abstract
{
	public interface IOutlookStorage : IDisposable
	{
		string LastError { get; set; }

		Entity Ghost(string databaseGuid, object outlookItem, GhostingOptions ghostingOptions);

		T Ghost<T>(string databaseGuid, string entryId, string storeId, GhostingOptions ghostingOptions) where T : Entity;

		void GetEntityData(Entity entityGhost, bool loadDataToSync, GhostingOptions ghostingOptions);
		
		void GetEntityDataToSync(Entity entity, GhostingOptions ghostingOptions, ICacheStorage cacheStorage);

		void SaveEntity(Entity entity);

		/// <summary>
		/// Returns nothing; matching items reach the caller only through the callback, together
		/// with the ghosting options passed in.
		/// </summary>
		void Search<T>(Action<IList<SearchItem>, GhostingOptions> callback, IList<string> folders, string filter, GhostingOptions ghostingOptions) where T : Entity;

		void Delete(Entity entity);
	}
}
