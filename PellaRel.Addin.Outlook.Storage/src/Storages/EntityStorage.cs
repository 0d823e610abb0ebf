/*
 * Base class for storages that turn Outlook items into cached entities and synchronize them with
 * CRM. An Outlook ghost is attached to a cache session and run through subclass hooks for child
 * entities. It is matched against its cached copy, then merged into it and saved, under a shared
 * static lock on background threads. Sync runs under a second static lock and follows the entity's
 * direction: to CRM after a reload and a CRM lookup, or to Outlook or cache after fetching CRM
 * data. It then updates or deletes the cache row. The Outlook, cache and CRM storages are injected
 * as properties.
 */
using log4net;
using Ninject;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;

namespace PellaRel.Addin.Outlook.Storage.Storages
{
    internal abstract class EntityStorage : IEntityStorage
    {
        protected static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so saves from every subclass instance, contacts and emails alike, are serialized
        /// against each other on background threads.
        /// </summary>
        protected static readonly object entityCacheSavingLock = new object();
        /// <summary>
        /// Static and held for the whole of Sync, so only one sync runs at a time across all entity
        /// storages.
        /// </summary>
        private static object syncLocker = new object();
        /// <summary>
        /// Subclasses return false to make the cache save in
        /// FillCacheEntityFromGhostEntityAndSaveToCache depend on loadDataToSync.
        /// </summary>
        protected virtual bool AlwaysSaveToCache
        {
            get
            {
                return true;
            }
        }

        [Inject]
        public IOutlookStorage OutlookStorage { get; set; }
        [Inject]
        public ICacheStorage CacheStorage { get; set; }
        [Inject]
        public ICrmStorage CrmStorage { get; set; }

        public abstract Task<bool> LoadCrmInfo(Entity entity);

        /// <summary>
        /// Ghosts the Outlook item and stamps databaseGuid on it and its children. A null
        /// loadDataToSync returns the bare ghost without touching the cache. True or false runs the
        /// full cache update with the save lock.
        /// </summary>
        public Entity CreateEntityFromOutlookItemAndCache(string databaseGuid, object outlookItem, bool? loadDataToSync, GhostingOptions ghostingOptions)
        {
            var ghostEntity = OutlookStorage.Ghost(databaseGuid, outlookItem, ghostingOptions);
            Entity.RecursivelySetNewDatabaseGuid(ghostEntity, databaseGuid, true);

            if (!loadDataToSync.HasValue)
                return ghostEntity;

            return UpdateEntityByDataFromOutlookAndCache(ghostEntity, ghostingOptions, loadDataToSync.Value, lockSaving: true);
        }

        /// <summary>
        /// Same as the overload above, but the item is located by entry id and store id. The result
        /// is cast with as, so it is null when the entity is not a T.
        /// </summary>
        public T CreateEntityFromOutlookItemAndCache<T>(string databaseGuid, string entryId, string storeId, bool? loadDataToSync, GhostingOptions ghostingOptions) where T : Entity
        {
            var ghostEntity = OutlookStorage.Ghost<T>(databaseGuid, entryId, storeId, ghostingOptions);
            Entity.RecursivelySetNewDatabaseGuid(ghostEntity, databaseGuid, true);

            if (!loadDataToSync.HasValue)
                return ghostEntity;

            return UpdateEntityByDataFromOutlookAndCache(ghostEntity, ghostingOptions, loadDataToSync.Value, lockSaving: true) as T;
        }

