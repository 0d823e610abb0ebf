using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Context.Abstract;
using System.Threading;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Storage.Crm;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using System.Collections.Concurrent;

namespace PellaRel.Addin.Outlook.Storage.Abstract
{
    /// <summary>
    /// Interface for entity storage.
    /// </summary>
    public interface IEntityStorage
    {
        /// <summary>
        /// Returns entity, that corresponds Microsoft Outlook item.
        /// </summary>
        /// <param name="databaseGuid">Database guid.</param>
        /// <param name="outlookItem">Microsoft Outlook item.</param>
        /// <param name="loadDataToSync">Keep in memory entity data with different flags (see <see cref="IParameters"/>).</param>
        /// <returns>Entity, that corresponds Microsoft Outlook item.</returns>
        Entity CreateEntityFromOutlookItemAndCache(string databaseGuid, object outlookItem, bool? loadDataToSync, GhostingOptions ghostingOptions);

        /// <summary>
        /// Returns entity of given type, that corresponds Microsoft Outlook item.
        /// </summary>
        /// <typeparam name="T">Entity's type.</typeparam>
        /// <param name="databaseGuid">Database guid.</param>
        /// <param name="entryId">Outlook entry identifier.</param>
        /// <param name="storeId">Outlook store identifier.</param>
        /// <param name="loadDataToSync">Keep in memory entity data with different flags (see <see cref="IParameters"/>).</param>
        /// <returns>Entity, that corresponds Microsoft Outlook item.</returns>
        T CreateEntityFromOutlookItemAndCache<T>(string databaseGuid, string entryId, string storeId,
            bool? loadDataToSync, GhostingOptions ghostingOptions) where T : Entity;

        /// <summary>
        /// Sync given entity's data with Crm using base crm fields.
        /// </summary>
        /// <param name="entity">Entity to sync.</param>
        /// <param name="task">Task to execute</param>
        /// <param name="loadEntity">If true then entity will be reloaded from Outlook.</param>
        void Sync(Entity entity, ISyncEntityTask task, bool loadEntity, GhostingOptions ghostingOptions);

        /// <summary>
        /// Updates entity data from outllok (counts, header, account,...) and caches.
        /// </summary>
        /// <param name="entity">Entity to update.</param>
        /// <param name="loadDataToSync">Keep data to sync in outlook folder if true.</param>
        Entity UpdateEntityByDataFromOutlookAndCache(Entity entity, GhostingOptions ghostingOptions, bool loadDataToSync = false, bool lockSaving = true);
        
        /// <summary>
        /// Loads crm info
        /// </summary>
        /// <returns>True when there was a request to CRM</returns>
        Task<bool> LoadCrmInfo(Entity entity);
    }

    /// <summary>Storage.</summary>
    /// <remarks>Storage is a data model that consists store to store data acquired from different sources.</remarks>
    public interface IStorage : IDisposable
    {
        /// <summary>
        /// If thread that calls a disposing method of this object storage is canceled with returning flag, its token is returned 
        /// as stored CancellationToken field. Return empty token otherwise.
        /// </summary>
        CancellationToken CancellationTokenBeforeDisposing { get; }
        
        /// <summary>
        /// Indicates, that none database entity is in merging state.
        /// </summary>
        WaitHandle AreEntitiesNotMerging { get; }

        /// <summary>Return storage for crm provider.</summary>
        /// <remarks>It always should be initialized before using.</remarks>
        ICrmStorage CrmStorage { get; }
        
        /// <summary>
        /// Return cache storage.
        /// </summary>
        ICacheStorage CacheStorage { get; }
        
        /// <summary>
        /// Return outlook storage.
        /// </summary>
        IOutlookStorage OutlookStorage { get; }

        /// <summary>Initializes storage (and crm provider also).</summary>
        void Init();

        /// <summary>
        /// Returns entity, that corresponds Microsoft Outlook item and cache it.
        /// </summary>
        /// <param name="databaseGuid">Database guid.</param>
        /// <param name="outlookItem">Microsoft Outlook item.</param>
        /// <param name="loadDataToSync">Keep in memory entity data.</param>
        /// <returns>Entity, that corresponds Microsoft Outlook item.</returns>
        Task<Entity> CreateEntityFromOutlookItemAndCache(string databaseGuid, Func<string, string> actualDatabaseGuidResolver,
                 object outlookItem, bool? loadDataToSync = false, GhostingOptions ghostingOptions = null);

        /// <summary>
        /// Returns entity, that corresponds Microsoft Outlook item and cache it synchronously.
        /// </summary>
        /// <param name="databaseGuid">Crm database guid.</param>
        /// <param name="outlookItem">Microsoft Outlook item.</param>
        /// <param name="loadDataToSync">Keep in memory entity data.</param>
        /// <returns>Entity, that corresponds Microsoft Outlook item.</returns>
        Entity CreateEntityFromOutlookItemAndCacheSync(string databaseGuid, Func<string, string> actualDatabaseGuidResolver,
                object outlookItem, bool? loadDataToSync, GhostingOptions ghostingOptions);

        /// <summary>
        /// Returns entity of the given type, that corresponds to Microsoft Outlook item and cache it.
        /// </summary>
        /// <typeparam name="T">Entity's type.</typeparam>
        /// <param name="databaseGuid">Crm database guid.</param>
        /// <param name="entryId">Outlook entry identifier.</param>
        /// <param name="storeId">Outlook store identifier.</param>
        /// <param name="loadDataToSync">Keep in memory entity data.</param>
        /// <returns>Entity, that corresponds Microsoft Outlook item.</returns>
        Task<T> CreateEntityFromOutlookItemAndCache<T>(string databaseGuid, string entryId, string storeId,
                 bool? loadDataToSync = false, GhostingOptions ghostingOptions = null) where T : Entity;

        /// <summary>
        /// Updates entity by data from Microsoft Outlook and cache it.
        /// </summary>
        /// <param name="entityGhost">Ghost entity.</param>
        /// <param name="loadDataToSync">Keep in memory entity data.</param>
        Task<Entity> UpdateEntityByDataFromOutlookAndCache(Entity entityGhost, bool loadDataToSync);

        /// <summary>
        /// Loads crm info
        /// </summary>
        /// <returns>True when there was a request to CRM</returns>
        Task<bool> LoadCrmInfo(Entity entity);
        
        /// <summary>
        /// Excecute proc_GetContactStatistics
        /// </summary>
        /// <returns><see cref="DataTable"/> with counts</returns>
        Task<DataTable> GetContactStatistics();
        
        /// <summary>Lead to generic "Sync" method on storage level.</summary>
        /// <param name="ghost">Ghost entity with id.</param>
        Task SyncEntity(Entity ghost, ISyncEntityTask task, bool loadEntity, GhostingOptions ghostingOptions);
        
        /// <summary>
        /// Executes a query on crm to get packets to sync and creates entities based on the result.
        /// </summary>
        /// <returns>Entities</returns>
        Task<IList<Entity>> GetEntitiesToSync<T>(string databaseGuid, GhostingOptions ghostingOptions) where T : Entity;
    }
}
