/*
 * Contract for CRM storage used by the add-in: per-database authorization, reading, finding and
 * saving entities, synchronization lists and analytics scan progress, along with permissions,
 * security levels and UTC and Outlook defaults settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface ICrmStorage : IDisposable
	{
		CrmPermissions Permissions { get; }
		ActivitySecurityLevels SecurityLevels { get; }
		string LastError { get; set; }
		bool UseUTC { get; }
		OutlookDefaultsOptions OutlookDefaultsOptions { get; }

		string Authorize(string databaseGuid);
		/// <summary>
		/// Passing true for extended asks for fuller entity data.
		/// </summary>
		Task<bool> GetEntityData(Entity entity, bool extended = false);
		Task GetEntityDataToSync(Entity entity);
		Task<bool> SaveEntity(Entity entity, ICacheStorage cacheStorage);
		void UpdateSyncInfo(Entity entity);
		/// <summary>
		/// When databasesGuids is omitted it is passed as null.
		/// </summary>
		Task<SearchResult> FindEntity(Entity entity, IEnumerable<string> databasesGuids = null);
		/// <summary>
		/// T limits the kind of Entity requested for one database.
		/// </summary>
		Task<IList<Entity>> GetEntitiesToSync<T>(string databaseGuid) where T : Entity;
		Task SaveCrmEntity(CrmEntity entity);
		Task<bool> UploadContact(Contact contact);

		Task<IList<CrmEntity>> GetAnalyticsChanges(string databaseGuid, int count);
		Task UpdateScanProgress(string databaseGuid, int progress);
		Task<IList<CrmEntity>> GetScanProgress(string databaseGuid);
	}
}