        /// <summary>
        /// If the ghost has no attached session, a fresh cache session is opened here. It is
        /// disposed in finally, and both entities are then detached. An attached session is reused
        /// and left open. Returns the cached entity, or the ghost itself when the cache had no
        /// copy, carrying the ghost's SavingOption.
        /// </summary>
        public virtual Entity UpdateEntityByDataFromOutlookAndCache(Entity entityGhost, GhostingOptions ghostingOptions, 
            bool loadDataToSync = false, bool lockSaving = true)
        {
            var doesItUseAttachedSession = entityGhost.DoesItUseAttachedSession();
            var session = !doesItUseAttachedSession ? CacheStorage.GetSession() : entityGhost.GetAttachedSession();
            Entity finalEntityCached = null;

            try
            {
                if (!doesItUseAttachedSession)
                    entityGhost.AttachToSession(session);

                // The subclass hook runs before the cache lookup, so children such as email
                // recipients are already swapped for cached instances.
                GetChildEntities(entityGhost, loadDataToSync, ghostingOptions);
                finalEntityCached = CacheStorage.LoadCachedEntity(entityGhost, false) as Entity;
                
                // Although we inserted a new entry into the cache, the CachedEntity will be null in this case
                // because we've just added the entry and we don't have copy of it in our internal DB session.
                // Thus, we use entityGhost for the rest of operations in this case.
                if (finalEntityCached == null)
                {
                    CacheStorage.InsertOrUpdateEntity(entityGhost, false);
                    finalEntityCached = entityGhost;
                }

                // The ghost takes the CRM link data when the cached copy has a CRM id and the
                // ghost lacks either its own CRM id or a cross-database match. Example: cached
                // CrmId set and ghost CrmId empty, so the ghost gets CrmId, DatabaseGuid, RawData
                // and SyncDate.
                if (finalEntityCached != null && !string.IsNullOrEmpty(finalEntityCached.CrmId)
                    && (string.IsNullOrEmpty(entityGhost.CrmId) || string.IsNullOrEmpty(entityGhost.NonDefaultDatabaseMatchedCrmId)))
                {
                    entityGhost.CrmId = finalEntityCached.CrmId;
                    entityGhost.DatabaseGuid = finalEntityCached.DatabaseGuid;
                    entityGhost.RawData = finalEntityCached.RawData;
                    entityGhost.SyncDate = finalEntityCached.SyncDate;
                }
                // Seems like our contact isn't in the db. So, we might want to look for it
                // in the other DBs as we could have matched email before
                // (double loop calls within outlook find contact and check it in crm instead of email)
                // possibly in the error state though (option for change)
                else
                {
                    // Only Contact and Email ghosts are searched. The match is recorded on the
                    // contact, not on the email.
                    if (ghostingOptions != null && ghostingOptions.ShouldTryToFindContactInAllDatabases)
                    {
                        Contact targetContact = null;

                        if (entityGhost is Contact)
                            targetContact = entityGhost as Contact;
                        else if (entityGhost is Email)
                        {
                            var email = entityGhost as Email;
                            // Outgoing mail uses the first To recipient's contact, and other mail
                            // uses the sender's. An outgoing email with an empty To list yields
                            // null, so no search runs.
                            targetContact = email.Type == EmailType.Outgoing ?
                                email.To.Count > 0 ? email.To[0].Contact : null :
                                email.Sender != null ? email.Sender.Contact : null;
                        }

                        if (targetContact != null)
                        {
                            var matchedEntity = CacheStorage.TryToFindContactInAllDatabases(
                                targetContact /* we know that only contacts from other database could match a contact from the current ones */);
                            if (matchedEntity != null && !string.IsNullOrEmpty(matchedEntity.CrmId))
                            {
                                targetContact.NonDefaultDatabaseMatchedCrmId = matchedEntity.CrmId;
                                targetContact.NonDefaultDatabaseMatchedDatabaseGuid = matchedEntity.DatabaseGuid;
                            }
                        }
                    }
                }
                
                if (loadDataToSync)
                {
                    // The guid is then reapplied from the ghost, whose DatabaseGuid may have come
                    // from the cache above, so entities reached during the load carry it too.
                    LoadDataToSync(entityGhost, ghostingOptions, CacheStorage);
                    Entity.RecursivelySetNewDatabaseGuid(entityGhost, entityGhost.DatabaseGuid, true);
                }

                // On the GUI main thread, saving runs without the lock even when lockSaving is
                // true. Only background threads with lockSaving serialize on
                // entityCacheSavingLock.
                var isMainThread = (Thread.CurrentThread.ManagedThreadId == GUIContext.MainThreadId);
                if (lockSaving && !isMainThread)
                {
                    lock (entityCacheSavingLock)
                    {
                        finalEntityCached = FillCacheEntityFromGhostEntityAndSaveToCache(
                            finalEntityCached, entityGhost, loadDataToSync, ghostingOptions);
                    }
                }
                else
                {
                    if (lockSaving & isMainThread)
                        log.Debug("we are using lockSaving flag here as TRUE, but from the main thread. So, we have not use any locks here");
                    finalEntityCached = FillCacheEntityFromGhostEntityAndSaveToCache(
                        finalEntityCached, entityGhost, loadDataToSync, ghostingOptions);
                }
            }
            finally
            {
                // This is in finally, before the session is disposed, so conversation tracking is
                // copied even when saving threw after a cached entity was found.
                if (finalEntityCached != null && entityGhost is Email)
                {
                    FillCachedEmailByConversationsTrackingInfo(
                        finalEntityCached as Email, entityGhost as Email, ghostingOptions);
                }
                if (!doesItUseAttachedSession)
                {
                    CacheStorage.DisposeSession(session);
                    entityGhost.DetachFromSession();
                    if (finalEntityCached != null)
                        finalEntityCached.DetachFromSession();
                }
            }
            // Set after detaching, so the returned entity keeps the caller's SavingOption
            // whichever instance it is.
            if (finalEntityCached != null)
                finalEntityCached.SavingOption = entityGhost.SavingOption;
            return finalEntityCached;
        }

