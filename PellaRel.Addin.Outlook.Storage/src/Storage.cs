/*
 * Routes storage requests to one of three entity storages (contact, email, meeting), chosen from
 * the object passed in or from the generic type, and runs most of that work through a throttled
 * task queue. RunTask wraps each request in a task and pushes it onto pendingTasksCollection.
 * taskDispatcherLoop pops each task and starts it once the semaphore grants one of
 * Environment.ProcessorCount slots. A continuation on the task releases that slot again. Calls
 * made from a thread that is already running a RunTask body skip the queue and start at once. This
 * matters because such a call could otherwise wait for a slot held by its own caller.
 * GetEntitiesToSync merges CRM entities, cache links and Outlook search results under a lock and
 * tags each entity with a sync direction; AreEntitiesNotMerging is unsignalled while that merge
 * runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.VisualBasic;
using Ninject;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Query;

namespace PellaRel.Addin.Outlook.Storage
{
	public partial class Storage : IStorage, IDisposable
	{
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		const int CACHE_EXPIRE_MINUTES = 5;
		readonly object entityCacheSavingLock = new object();
		readonly IEntityStorage contactStorage;
		readonly IEntityStorage emailStorage;
		readonly IEntityStorage meetingStorage;
		/// <summary>
		/// Serializes GetEntitiesToSync, so only one merge of CRM and Outlook data runs at a time.
		/// </summary>
		readonly object mergeLocker = new object();
		/// <summary>
		/// Cancelled at the start of Dispose and exposed through CancellationTokenBeforeDisposing.
		/// </summary>
		CancellationTokenSource cancellationTokenSourceBeforeDisposing = new CancellationTokenSource();
		/// <summary>
		/// Starts signalled. GetEntitiesToSync resets it for the length of a merge and sets it
		/// again in a finally block, so threads waiting on AreEntitiesNotMerging block only while a
		/// merge is running.
		/// </summary>
		ManualResetEvent areEntitiesNotMerging = new ManualResetEvent(true);

		/// <summary>
		/// Holds tasks created by RunTask for callers outside worker threads until the dispatcher
		/// loop starts them.
		/// </summary>
		TasksStack pendingTasksCollection = new TasksStack();
		readonly TaskScheduler taskScheduler;
		Task taskDispatcher;
		/// <summary>
		/// Counts free execution slots for queued tasks. The dispatcher takes a slot before
		/// starting a task, and the proxy continuation built in RunTask gives it back.
		/// </summary>
		Semaphore pendingTasksSemaphore;
		/// <summary>
		/// Used as a set of managed thread ids that are currently inside a RunTask body; the stored
		/// values are always null. RunTask checks it to detect nested calls.
		/// </summary>
		ConcurrentDictionary<int, object> runningThreads = new ConcurrentDictionary<int, object>();

		#region External services
		[Inject]
		public ISettingsProvider SettingsProvider { get; set; }

		[Inject]
		public ICrmStorage CrmStorage { get; set; }

		[Inject]
		public ICacheStorage CacheStorage { get; set; }

		[Inject]
		public IOutlookStorage OutlookStorage { get; set; }
		#endregion

		public CancellationToken CancellationTokenBeforeDisposing => this.cancellationTokenSourceBeforeDisposing.Token;

		public WaitHandle AreEntitiesNotMerging => this.areEntitiesNotMerging;

		/// <summary>
		/// Ninject resolves the three entity storages by their binding names; the external service
		/// properties above are filled by property injection.
		/// </summary>
		[Inject]
		public Storage([Named("ContactStorage")] IEntityStorage contactStorage, [Named("EmailStorage")] IEntityStorage emailStorage, [Named("MeetingStorage")] IEntityStorage meetingStorage)
		{
			this.contactStorage = contactStorage;
			this.emailStorage = emailStorage;
			this.meetingStorage = meetingStorage;

			this.taskScheduler = TaskScheduler.Default;
			// Initial and maximum counts are both the processor count, so on a 4-core machine at
			// most 4 queued tasks run at once.
			this.pendingTasksSemaphore = new Semaphore(Environment.ProcessorCount, Environment.ProcessorCount);
			// The dispatcher starts as soon as the object is constructed and keeps running until
			// the stack reports completion.
			this.taskDispatcher = Task.Factory.StartNew(this.taskDispatcherLoop, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		public void Dispose()
		{
			// Cancellation comes first, so code holding CancellationTokenBeforeDisposing sees
			// disposal before CrmStorage is released below.
			this.cancellationTokenSourceBeforeDisposing.Cancel();

			// Although CompleteAdding doesn't dispose of the BlockingCollection,
			// it is best practice to always call CompleteAdding before disposing a collection.
			this.pendingTasksCollection.CompletePushing();

			// Only CrmStorage is disposed and cleared here; the entity storages, semaphore and
			// wait handle are left as they are.
			this.CrmStorage.Dispose();
			this.CrmStorage = null;
		}

		public void Init()
		{
			// The cache is initialised before its CacheDatabaseGuid is read, so the next line
			// copies the guid from the initialised cache.
			this.CacheStorage.Init();

			// Publishes the guid through a static property, so every ExtendedOutlookItemProperties
			// user in the process shares it.
			ExtendedOutlookItemProperties.CacheDatabaseGuid = this.CacheStorage.CacheDatabaseGuid;
		}

		#region IStorage members
		public Task<Entity> CreateEntityFromOutlookItemAndCache(string databaseGuid, Func<string, string> actualDatabaseGuidResolver, object outlookItem, bool? loadDataToSync, GhostingOptions ghostingOptions)
		{
			return this.RunTask(() => this.CreateEntityFromOutlookItemAndCacheSync(databaseGuid, actualDatabaseGuidResolver, outlookItem, loadDataToSync, ghostingOptions));
		}

		/// <summary>
		/// Runs on the calling thread. GetEntityStorage may rewrite databaseGuid through its ref
		/// parameter before the chosen storage sees it, and an item of an unsupported kind yields
		/// null.
		/// </summary>
		public Entity CreateEntityFromOutlookItemAndCacheSync(string databaseGuid, Func<string, string> actualDatabaseGuidResolver, object outlookItem, bool? loadDataToSync, GhostingOptions ghostingOptions)
		{
			var storage = this.GetEntityStorage(ref databaseGuid, outlookItem, actualDatabaseGuidResolver, ghostingOptions);

			if (storage == null) return null;
			return storage.CreateEntityFromOutlookItemAndCache(databaseGuid, outlookItem, loadDataToSync, ghostingOptions);
		}

		/// <summary>
		/// The storage is picked from T rather than from the item; for an unsupported T the task
		/// completes with default(T), which is null.
		/// </summary>
		public Task<T> CreateEntityFromOutlookItemAndCache<T>(string databaseGuid, string entryId, string storeId, bool? loadDataToSync, GhostingOptions ghostingOptions) where T : Entity
		{
			return this.RunTask(() =>
			{
				var storage = this.SelectStorageByType(typeof(T));
				if (storage == null) return default(T);
				return storage.CreateEntityFromOutlookItemAndCache<T>(databaseGuid, entryId, storeId, loadDataToSync, ghostingOptions);
			});
		}

		public Task<Entity> UpdateEntityByDataFromOutlookAndCache(Entity entityGhost, bool loadDataToSync)
		{
			return this.RunTask(() =>
			{
				var storage = this.SelectStorage(entityGhost);
				if (storage == null) return null;
				return storage.UpdateEntityByDataFromOutlookAndCache(entityGhost, null, loadDataToSync, true);
			});
		}

		/// <summary>
		/// Unlike the other members, this is not queued through RunTask; the storage's own task is
		/// returned, or a task yielding false for an unsupported entity.
		/// </summary>
		public Task<bool> LoadCrmInfo(Entity entity)
		{
			var storage = this.SelectStorage(entity);
			if (storage == null) return Task<bool>.Factory.StartNew(() => false);
			return storage.LoadCrmInfo(entity);
		}

		public Task<DataTable> GetContactStatistics()
		{
			// The current database guid is read on the caller's thread before queuing, so the
			// query uses the setting in force at call time.
			var databaseGuid = this.SettingsProvider.GetSettings().CurrentDatabaseGuid;

			return this.RunTask<DataTable>(() => this.CacheStorage.GetContactStatistics(databaseGuid));
		}

		public Task SyncEntity(Entity ghost, ISyncEntityTask task, bool loadEntity, GhostingOptions ghostingOptions)
		{
			return this.RunTask(() =>
			{
				// Aborts before any storage work if the add-in has recorded a fatal error.
				AddinContext.ThrowExceptionIfFatalError();

				var storage = this.SelectStorage(ghost);

				try
				{
					if (storage == null) return;
					storage.Sync(ghost, task, loadEntity, ghostingOptions);
				}
				finally
				{
					// Disposes exactly one object: ghost if it is the same instance as
					// task.Entity, otherwise task.Entity, so no object is disposed twice. This
					// also happens when no storage was found.
					if (ghost == task.Entity) ghost.Dispose(); else task.Entity.Dispose();
					task.Entity = null;
				}
			});
		}

		public Task<IList<Entity>> GetEntitiesToSync<T>(string databaseGuid, GhostingOptions ghostingOptions) where T : Entity
		{
			return this.RunTask<IList<Entity>>(() =>
			{
				List<Entity> entitiesToSync = null;
				lock (this.mergeLocker)
				{
					this.areEntitiesNotMerging.Reset();
					try
					{
						// Blocks this worker thread on the CRM fetch; a failure surfaces as an
						// AggregateException from Result.
						var crmEntities = this.CrmStorage.GetEntitiesToSync<T>(databaseGuid).Result;						
						// The link cache is built for exactly the CRM keys just fetched. Each
						// match copies the local id, entry id, store and dates onto the CRM
						// entity, so MergeSyncEntities can match it by Id or EntryId.
						using (var entityLinkCache = this.CacheStorage.CreateEntityLinkCache<T>(databaseGuid, null, crmEntities.Select(item => new CrmKey(item.DatabaseGuid, item.CrmId)).ToArray()))
						{
							foreach (var crmEntity in crmEntities)
							{
								var entityLink = entityLinkCache.GetEntityLinkByCrmId(crmEntity.DatabaseGuid, crmEntity.CrmId);
								if (entityLink != null)
								{
									crmEntity.Id = entityLink.Id;
									crmEntity.DatabaseGuid = entityLink.DatabaseGuid;
									crmEntity.EntryId = entityLink.EntryId;
									crmEntity.Store = entityLink.Store;
									crmEntity.SyncDate = entityLink.SyncDate;
									crmEntity.CachedDate = entityLink.CachedDate;
								}
							}
						}
						var outlookEntities = this.GetSyncEntitiesFromOutlook<T>(databaseGuid, ghostingOptions);
						entitiesToSync = this.MergeSyncEntities<T>(crmEntities, outlookEntities, ghostingOptions);
						// The references are cleared before the forced collection below so that
						// both lists can be reclaimed.
						crmEntities = null;
						outlookEntities = null;

						// Memory profiling shows, that the garbage of the LinkEntity created by OOT has large LOHs (>= 85000)
						// Which is why i encorce it do be cleaned properly right here, to prevend holding objects in memory
						Marshalling.FullGCCollect();
					}
					finally
					{
						// Signalled in finally so that waiters are released even when fetching or
						// merging throws.
						this.areEntitiesNotMerging.Set();
					}
				}

				return entitiesToSync;
			});
		}
		#endregion

		#region Internal services
		/// <summary>
		/// Chooses the storage for an Outlook item. If selection throws, the item is released as an
		/// Outlook object and the error is wrapped. The resolver may replace databaseGuid, and an
		/// empty result turns off ShouldTryToFindContactInAllDatabases on the caller's options
		/// object.
		/// </summary>
		private IEntityStorage GetEntityStorage(ref string databaseGuid, object outlookItem, Func<string, string> actualDatabaseGuidResolver, GhostingOptions ghostingOptions)
		{
			IEntityStorage storage = null;
			try
			{
				storage = this.SelectStorage(outlookItem);
				if (storage == null) return null;
			}
			catch (Exception ex)
			{
				if (outlookItem != null) Marshalling.ReleaseOutlookObject(outlookItem, false);
				throw new Exception("Error in GhostAndFillEntityByDataFromOutlookAndCache", ex);
			}

			// With no resolver the guid passes through unchanged; with one, the resolver's return
			// value replaces it for the caller too.
			databaseGuid = actualDatabaseGuidResolver != null ? actualDatabaseGuidResolver.Invoke(databaseGuid) : databaseGuid;
			if (ghostingOptions != null && ghostingOptions.ShouldTryToFindContactInAllDatabases && string.IsNullOrEmpty(databaseGuid))
			{
				ghostingOptions.ShouldTryToFindContactInAllDatabases = false;
			}

			return storage;
		}
		#endregion

		#region Threads
		/// <summary>
		/// Pops the next task, then polls the semaphore every 500 ms until a slot is free. The loop
		/// ends once the stack reports completion after CompletePushing; in that case the popped
		/// task is not started.
		/// </summary>
		void taskDispatcherLoop()
		{
			while (true)
			{
				var task = this.pendingTasksCollection.Pop();
				while (!this.pendingTasksSemaphore.WaitOne(500)) ;
				if (this.pendingTasksCollection.IsCompleted) break;
				// The continuation that RunTask attached to this task releases the slot after the
				// task finishes.
				task.Start(this.taskScheduler);
			}
		}
		#endregion

		#region Utility functions
		/// <summary>
		/// OutlookStorage.Search reports its results through a callback, so this method waits on an
		/// event until the callback has stored the search items, then turns them into entity links.
		/// </summary>
		List<EntityLink> GetSyncEntitiesFromOutlook<T>(string databaseGuid, GhostingOptions ghostingOptions) where T : Entity
		{
			var callbackEvent = new ManualResetEvent(false);
			IList<SearchItem> searchItems = null;
			try
			{
				OutlookStorage.Search<T>((si, gi) => { searchItems = si; callbackEvent.Set(); }, null, null, ghostingOptions);
				callbackEvent.WaitOne();
			}
			finally
			{
				callbackEvent.Dispose();
			}

			return this.ProcessOutlookSearchItemsForSyncing<T>(databaseGuid, searchItems, ghostingOptions);
		}

		/// <summary>
		/// Turns an entity link into a full entity through the queued creation path and blocks on
		/// Result. Because this runs on a worker thread, RunTask starts the inner task directly
		/// instead of queuing it. A ghostingOptions value of any other type becomes null.
		/// </summary>
		T EntityResolver<T>(EntityLink entityLink, object ghostingOptions) where T : Entity
		{
			return CreateEntityFromOutlookItemAndCache<T>(entityLink.DatabaseGuid, entityLink.EntryId, entityLink.Store.EntryId, false, ghostingOptions as GhostingOptions).Result;
		}

		/// <summary>
		/// Matches in two passes. The first pass matches only by Id, CrmOutlookKey or EntryId and
		/// returns unmatched CRM entities as excess. The second pass retries those with the Equals
		/// comparison and schedules any still unmatched to Outlook. Links left over afterwards are
		/// checked for Outlook-side changes.
		/// </summary>
		List<Entity> MergeSyncEntities<T>(IList<Entity> crmEntities, IList<EntityLink> outlookEntities, GhostingOptions ghostingOptions) where T : Entity
		{
			var syncEntities = new List<Entity>();

			var storage = this.SelectStorageByType(typeof(T));
			if (storage == null) return syncEntities;

			var remainedOutlookEntityLinks = new List<EntityLink>();
			// Ordered by descending Id so that, among several links, FirstOrDefault returns the
			// one with the highest Id.
			remainedOutlookEntityLinks.AddRange(outlookEntities.OrderByDescending(ent => ent.Id));

			var processedOutlookEntityLinks = new List<EntityLink>();
			var excessCrmEntities = this.CompareEntitiesAndSetSyncDirection(crmEntities
				.OrderByDescending(ent => ent.Id)
				.ThenByDescending(ent => ent.EntryId), 
				remainedOutlookEntityLinks, 
				processedOutlookEntityLinks, 
				syncEntities, 
				true);

			if (excessCrmEntities.Count > 0)
			{
				this.CompareEntitiesAndSetSyncDirection(excessCrmEntities, remainedOutlookEntityLinks, processedOutlookEntityLinks, syncEntities, false);
			}

			foreach (var outlookEntityLink in remainedOutlookEntityLinks)
			{
				// Milliseconds are ignored, so modified 10:00:05.900 against synced 10:00:05.100
				// counts as unchanged and the link is skipped.
				if (this.IsFirstDateTimeLargeThanSecond(outlookEntityLink.ModifiedDate, outlookEntityLink.SyncDate))
				{
					// Links without a CrmId would create new CRM records, so they are only
					// considered when ToCrm sync is allowed for T.
					if (outlookEntityLink.CrmId != null || this.IsSyncDirectionAllowed(typeof(T), SyncDirection.ToCrm))
					{
						log.DebugFormat("(!!!) outlookEntityLink (id = '{0}', CrmId = '{1}', EntryId = '{2}') has raised resolving of the remained Outlook entities", outlookEntityLink.Id, outlookEntityLink.CrmId, outlookEntityLink.EntryId);
						var entity = outlookEntityLink.ResolveEntity();
						// The resolved entity must have a local id, and must either be modified
						// after its last sync or still lack a CrmId, before it is sent to CRM.
						if (entity.Id != 0 && (this.IsFirstDateTimeLargeThanSecond(entity.ModifiedDate, entity.SyncDate) || entity.CrmId == null) && entity.CheckIfSyncable())
						{
							EntitySyncExtension.SetSyncDirection(entity, SyncDirection.ToCrm);
							syncEntities.Add(entity);
						}
					}
				}
			}

			return syncEntities;
		}

		/// <summary>
		/// For each CRM entity, finds an unprocessed Outlook link and decides a sync direction. In
		/// quick mode, unmatched entities are returned as excess; otherwise they are matched with
		/// Equals or scheduled for creation in Outlook. A matched link moves from remained to
		/// processed.
		/// </summary>
		List<Entity> CompareEntitiesAndSetSyncDirection(IEnumerable<Entity> crmEntities, List<EntityLink> remainedOutlookEntityLinks, List<EntityLink> processedOutlookEntityLinks, List<Entity> entitiesToSync, bool useQuickResolving)
		{
			var excessEntities = new List<Entity>();

			foreach (var crmEntity in crmEntities)
			{
				EntityLink outlookEntityLink = null;
				
				if (crmEntity.Id > 0)
				{
					outlookEntityLink = remainedOutlookEntityLinks.Where(ent => ent.Id == crmEntity.Id).FirstOrDefault();
				}

				var crmOutlookKey = crmEntity.Get<string>("CrmOutlookKey");
				// A non-empty CrmOutlookKey replaces any match found by Id, even when the key
				// lookup finds nothing; the EntryId lookup then acts as the fallback.
				if (!string.IsNullOrEmpty(crmOutlookKey))
				{
					outlookEntityLink = remainedOutlookEntityLinks.Where(ent => ent.OutlookKey == crmOutlookKey).FirstOrDefault();
				}

				if (outlookEntityLink == null && !string.IsNullOrEmpty(crmEntity.EntryId))
				{
					outlookEntityLink = remainedOutlookEntityLinks.Where(ent => ent.EntryId == crmEntity.EntryId).FirstOrDefault();
				}

				if (outlookEntityLink == null)
				{
					if (!useQuickResolving)
					{
						log.DebugFormat("(!!!) crmEntity (id = '{0}', CrmId = '{1}', EntryId = '{2}') has raised resolving of the remained Outlook entities", crmEntity.Id, crmEntity.CrmId, crmEntity.EntryId);
						outlookEntityLink = remainedOutlookEntityLinks.Where(ent => crmEntity.Equals(ent)).FirstOrDefault();
						if (outlookEntityLink == null)
						{
							// Clears the entry id and store of an entity whose Outlook item has no
							// remaining link.
							if (!PellaRel.Common.Utils.IsEmpty(crmEntity.EntryId))
							{
								//This means, that we are dealing with an outlook entity thats deleted in crm but not in outlook.
								crmEntity.EntryId = null;
								crmEntity.Store = null;
							}

							if (crmEntity.CheckIfSyncable() && this.IsSyncDirectionAllowed(crmEntity.GetType(), SyncDirection.ToOutlook))
							{
								//HACK HACK HACK 
								// Since we just have blindly assume that we always want to import on the first run (aka. new addin-installation) we have to look
								// at entites that already have been imported. Otherwise there is a chance that we will be importing every single customer (clients with
								// multiple phase numbers) time and time again (removed from list) inapropriatly
								outlookEntityLink = processedOutlookEntityLinks.Where(ent => crmEntity.Equals(ent)).FirstOrDefault();
								if (outlookEntityLink != null) continue;
								//HACK HACK HACK
								log.DebugFormat("(+) Register the entity (id = '{0}', CrmId = '{1}', EntryId = '{2}') for syncing from CRM to Outlook", crmEntity.Id, crmEntity.CrmId, crmEntity.EntryId);
								EntitySyncExtension.SetSyncDirection(crmEntity, SyncDirection.ToOutlook);
								entitiesToSync.Add(crmEntity);
							}
							// No link is removed here, so later CRM entities can still match any
							// of the remaining links.
							continue;
						}
					}
					else
					{
						excessEntities.Add(crmEntity);
						continue;
					}
				}

				// Computed before the link is updated, so an entity whose CRM id differs from the
				// link's is written back to the cache even when no sync direction results.
				bool crmIdChanged = !PellaRel.Common.Utils.SameText(crmEntity.CrmId, outlookEntityLink.CrmId);
				// A link with no cache id adopts the CRM entity's id and sync date, and
				// GetSyncDirection then compares against that sync date.
				if (outlookEntityLink.Id == 0)
				{
					outlookEntityLink.Id = crmEntity.Id;
					outlookEntityLink.SyncDate = crmEntity.SyncDate;
				}

				var syncDirection = this.GetSyncDirection(crmEntity, outlookEntityLink);
				if (syncDirection != SyncDirection.None || crmIdChanged)
				{
					var entity = outlookEntityLink.ResolveEntity();
					entity.CrmId = crmEntity.CrmId;
					entity.DatabaseGuid = crmEntity.DatabaseGuid;
					entity.RawData = crmEntity.RawData;
					if (crmIdChanged) this.CacheStorage.InsertOrUpdateEntity(entity, true);

					// The unbraced nested if means the syncable and allowed checks only run when a
					// direction was found.
					if (syncDirection != SyncDirection.None)
					if (entity.CheckIfSyncable() && this.IsSyncDirectionAllowed(entity.GetType(), syncDirection))
					{
						// CRM values overwrite the Outlook entity only when data flows away from
						// CRM; for ToCrm the Outlook data is kept.
						if (syncDirection == SyncDirection.ToOutlook || syncDirection == SyncDirection.ToCache)
						{
							crmEntity.CopyPropertiesTo(entity);
						}

						log.DebugFormat("(+) Register the entity (id = '{0}', CrmId = '{1}', EntryId = '{2}') for syncing in direction '{3}'", entity.Id, entity.CrmId, entity.EntryId, syncDirection);
						EntitySyncExtension.SetSyncDirection(entity, syncDirection);
						entitiesToSync.Add(entity);
					}
				}

				// Every matched link is moved out, whether or not it was registered, so no other
				// CRM entity can match it again.
				remainedOutlookEntityLinks.Remove(outlookEntityLink);
				processedOutlookEntityLinks.Add(outlookEntityLink);
			}

			return excessEntities;
		}

		/// <summary>
		/// Returns false only for ToCrm on contacts under one-way contact sync, or on meetings
		/// under one-way calendar sync; every other combination returns true.
		/// </summary>
		bool IsSyncDirectionAllowed(Type entityType, SyncDirection syncDirection)
		{
			var result = true;
			if ((entityType == typeof(Contact) && syncDirection == SyncDirection.ToCrm && this.SettingsProvider.GetSettings().UseOneWayContactSync) ||
					(entityType == typeof(Meeting) && syncDirection == SyncDirection.ToCrm && this.SettingsProvider.GetSettings().UseOneWayCalendarSync))
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// The checks run in order. A deleted CRM record, or a null CRM modified date on an
		/// unsynced link, gives ToOutlook. Any other unsynced link gives ToCache. If the sync date
		/// is not older than both modified dates, the result is None. Otherwise a newer CRM date
		/// gives ToOutlook and anything else gives ToCrm. Example: synced 10:00, Outlook modified
		/// 10:05, CRM modified 09:00 gives ToCrm.
		/// </summary>
		SyncDirection GetSyncDirection(Entity crmEntity, EntityLink outlookEntityLink)
		{
			var crmModifiedDate = crmEntity.ModifiedDate;
			Func<bool> isOutlookEntitySynchronized = () =>
			{
				// These are lifted nullable comparisons, so a null date on either side makes the
				// result false and the entity counts as not synchronized.
				return outlookEntityLink.SyncDate >= outlookEntityLink.ModifiedDate && outlookEntityLink.SyncDate >= crmModifiedDate;
			};

			Func<bool> isOutlookEntityChanged = () =>
			{
				return this.IsFirstDateTimeLargeThanSecond(crmModifiedDate, outlookEntityLink.ModifiedDate);
			};

			//Check for deleted entries.
			if (crmEntity.Get<long>("IsDeleted") == 1 || (crmEntity.ModifiedDate == null && !outlookEntityLink.IsSynced()))
				return SyncDirection.ToOutlook;

			if (!outlookEntityLink.IsSynced())
				return SyncDirection.ToCache;

			if (isOutlookEntitySynchronized())
			{
				return SyncDirection.None;
			}
			else
			{
				if (isOutlookEntityChanged())
				{
					return SyncDirection.ToOutlook;
				}
				else
				{
					return SyncDirection.ToCrm;
				}
			}
		}

		/// <summary>
		/// Compares at whole-second precision. A null first value gives false; a null second value
		/// with a non-null first gives true. For example, 10:00:00.900 against 10:00:00.100 gives
		/// false.
		/// </summary>
		bool IsFirstDateTimeLargeThanSecond(DateTime? firstDateTime, DateTime? secondDateTime)
		{
			var result = false;
			if (!firstDateTime.HasValue) return result;
			if (!secondDateTime.HasValue) return true;

			DateTime firstDateTimeWODateTime = firstDateTime.Value.AddMilliseconds(-firstDateTime.Value.Millisecond);
			DateTime secondDateTimeWODateTime = secondDateTime.Value.AddMilliseconds(-secondDateTime.Value.Millisecond);

			if (firstDateTimeWODateTime > secondDateTimeWODateTime)
				result = true;

			return result;
		}

		/// <summary>
		/// Checks contact, then mail, then appointment, accepting either a domain entity or the
		/// matching Outlook item; null or any other object is logged and yields null.
		/// </summary>
		IEntityStorage SelectStorage(object obj)
		{
			try
			{
				if (obj is Contact || AddinContext.IsOutlookContact(obj))
					return this.contactStorage;

				if (obj is Email || AddinContext.IsOutlookMail(obj))
					return this.emailStorage;

				if (obj is Meeting || AddinContext.IsOutlookAppointment(obj))
					return this.meetingStorage;

				var temp = obj != null ? Information.TypeName(obj) : "object is null";
				log.Debug(string.Format("Failed to get a storage for the type '{0}'.", temp));
				return null;
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Matches exact types only, so a subclass of Contact, Email or Meeting gets no storage.
		/// </summary>
		IEntityStorage SelectStorageByType(Type type)
		{
			if (type == typeof(Contact)) return this.contactStorage;
			else if (type == typeof(Email)) return this.emailStorage;
			else if (type == typeof(Meeting)) return this.meetingStorage;

			log.Debug(string.Format("Failed to get a storage for the type '{0}'.", type.Name));
			return null;
		}
		#endregion

		#region Task runner
		/// <summary>
		/// Schedules to run a task and returns a proxy that is signalled at completion of the specified task
		/// </summary>
		Task<T> RunTask<T>(Func<T> func)
		{
			// The body records its thread id for the length of the call, so a RunTask made from
			// inside func sees it and starts its task directly.
			var mainTask = new Task<T>(() =>
			{
				this.runningThreads.TryAdd(Thread.CurrentThread.ManagedThreadId, null);
				T retVal = default(T);
				try
				{
					retVal = func();
				}
				finally
				{
					object obj;
					this.runningThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out obj);
				}
				return retVal;
			}, CancellationToken.None, TaskCreationOptions.LongRunning);

			Task<T> proxyTask = null;
			// Callers outside a running RunTask body go through the throttled queue; nested
			// callers start their task immediately and receive it directly.
			if (!this.runningThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId))
			{
				// Since the task possibly should be queued, we need a proxy task that indicates,
				// when the task described by func is finished, because it returns when the task is queued
				proxyTask = mainTask.ContinueWith(t =>
				{
					// The slot is released before any exception is rethrown, so failed tasks still
					// free their slot.
					this.pendingTasksSemaphore.Release();

					// Faulted or cancelled tasks rethrow through ExceptionHelper; otherwise the
					// proxy returns the task's result.
					if (t.Status != TaskStatus.RanToCompletion)
						ExceptionHelper.RethrowAggregateException(t.Exception);
					return t.Result;
				}, CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);

				this.pendingTasksCollection.Push(mainTask);
			}
			else
			{
				proxyTask = mainTask;
				mainTask.Start(TaskScheduler.Default);
			}

			return proxyTask;
		}

		/// <summary>
		/// Same queuing and proxy scheme as the generic overload, for work with no result.
		/// </summary>
		Task RunTask(Action action)
		{
			var mainTask = new Task(() =>
			{
				this.runningThreads.TryAdd(Thread.CurrentThread.ManagedThreadId, null);
				try
				{
					action();
				}
				finally
				{
					object obj;
					this.runningThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out obj);
				}
			}, CancellationToken.None, TaskCreationOptions.LongRunning);

			Task proxyTask = null;
			if (!this.runningThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId))
			{
				// Since the task possibly should be queued, we need a proxy task that indicates,
				// when the task described by func is finished, because it returns when the task is queued
				proxyTask = mainTask.ContinueWith(t =>
				{
					// As above, the slot is released first so that a failure in action still frees
					// it.
					this.pendingTasksSemaphore.Release();

					if (t.Status != TaskStatus.RanToCompletion)
						ExceptionHelper.RethrowAggregateException(t.Exception);
				}, TaskScheduler.Default);

				this.pendingTasksCollection.Push(mainTask);
			}
			else
			{
				proxyTask = mainTask;
				mainTask.Start(TaskScheduler.Default);
			}

			return proxyTask;
		}
		#endregion
	}
}