        /// <summary>
        /// Synchronizes one entity in its stored direction and copies any CRM issues onto the task.
        /// In the ToCrm path with loadEntity, the incoming entity is disposed and replaced by its
        /// reloaded copy, which is also stored in task.Entity.
        /// </summary>
        public void Sync(Entity entity, ISyncEntityTask task, bool loadEntity, GhostingOptions ghostingOptions)
        {
            lock (syncLocker) // We have to lock because synchronization might make other storage calls
            {
                // When true after the switch, the cache row is updated, or deleted for a deleted
                // entity.
                bool syncToOutlook = false;
                // The flags are read before any reload, so they describe the incoming entity. Only
                // an IsDeleted value of 1 counts as deleted.
                bool isDeleted = entity.Get<long>("IsDeleted") == 1;
                string syncID = entity.Get<string>("SyncId");
                bool synced = entity.IsSynced();
                SyncDirection syncDirection = entity.GetSyncDirection();
                SavingOption savingOption = entity.SavingOption;

                switch (syncDirection)
                {
                    case SyncDirection.ToCrm:
                        bool needToDeleteFromCache = false;

                        if (loadEntity)
                        {
                            Entity updatedEntity = null;
                            try
                            {
                                updatedEntity = UpdateEntityByDataFromOutlookAndCache(entity, ghostingOptions, loadDataToSync: true, lockSaving: true);
                            }
                            finally
                            {
                                // The incoming entity is disposed even if the update throws, unless
                                // it is itself the updated instance; from here on only that is used.
                                if (!ReferenceEquals(updatedEntity, entity))
                                    entity.Dispose();
                            }
                            entity = updatedEntity;
                            if (entity == null)
                                return;

                            entity.SetSyncDirection(SyncDirection.ToCrm);

                            // Result blocks this thread, while it holds syncLocker, until the CRM
                            // lookup finishes.
                            var findEntityResult = CrmStorage.FindEntity(entity).Result;

                            // True for an entity that carries a CRM id but is not found in CRM.
                            // Nothing is then saved, and syncToOutlook stays false.
                            needToDeleteFromCache = (!string.IsNullOrEmpty(entity.CrmId) && !findEntityResult.IsFound);

                            task.Entity = entity;

                            // Any lookup issue ends the sync once the issues are copied to the
                            // task, before anything is saved.
                            if (findEntityResult.Issues.Count > 0)
                            {
                                foreach (SyncIssue item in findEntityResult.Issues)
                                    task.Issues.Add(item);
                                return;
                            }
                        }
                        if (!needToDeleteFromCache)
                        {
                            entity.SetSyncDirection(SyncDirection.None);
                            entity.SavingOption = savingOption;
                            // New entities without a CRM id and already synced ones are saved to
                            // CRM, and that result decides the cache step. An unsynced entity with
                            // a CRM id only gets sync info written, and only when it has no
                            // SyncId.
                            if (synced || String.IsNullOrEmpty(entity.CrmId))
                            {
                                syncToOutlook = CrmStorage.SaveEntity(entity, CacheStorage).Result;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(syncID))
                                    CrmStorage.UpdateSyncInfo(entity);
                                syncToOutlook = true;
                            }
                        }
                        break;
                    case SyncDirection.ToOutlook:
                    case SyncDirection.ToCache:
                        // Deleted entities skip fetching CRM data.
                        if (loadEntity && !isDeleted)
                            CrmStorage.GetEntityDataToSync(entity).Wait();
                        entity.SetSyncDirection(SyncDirection.None);

                        if (syncDirection == SyncDirection.ToOutlook)
                            OutlookStorage.SaveEntity(entity);

                        // Sync info is written for every Outlook sync, but for a cache-only sync
                        // only when SyncId is null or empty.
                        if (syncDirection == SyncDirection.ToOutlook || (syncDirection == SyncDirection.ToCache && (syncID == null || syncID == "")))
                            CrmStorage.UpdateSyncInfo(entity);

                        // The entity is rebuilt from Outlook and cache with sync data. This
                        // returned instance is the one the cache step below writes or deletes.
                        entity = UpdateEntityByDataFromOutlookAndCache(entity, ghostingOptions, loadDataToSync: true, lockSaving: true);
                        syncToOutlook = true;
                        break;
                }

                if (syncToOutlook)
                {
                    if (isDeleted)   // Sending updates to the CRM and deleting entity to cache
                    {
                        CrmStorage.SaveEntity(entity, CacheStorage).Wait();
                        // The cache row is deleted only for a non-zero Id. With Id 0, nothing more
                        // happens after the CRM save.
                        if (entity.Id != 0)
                        {
                            CacheStorage.DeleteEntity(entity);
                            return;
                        }
                    }
                    else
                    {
                        // The sync date is stamped in local time.
                        entity.SyncDate = DateTime.Now;
                        CacheStorage.InsertOrUpdateEntity(entity, true /* sync to CRM completed */);
                    }
                }
            }
        }

        /// <summary>
        /// Called twice per cache update, first on the ghost and then on the merged cached entity,
        /// so overrides must tolerate a second run.
        /// </summary>
        protected virtual void GetChildEntities(Entity entity, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            // inheritors can override the behaior
        }

        /// <summary>
        /// The default loads only this entity's own Outlook sync data. EmailStorage extends it to
        /// the related contacts.
        /// </summary>
        protected virtual void LoadDataToSync(Entity entity, GhostingOptions ghostingOptions, ICacheStorage cacheStorage)
        {
            OutlookStorage.GetEntityDataToSync(entity, ghostingOptions, cacheStorage);
        }

        /// <summary>
        /// Copies the ghost's tracking id and conversation index onto the cached email, the
        /// instance the update returns.
        /// </summary>
        private void FillCachedEmailByConversationsTrackingInfo(Email cachedEmail, Email emailGhost, GhostingOptions ghostingOptions)
        {
            cachedEmail.TrackingID = emailGhost.TrackingID;
            cachedEmail.ConversationIndex = emailGhost.ConversationIndex;

            // We don't usually perform this request every time we need to cache an email, because this process is resource consuming.
            // Therefore, we start this process only, when we need to get info about conversation thread which are required for Sync in the Compact Mode
            if (ghostingOptions != null && ghostingOptions.ShouldCheckAnotherEmailsWithTheSameConversationID && !string.IsNullOrEmpty(cachedEmail.ConversationID))
                cachedEmail.DoesWeHaveOtherAlreadySyncedEmailsWithTheSameConversationID = CacheStorage.GetCachedEntities<Email>(
                       emailGhost.DatabaseGuid,
                       cachedEmailItem => cachedEmailItem.DatabaseGuid == emailGhost.DatabaseGuid && cachedEmailItem.ConversationID != null && cachedEmailItem.ConversationID == cachedEmail.ConversationID,
                       1 /* we shouldn't fetch all the emails with the same conversation ID, because the performance impact is huge */).Any();
        }

        /// <summary>
        /// Merges the ghost into the cached entity: a clone of the ghost when nothing was cached,
        /// otherwise the ghost's properties copied over. It then loads Outlook data into the
        /// result, binds it to the ghost's session, restamps its guid, runs the child hook again
        /// and saves it to the cache.
        /// </summary>
        private Entity FillCacheEntityFromGhostEntityAndSaveToCache(Entity cachedEntity, 
            Entity entityGhost, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            // All the entity's links from outlook should be updated by links from the own session
            if (entityGhost.Store != null)
            {
                entityGhost.Store.AttachToSessionFromCacheableObject(entityGhost);
                entityGhost.Store = CacheStorage.LoadCachedEntity(entityGhost.Store, true) as Store;
            }

            if (cachedEntity == null)
            {
                // With no cached copy, a clone of the ghost becomes the entity that is filled and
                // returned.
                cachedEntity = entityGhost.CloneGhost();
            }
            else
            {
                entityGhost.CopyPropertiesTo(cachedEntity);
            }

            OutlookStorage.GetEntityData(cachedEntity, loadDataToSync, ghostingOptions);

            cachedEntity.AttachToSessionFromCacheableObject(entityGhost);

            Entity.RecursivelySetNewDatabaseGuid(cachedEntity, cachedEntity.DatabaseGuid, true);
            GetChildEntities(cachedEntity, loadDataToSync, ghostingOptions);
            // Saves when the subclass always saves or sync data was loaded. For EmailStorage with
            // loadDataToSync false, nothing is written here.
            if (AlwaysSaveToCache | loadDataToSync)
            {
                // The save is skipped whenever the options ask for the all-databases contact
                // search.
                if (ghostingOptions == null || (ghostingOptions != null && !ghostingOptions.ShouldTryToFindContactInAllDatabases))
                    CacheStorage.InsertOrUpdateEntity(cachedEntity, true);
            }
            return cachedEntity;
        }
        
    }
}
