#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Helpers;

using log4net;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;

using Ninject;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Common;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Cfg;
using NHibernate.Engine.Query;
using NHibernate.Impl;
using NHibernate.Linq;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Transform;

using Environment = System.Environment;

#endregion

namespace PellaRel.Addin.Outlook.Storage.Cache
{
	internal class CacheStorage : ICacheStorage, IDisposable
	{
		#region Constants and Fields

		private const string CONTACT_STATISTICS_QUERY = @"
            SELECT (c.FirstName || ' ' || c.LastName) AS FullName
                 , c.CompanyName
                 , eae.Email AS PrimaryEmail
                 , eae.Domain AS PrimaryEmailDomain
                 , c.Status
                 , (
                        SELECT COUNT(1)
                          FROM EmailAddress e2
                          JOIN EmailAddressEntry eae2
                            ON (eae2.Id = e2.EmailAddressEntry_Id)
                           AND (e2.Contact_Id = e.Contact_Id)
					     WHERE (UPPER(eae2.Domain) = UPPER(eae.Domain))
                   ) AS PrimaryEmailDomainCount
                 , c.FirstContactDate
                 , c.LastContactDate
                 , c.SentEmailCount
                 , c.ReceivedEmailCount
              FROM Contact AS c
              JOIN Entity AS ce
                ON (ce.Id = c.Entity_Id)
              JOIN EmailAddress e
                ON (e.Contact_Id = c.Entity_Id)
              JOIN EmailAddressEntry eae
                ON (eae.Id = e.EmailAddressEntry_Id)
             WHERE {0}
             GROUP BY c.Entity_Id
        ";

		// VERSION TO DROP CACHE
		public const int CACHE_VERSION = 27;

		/// <summary>
		/// Ids are queried in chunks of this size so each IN clause stays below SQLite's limit on
		/// bound parameters; 1000 ids become three queries of 400, 400 and 200.
		/// </summary>
		private const int stepForConditions = 400;

		private readonly static ILog log = LogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType);

		private readonly string[] fixes = new[]
		                                	{
		                                		"fixedMeetingsSync"
											};

		private static readonly ReaderWriterLock readWriteLocker = new ReaderWriterLock();

		private readonly Stopwatch loadStopwatch = new Stopwatch();
		private readonly Stopwatch saveStopwatch = new Stopwatch();

		private object loadCachedEntityLocker = new object();

		private object insertOrUpdateEntityLocker = new object();

		private List<EntityLinkCache> entityLinkCaches = new List<EntityLinkCache>();

		/// <summary>
		/// ONLY FOR THREAD SYNCHRONIZATION
		/// </summary>
		private static object entityLinkCachesLocker = new object();

		#region ICacheStorage Members

		private ISessionFactory sessionFactory;

		private volatile bool isInitialized;

		private string dbFile;

		[Inject]
		public ISettingsProvider SettingsProvider { get; set; }

		public string CacheDatabaseGuid { get; private set; }

		public string CacheDirectory { get; private set; }

		public event Action<Contact> SavedContactWithFilledCrmID;
		public event Action<Email> SavedEmailWithFilledCrmID;
		#endregion

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns early once a factory has been built; a failure while connecting or recreating is
		/// logged and rethrown wrapped with the original as inner exception.
		/// </summary>
		public void Init()
		{
			if (isInitialized)
				return;

			log.Debug("Initializing cache storage...");

			// Load the DB file from the location specified in the app.config
			dbFile = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["cacheDb"]);
			CacheDirectory = Path.GetDirectoryName(dbFile);

			if (!Directory.Exists(CacheDirectory))
			{
				Directory.CreateDirectory(CacheDirectory);
			}

			// Add the -web flag to the building DB string for Outlook Web Access clients
			if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
			{
				string live = "";

				live = "-LIVE";

				dbFile = Path.Combine(CacheDirectory,
					Path.GetFileNameWithoutExtension(dbFile) + "-web" + live + ".db");
			}
			
			log4net.ThreadContext.Properties["sessionId"] = new SessionIdCapturer();

			try
			{
				CreateSessionFactory(dbFile);

				// The session factory has to exist before the version check, because the check
				// reads DatabaseInfo through it.
				if (ShouldReCreateDb(dbFile))
				{
					RecreateDb();
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to initialize NHibernate", ex);
				throw new Exception("Failed to connect to the cache storage.", ex);
			}
		}

		/// <summary>
		/// Sessions handed out here must be returned through DisposeSession so they are flushed and
		/// closed.
		/// </summary>
		object ICacheStorage.GetSession()
		{
			return GetSession();
		}

		void ICacheStorage.DisposeSession(object session)
		{
			DisposeSession(session as ISession);
		}

		public CacheableObject LoadCachedEntity(CacheableObject cacheableObject, bool createIfNotExists)
		{
			return LoadCachedEntity(cacheableObject, createIfNotExists, false);
		}

		/// <summary>
		/// Searches contacts across all database guids and returns one only if it has a CrmId,
		/// without creating or saving.
		/// </summary>
		public Contact TryToFindContactInAllDatabases(Contact contact)
		{
			Contact result = null;
			if (contact != null)
			{
				result = LoadCachedEntity(contact, false, true) as Contact;
			}
			return result;
		}

		/// <summary>
		/// For a new entity the cache is searched first so an existing row is updated rather than
		/// duplicated; contact email entries are created if missing so their ids are known before
		/// the contact is saved.
		/// </summary>
		public void InsertOrUpdateEntity(CacheableObject entity, bool tryToLoadCachedEntity = true)
		{
			lock (insertOrUpdateEntityLocker)
			{
				if ((entity.Id == 0) && tryToLoadCachedEntity)
				{
					var cachedObject = LoadCachedEntity(entity, false);

					if (cachedObject != null)
						entity.Id = cachedObject.Id;

					if (entity is Contact)
					{
						foreach (var ea in (entity as Contact).EmailAddressesEntries)
						{
							var cachedEA = LoadCachedEntity(ea, true) as EmailAddressEntry;
							if (cachedEA != null)
								ea.Id = cachedEA.Id;
						}
					}
				}

				SaveEntity(entity);
			}
		}

		/// <summary>
		/// Objects without an attached session are left alone.
		/// </summary>
		public void Evict(CacheableObject cacheableObject)
		{
			if (cacheableObject != null)
			{
				var session = cacheableObject.GetAttachedSession<ISession>();

				if (session != null)
					session.Evict(cacheableObject);
			}
		}

		public void Persist(CacheableObject cacheableObject)
		{
			if (cacheableObject != null)
			{
				var session = cacheableObject.GetAttachedSession<ISession>();

				if (session != null)
					session.Persist(cacheableObject);
			}
		}

		/// <summary>
		/// Any error from the delete is rethrown with the entity and message only, without the
		/// inner exception.
		/// </summary>
		public void DeleteEntity(CacheableObject entity)
		{
			if (entity == null)
				return;

			try
			{
				log.DebugFormat("Deleting {0} '{1}'...", entity.GetType().Name, entity);
				ExecuteSessionAction(null, session => session.Delete(entity));
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Failed to delete {0}. {1}", entity, ex.Message));
			}
		}

		/// <summary>
		/// Deletes and rebuilds the cache file; errors are logged and not rethrown.
		/// </summary>
		public void Clear()
		{
			try
			{
				RecreateDb();
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}
		public EntityLinkCache CreateEntityLinkCache<T>(string databaseGuid, string[] entryIds, CrmKey[] crmKeys)
			where T : Entity
		{
			// The monitor on entityLinkCachesLocker is entered here and, unless building the cache
			// throws, only released in
			// DestroyEntityLinkCache, so every cache created must be destroyed, by the same
			// thread, before another thread can create one; Monitor is re-entrant, so the owning
			// thread may nest creations but must destroy each of them.
			Monitor.Enter(entityLinkCachesLocker);
			try
			{
			log.Debug(string.Format("Preparing entity link cache for type '{0}'...", typeof(T)));
			var entityLinkCache = new Dictionary<string, EntityLink>();
			foreach (var entityLink in this.GetEntityLinksForEntryIdsOrCrmIds<T>(databaseGuid, entryIds, crmKeys))
			{
				// When loading by EntryId the key is built from the store's EntryId, so links
				// without a store cannot be keyed and are skipped.
				if ((entryIds != null) && (entityLink.Store == null))
					continue;

				// Keys are store EntryId plus item EntryId when loading by EntryId, and
				// DatabaseGuid plus CrmId otherwise; lookups through the cache must use the same
				// pair.
				var key = entryIds != null ? EntityLinkCache.GetKey(entityLink.Store.EntryId, entityLink.EntryId) : EntityLinkCache.GetKeyByCrmID(entityLink.DatabaseGuid, entityLink.CrmId);

				if (entryIds != null)
					InvalidateEntityIfItDoesNotCorrelateToSettings(entityLink);

				// Only the first link per key is kept; later duplicates from the query are
				// ignored.
				if (!entityLinkCache.ContainsKey(key))
					entityLinkCache.Add(key, entityLink);
			}
			var result = new EntityLinkCache<T>(entityLinkCache, DestroyEntityLinkCache);
			entityLinkCaches.Add(result);
			log.Debug(string.Format("Prepared entity link cache for type '{0}'.", typeof(T).ToString()));
			return result;
			}
			catch
			{
				Monitor.Exit(entityLinkCachesLocker);
				throw;
			}
		}

		/// <summary>
		/// Releases the monitor taken in CreateEntityLinkCache, so it must run on the thread that
		/// created the cache and exactly once per creation, or Monitor.Exit throws or the lock
		/// stays held.
		/// </summary>
		public void DestroyEntityLinkCache(EntityLinkCache cache)
		{
			entityLinkCaches.Remove(cache);
			var supportedType = cache.GetSupportedType().ToString();
			log.Debug(string.Format("Removed entity link cache for type '{0}'.", supportedType));
			Monitor.Exit(entityLinkCachesLocker);
		}

		/// <summary>
		/// With no condition and T exactly Entity, results are limited to the given database guid;
		/// top limits the row count when set.
		/// </summary>
		public IList<T> GetCachedEntities<T>(string databaseGuid, Expression<Func<T, bool>> condition = null, int? top = null)
			where T : CacheableObject
		{
			IList<T> cachedEntities = null;
			ISession session = null;
			try
			{
				LockReadWriteAsRead();
				session = GetSession();
				var q = session.Query<T>();
				
				if ((condition == null) && (typeof(Entity) == typeof(T)))
				{
					condition = e => (e as Entity).DatabaseGuid == databaseGuid;
				}

				if (condition != null)
					q = q.Where(condition);
				if (top != null)
					q = q.Take((int)top);
				cachedEntities = q.ToList<T>(); ;
			}
			catch
			{
				throw;
			}
			finally
			{
				DisposeSession(session);
				UnlockReadWriteAsRead();
			}
			return cachedEntities;
		}

		/// <summary>
		/// Runs raw SQL on the session's connection under the read lock; one row per contact, built
		/// by grouping on contact id.
		/// </summary>
		public DataTable GetContactStatistics(string databaseGuid)
		{
			ISession session = null;
			try
			{
				LockReadWriteAsRead();
				session = GetSession();

				var dt = new DataTable();
				using (var command  = session.Connection.CreateCommand())
				{
					command.CommandText = string.Format(CONTACT_STATISTICS_QUERY,
						string.IsNullOrEmpty(databaseGuid) ? "(ce.DatabaseGuid IS NULL)" : string.Format("(ce.DatabaseGuid = '{0}')", databaseGuid));

					using (var reader = command.ExecuteReader())
					{
						dt.Load(reader);
					}
				}

				return dt;
			}
			finally
			{
				DisposeSession(session);
				UnlockReadWriteAsRead();
			}
		}

		/// <summary>
		/// By entity Email Sender and Recepients
		/// In contact Count of sent as sender and reciept as recepient
		/// </summary>
		public void CleanCachedStatistic()
		{
			ISession session = null;
			try
			{
				LockReadWriteAsWrite();
				session = GetSession();
				log.Debug("Cleaning cached statistic.");
				var transaction = session.BeginTransaction();
				try
				{
					session.CreateSQLQuery(@"
                        UPDATE Contact
                           SET SentEmailCount = 0
                             , ReceivedEmailCount = 0
                             , IsUploaded = 0
                        ").ExecuteUpdate();

					if (transaction != null)
						transaction.Commit();

					log.Debug("Cached statistic is cleaned.");
				}
				catch (Exception ex)
				{
					log.Debug("Failed to clean cached statistic. " + ex.Message);

					if (transaction != null)
						transaction.Rollback();
				}
				finally
				{
					if (transaction != null)
					{
						try
						{
							transaction.Dispose();
						}
						catch
						{
						}
					}
				}
			}
			finally
			{
				DisposeSession(session);
				UnlockReadWriteAsWrite();
			}
		}

		public void ResetStopwatches()
		{
			loadStopwatch.Reset();
			saveStopwatch.Reset();
		}

		public void LogStopwatches()
		{
			log.DebugFormat("Loading time: {0} ms.", loadStopwatch.ElapsedMilliseconds);
			log.DebugFormat("Saving time: {0} ms.", saveStopwatch.ElapsedMilliseconds);
		}

		#endregion

		public void Dispose()
		{
		}

		#region Cache Initialization

		/// <summary>
		/// The factory is closed and a full collection is forced before deleting the file so no
		/// connection keeps the SQLite file open; File.Delete fails on a file still in use.
		/// </summary>
		private void RecreateDb()
		{
			if (sessionFactory != null)
			{
				sessionFactory.Close();
				sessionFactory.Dispose();
				sessionFactory = null;
			}
			isInitialized = false;
			Marshalling.FullGCCollect();
			File.Delete(dbFile);

			// Creating the factory again runs SchemaUpdate on the new empty file and writes a
			// fresh DatabaseInfo with a new guid and the current CACHE_VERSION.
			CreateSessionFactory(dbFile);
		}

		/// <summary>
		/// SchemaUpdate adds missing tables and columns to an existing file without dropping data;
		/// incompatible changes are handled by raising CACHE_VERSION instead.
		/// </summary>
		private void CreateSessionFactory(string dbFile)
		{
			sessionFactory = Fluently.Configure()
				.Database(
					SQLiteConfiguration.Standard.UsingFile(dbFile).FormatSql().Driver<MonoSqliteDriver>()
				)
				.Mappings(m => m.FluentMappings
					.AddCacheMappings()
					.Conventions.Add<IHibernateMappingConvention>(DefaultLazy.Never()))
				.ExposeConfiguration(cfg => new SchemaUpdate(cfg).Execute(false, true))
				.BuildSessionFactory();

			// Reduce the amout of QueryPlan caching - otherwise too many .hql queries are cached automatically,
			// Uutlook gets slow, and eventually runs out of memory and bombs.
			ReduceQueryPlanCacheToGoodValue(sessionFactory);

			isInitialized = true;
			log.Debug("Cache storage is initialized.");

			FillCacheDatabaseGuid();
		}

		/// <summary>
		/// Replaces the private planCache field of NHibernate's QueryPlanCache with a
		/// most-recently-used cache of 8 entries, reached by reflection, so the field name must
		/// exist in the NHibernate version in use; a factory that is not a SessionFactoryImpl is
		/// left unchanged.
		/// </summary>
		private static void ReduceQueryPlanCacheToGoodValue(ISessionFactory sessionFactory)
		{
			var sessionFactoryImpl = sessionFactory as SessionFactoryImpl;
			if (sessionFactoryImpl == null) return;
			// Don't need SoftLimitSoftReference as it is referenced anyway (see QueryPlanCache.GetHQLQueryPlan)
			var planCacheField = typeof(QueryPlanCache).GetField("planCache", BindingFlags.Instance | BindingFlags.NonPublic);
			var cache = new NHibernate.Util.SoftLimitMRUCache(8);
			planCacheField.SetValue(sessionFactoryImpl.QueryPlanCache, cache);
		}

		/// <summary>
		/// The first DatabaseInfo row fixes the guid for the life of the file; a new guid is
		/// created only when the table is empty.
		/// </summary>
		private void FillCacheDatabaseGuid()
		{
			var session = GetSession();
			try
			{
				var dbInfo = session.Query<DatabaseInfo>().FirstOrDefault();
				if (dbInfo == null)
				{
					CacheDatabaseGuid = Guid.NewGuid().ToString();
					dbInfo = new DatabaseInfo();
					dbInfo.DatabaseGuid = CacheDatabaseGuid;
					dbInfo.Version = CACHE_VERSION;
					session.Save(dbInfo);
				}
				else
				{
					CacheDatabaseGuid = dbInfo.DatabaseGuid;
				}
			}
			finally
			{
				DisposeSession(session);
			}
		}

		/// <summary>
		/// A missing DatabaseInfo row or a different version means the file is recreated; if the
		/// check itself throws, the error is logged and the existing file is kept.
		/// </summary>
		private bool ShouldReCreateDb(string dbFile)
		{
			bool shouldReCreateDb = false;
			try
			{
				var session = GetSession();
				try
				{
					var dbInfo = session.Query<DatabaseInfo>().FirstOrDefault();
					if (dbInfo != null)
					{
						shouldReCreateDb = (dbInfo.Version != CACHE_VERSION);
					}
					else
					{
						shouldReCreateDb = true;
					}
				}
				finally
				{
					DisposeSession(session);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
			return shouldReCreateDb;
		}

		#endregion

		private void LockReadWriteAsRead()
		{
			LockReadWrite(false);
		}

		private void LockReadWriteAsWrite()
		{
			LockReadWrite(true);
		}

		private void UnlockReadWriteAsRead()
		{
			UnlockReadWrite(false);
		}

		private void UnlockReadWriteAsWrite()
		{
			UnlockReadWrite(true);
		}

		/// <summary>
		/// A timeout of -1 waits indefinitely. The lock is static, so all instances share it.
		/// </summary>
		private void LockReadWrite(bool isWriteLock)
		{
			if (isWriteLock)
			{
				readWriteLocker.AcquireWriterLock(-1);
			}
			else
			{
				readWriteLocker.AcquireReaderLock(-1);
			}
		}

		private void UnlockReadWrite(bool isWriteLock)
		{
			if (isWriteLock)
			{
				readWriteLocker.ReleaseWriterLock();
			}
			else
			{
				readWriteLocker.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Tries to find a matching item in the EntityLinkCache. If none can be found,
		/// the NHibernate session is used to load the entity from the SQLite storage.
		/// </summary>
		/// <param name="cacheableObject">The cacheable Object.</param>
		/// <param name="createIfNotExists">if set to <c>true</c> [create if not exists].</param>
		/// <param name="tryToFindWithNonEmptyCrmIdInAllDatabases">if set to <c>true</c> The EntityLink will be tried to find with non empty CrmId in all databases</param>
		/// <returns></returns>
		private CacheableObject LoadCachedEntity(CacheableObject cacheableObject, bool createIfNotExists, bool tryToFindWithNonEmptyCrmIdInAllDatabases)
		{
			CacheableObject objectFromCache = null;

			lock (loadCachedEntityLocker)
			{
				// A session already attached to the object and open is reused and left open;
				// otherwise a private session is opened and disposed here.
				var session = cacheableObject.GetAttachedSession<ISession>();
				var isExternalSessionUsed = (session != null) && session.IsOpen;

				if (!isExternalSessionUsed)
				{
					session = GetSession();
				}

				Entity entityFromCache = null;
				Entity entity = null;
				var doSaveCachedEntity = false;
				var shouldGetNewStoreFromCache = false;

				try
				{
					LockReadWriteAsRead();

					try
					{
						objectFromCache = ReadFromCache(session, tryToFindWithNonEmptyCrmIdInAllDatabases, cacheableObject,
							createIfNotExists, out doSaveCachedEntity, out shouldGetNewStoreFromCache, out entityFromCache, out entity);
					}
					finally
					{
						UnlockReadWriteAsRead();
					}

					WriteToCache(session, tryToFindWithNonEmptyCrmIdInAllDatabases, doSaveCachedEntity,
						shouldGetNewStoreFromCache, entityFromCache, entity, objectFromCache);
				}
				finally
				{
					if (!isExternalSessionUsed)
					{
						DisposeSession(session);
					}
				}

				// The result is attached to the caller's session so later saves of it go through
				// that session.
				if (objectFromCache != null)
					objectFromCache.AttachToSessionFromCacheableObject(cacheableObject);
			}
			return objectFromCache;
		}

		/// <summary>
		/// Saves only when ReadFromCache flagged a change or the loaded object had to be
		/// invalidated; the cross-database contact search only reads and never writes.
		/// </summary>
		private void WriteToCache(ISession session, bool tryToFindWithNonEmptyCrmIdInAllDatabases, bool doSaveCachedEntity, bool shouldGetNewStoreFromCache, 
			Entity entityFromCache, Entity entity, CacheableObject cacheableObjectFromCache)
		{
			if (doSaveCachedEntity || InvalidateEntityIfItDoesNotCorrelateToSettings(cacheableObjectFromCache))
			{
				if (tryToFindWithNonEmptyCrmIdInAllDatabases)
					return;

				// The store taken from the Outlook item may not be cached yet; it is saved first
				// so the entity references a persisted Store row.
				if (shouldGetNewStoreFromCache)
				{
					// Ensure Store exists in cache
					var store = GetStore(session, entityFromCache.Store);
					if (store == null)
					{
						entityFromCache.Store.AttachToSession(session);
						SaveEntity(entityFromCache.Store);
						store = GetStore(session, entity.Store);
					}
					entityFromCache.Store = store;
				}

				cacheableObjectFromCache.AttachToSession(session);
				SaveEntity(cacheableObjectFromCache);
			}
		}

		/// <summary>
		/// Determines how to use the AttachedSession from an EntityLink and the session argument as well as determine what
		/// kind the cached object was and call the correct restore method.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="tryToFindWithNonEmptyCrmIdInAllDatabases">If true the Contact with non Empty crm Id will be tried to find in Cache data base</param>
		/// <param name="cacheableObject">The cacheable Object.</param>
		/// <param name="createIfNotExists">if set to <c>true</c> [create if not exists].</param>
		/// <param name="doSaveCachedEntity">Becomes <c>true</c> if the entity needs to have its cache updated</param>
		/// <param name="shouldGetNewStoreFromCache">Becomes <c>true</c> if the Store needs updating</param>
		/// <param name="entityFromCache">the entity stored in SQLite</param>
		/// <param name="entity">the entity returned from Outlook</param>
		/// <returns></returns>
		private CacheableObject ReadFromCache(ISession session, bool tryToFindWithNonEmptyCrmIdInAllDatabases, CacheableObject cacheableObject, 
			bool createIfNotExists, out bool doSaveCachedEntity, out bool shouldGetNewStoreFromCache, out Entity entityFromCache, out Entity entity)
		{
			CacheableObject objectFromCache = null;

			entityFromCache = null;
			entity = null;
			doSaveCachedEntity = false;
			shouldGetNewStoreFromCache = false;

			loadStopwatch.Start();

			InvalidateEntityIfItDoesNotCorrelateToSettings(cacheableObject);

			// The in-memory link cache is consulted first; only on a miss does a database query
			// run.
			var entityLink = TryGetEntityLinkByStoreIdAndEntryIdFromCache(cacheableObject);
			var objectFromCacheDescription = cacheableObject.ToString();

			if (entityLink == null)
			{
				objectFromCache = GetCacheableObjectFromCache(session, cacheableObject,
					tryToFindWithNonEmptyCrmIdInAllDatabases, objectFromCacheDescription);
			}
			else
			{
				log.Debug(string.Format("LoadCachedEntity. EntityLink for '{0}' is found.", objectFromCacheDescription));
                // On a link-cache hit the caller's object itself becomes the result, taking Id,
                // CachedDate and SyncDate from the link.
                UpdateCacheableObjectByEntityLink(cacheableObject, entityLink);
				if (InvalidateEntityIfItDoesNotCorrelateToSettings(cacheableObject))
					doSaveCachedEntity = true;
				objectFromCache = cacheableObject;
			}

			loadStopwatch.Stop();

			if ((objectFromCache != null) && (cacheableObject is Entity))
			{
				entityFromCache = (objectFromCache as Entity);
				entity = (cacheableObject as Entity);

				if (entity.CanBeLoadedFromOutlook)
				{
					if ((!entityFromCache.CanBeLoadedFromOutlook)
						|| ((entityFromCache.EntryId != entity.EntryId) &&
						    ((entityFromCache.Store != null) && (entity.Store != null) || (entityFromCache.Store.EntryId != entity.Store.EntryId))))
					{
						log.Debug(
							string.Format(
								"LoadCachedEntity. Outlook EntryId/Store.EntryId for '{0}' were changed. We will update the cache.",
								objectFromCacheDescription));
						entityFromCache.EntryId = entity.EntryId;
						entityFromCache.Store = entity.Store;
						shouldGetNewStoreFromCache = true;
						doSaveCachedEntity = true;
					}
				}
				// Dates are compared as strings first so values differing only below the string's
				// precision do not trigger a save; only a newer date from Outlook is copied.
				if ((entityFromCache != cacheableObject) && (entityFromCache.ModifiedDate.ToString() != entity.ModifiedDate.ToString()) &&
				    (entity.ModifiedDate > entityFromCache.ModifiedDate))
				{
					log.Debug(string.Format("LoadCachedEntity. ModifiedDate for '{0}' was changed from '{1}' to '{2}'. We will update the cache.",
						objectFromCacheDescription, entityFromCache.ModifiedDate, entity.ModifiedDate));
					entityFromCache.ModifiedDate = entity.ModifiedDate;
					doSaveCachedEntity = true;
				}
				// A differing CrmId marks the entity for saving only when both ids are set, belong
				// to the same database and the entity was not just invalidated.
				if (!string.IsNullOrEmpty(entity.CrmId) && !string.IsNullOrEmpty(entityFromCache.CrmId) && (entity.CrmId != entityFromCache.CrmId) &&
				    (entity.DatabaseGuid == entityFromCache.DatabaseGuid) && !entity.IsInvalidatedCRMDataInCache)
				{
					log.Debug(string.Format("LoadCachedEntity. CrmId for '{0}' was changed from '{1}' to '{2}'. We will update the cache.", 
						objectFromCacheDescription, entityFromCache.CrmId, entity.CrmId));
					doSaveCachedEntity = true;
				}
			}
			else if ((objectFromCache == null) && createIfNotExists)
			{
				doSaveCachedEntity = true;
				objectFromCache = cacheableObject;
			}
			return objectFromCache;
		}

		/// <summary>
		/// Dispatches on runtime type; an unsupported type throws instead of returning null.
		/// </summary>
		private CacheableObject GetCacheableObjectFromCache(ISession session, CacheableObject cacheableObject, bool tryToFindWithNonEmptyCrmIdInAllDatabases, string entityDescription)
		{
			CacheableObject objectFromCache = null;
			// Load the appropriate types out of SQLite
			if (cacheableObject is Contact)
			{
				objectFromCache = GetContact(session, cacheableObject as Contact, tryToFindWithNonEmptyCrmIdInAllDatabases);
			}
			else if (cacheableObject is Email)
			{
				objectFromCache = GetEmail(session, cacheableObject as Email);
			}
			else if (cacheableObject is Meeting)
			{
				objectFromCache = GetMeeting(session, cacheableObject as Meeting);
			}
			else if (cacheableObject is Store)
			{
				objectFromCache = GetStore(session, cacheableObject as Store);
			}
			else if (cacheableObject is EmailAddress)
			{
				objectFromCache = GetEmailAddress(session, cacheableObject as EmailAddress);
			}
			else if (cacheableObject is EmailAddressEntry)
			{
				objectFromCache = GetEmailAddressEntry(session, cacheableObject as EmailAddressEntry);
			}
			else
			{
				throw new Exception(string.Format("Cache for the type '{0}' is not supported", cacheableObject.GetType()));
			}

			if (objectFromCache != null)
			{
				log.Debug(string.Format("LoadCachedEntity. '{0}' is found and loaded from cache.", entityDescription));
			}
			else
			{
				log.Debug(string.Format("LoadCachedEntity. '{0}' is not found in cache.", entityDescription));
			}
			return objectFromCache;
		}

		private void UpdateCacheableObjectByEntityLink(CacheableObject cacheableObject, EntityLink cachedEntityLink)
		{
			cacheableObject.Id = cachedEntityLink.Id;
			cacheableObject.CachedDate = cachedEntityLink.CachedDate;
			if (cacheableObject is Entity)
			{
				(cacheableObject as Entity).SyncDate = cachedEntityLink.SyncDate;
			}
		}

		/// <summary>
		/// Failures are logged and swallowed here, so callers cannot tell a failed save from a
		/// successful one.
		/// </summary>
		private void SaveEntity(CacheableObject cacheableObject)
		{
			saveStopwatch.Start();
			log.DebugFormat("Caching {0} '{1}'...", cacheableObject.GetType().Name, cacheableObject);
			try
			{
				var session = cacheableObject.GetAttachedSession<ISession>();
				ExecuteSessionAction(session, session2 =>
				                          {
				                          	try
				                          	{
				                          		var entity = cacheableObject as Entity;
				                          		if (entity != null && entity.IsInvalidatedCRMDataInCache)
				                          		{
				                          			entity.IsInvalidatedCRMDataInCache = true;
				                          		}
				                          		// Id 0 marks a new row; after SaveOrUpdate the
				                          		// generated Id is assigned to the object.
				                          		var isNew = (cacheableObject.Id == 0);
				                          		var objectDescription = string.Format("[{0}] ({1}, DatabaseGuid = '{3}', CrmId = '{4}') '{2}'",
				                          		                           cacheableObject.GetType().Name,
				                          		                           isNew ? "id = NULL" : "id = " + cacheableObject.Id,
				                          		                           cacheableObject,
				                          		                           entity != null ? entity.DatabaseGuid : "",
				                          		                           entity != null ? entity.CrmId : "");
				                          		log.DebugFormat("{0} {1}", cacheableObject.Id == 0 ? "INSERT" : "UPDATE", objectDescription);
				                          		var saved = SaveOrUpdate(session2, cacheableObject);
				                          		if ((saved & isNew))
				                          		{
				                          			log.DebugFormat("INSERTED id = {0}", cacheableObject.Id);
				                          		}
				                          	}
				                          	catch
				                          	{
				                          		throw;
				                          	}
				                          });
				log.Debug("Cached.");
			}
			catch (Exception ex)
			{
				log.Debug(string.Format("Failed to cache {0}. {1}", cacheableObject, ex.Message));
			}
			saveStopwatch.Stop();
		}

		/// <summary>
		/// Determines the Store.EntryId (shortened) from the cachable Object, and attempts to get the cached object.
		/// </summary>
		/// <param name="cachableObject">The cachable Object.</param>
		/// <returns>The cached object, if it can be found</returns>
		private EntityLink TryGetEntityLinkByStoreIdAndEntryIdFromCache(CacheableObject cachableObject)
		{
			EntityLink result = null;
			if (cachableObject is Entity)
			{
				var entity = (cachableObject as Entity);
				if ((entity.Id > 0) || (entity.Store == null) || (entity.Store.EntryId.IsEmpty()) || (entity.EntryId.IsEmpty()))
				{
					return result;
				}
				// Only the first cache registered for the exact runtime type is used.
				var entityLinkCache =
					entityLinkCaches.Where(
						cache => cache.GetSupportedType() == entity.GetType()).FirstOrDefault();
				if(entityLinkCache != null)
					result = entityLinkCache.GetEntityLinkByStoreEntryIdAndEntryId(entity.Store.EntryId, entity.EntryId);
			}
			return result;
		}

		/// <summary>
		/// Gets the EntityLinks for a list of EntryIds, or a list of CrmIds.
		/// Generic Type argument T defines the type of EntityLink which will be returned.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="databaseGuid"></param>
		/// <param name="entryIds"></param>
		/// <param name="crmKeys"></param>
		/// <returns></returns>
		private IList<EntityLink> GetEntityLinksForEntryIdsOrCrmIds<T>(string databaseGuid, string[] entryIds, CrmKey[] crmKeys)
			where T : Entity
		{
			bool byEntryId = (entryIds != null);
			object[] ids;
			if (byEntryId)
				ids = entryIds.Where(ent => !ent.IsEmpty()).ToArray();
			else
				ids = crmKeys.Where(ent => !ent.IsEmpty() && IsEntityCorrelatedToSettings(ent.CrmId)).ToArray();
			// Empty input returns an empty array without opening a session or taking the read
			// lock.
			if ((ids == null) || (ids.Length == 0))
				return new EntityLink[] { };
			ISession session = null;
			try
			{
				LockReadWriteAsRead();

				session = GetSession();
				var entityLinks = new List<EntityLink>();
				// Each pass takes the next stepForConditions ids; results of all chunks accumulate
				// in entityLinks.
				for (int i = 0; i < ids.Length; i += stepForConditions)
				{
					string[] entryIdsSegment = null;
					CrmKey[] crmKeysSegment = null;
					if (byEntryId)
					{
						entryIdsSegment = ids.Skip(i).Take(stepForConditions).Select(id => id as string).ToArray();
					}
					else
					{
						crmKeysSegment = ids.Skip(i).Take(stepForConditions).Select(id => id as CrmKey).ToArray();
					}
					this.GetEntityLinksForIds<T>(databaseGuid, session, entryIdsSegment, crmKeysSegment, entityLinks);
				}
				return entityLinks;
			}
			finally
			{
				DisposeSession(session);
				UnlockReadWriteAsRead();
			}
		}

		private void GetEntityLinksForIds<T>(string databaseGuid, ISession session, string[] entryIds, CrmKey[] crmKeys,
			List<EntityLink> resultContainer) where T : Entity
		{
			if (((entryIds == null) || (entryIds.Length == 0)) && ((crmKeys == null) || (crmKeys.Length == 0)))
				return;

			var criteria = session.CreateCriteria<T>();
			var crmIdColumn = Projections.Property("CrmId");
			var databaseGuidColumn = Projections.Property("DatabaseGuid");
			if ((entryIds != null) && (entryIds.Length > 0))
			{
				// A null databaseGuid matches rows whose DatabaseGuid IS NULL, since SQL equality
				// with NULL never matches.
				criteria.Add(Restrictions.And(databaseGuid == null ? Restrictions.IsNull(databaseGuidColumn) : Restrictions.Eq(databaseGuidColumn, databaseGuid), Restrictions.In("EntryId", entryIds)));
			}
			else
			{
				criteria.Add(Restrictions.And(databaseGuid == null ? Restrictions.IsNull(databaseGuidColumn) : Restrictions.Eq(databaseGuidColumn, databaseGuid), Restrictions.In("CrmId", crmKeys.Select(k => k.CrmId).ToArray())));
			}
			
			var projectionList = Projections.ProjectionList();
			projectionList.Add(Projections.Property("Id"), "Id");
			projectionList.Add(crmIdColumn, "CrmId");
			projectionList.Add(databaseGuidColumn, "DatabaseGuid");
			projectionList.Add(Projections.Property("EntryId"), "EntryId");
			projectionList.Add(Projections.Property("CachedDate"), "CachedDate");
			projectionList.Add(Projections.Property("SyncDate"), "SyncDate");
			projectionList.Add(Projections.Property("Store"), "Store");
			projectionList.Add(Projections.Property("ModifiedDate"), "ModifiedDate");
			criteria.SetProjection(projectionList);

			// The aliases above must match EntityLink property names exactly, because AliasToBean
			// assigns results by name.
			var resultTransformer = Transformers.AliasToBean<EntityLink>();
			var entityLinksPortion = criteria.SetResultTransformer(resultTransformer).List<EntityLink>();
			resultContainer.AddRange(entityLinksPortion);
		}

		/// <summary>
		/// Clears a CrmId belonging to another CRM server and sets SyncDate far in the past so the
		/// item is synced again; returns true when the link was changed.
		/// </summary>
		private bool InvalidateEntityIfItDoesNotCorrelateToSettings(EntityLink entity)
		{
			bool isInvalidated = false;
			if (entity != null)
			{
				if (!IsEntityCorrelatedToSettings(entity.CrmId))
				{
					entity.CrmId = null;
					entity.SyncDate = new DateTime(1980, 4, 13); // To re-sync with CRM
					entity.IsInvalidatedCRMDataInCache = true;
					isInvalidated = true;
				}
			}
			return isInvalidated;
		}

		/// <summary>
		/// Same rule as the EntityLink overload, applied to an entity; non-entities are never
		/// changed and return false.
		/// </summary>
		private bool InvalidateEntityIfItDoesNotCorrelateToSettings(CacheableObject cacheableObject)
		{
			bool isInvalidated = false;
			if (cacheableObject is Entity)
			{
				var entity = (cacheableObject as Entity);
				if (entity != null)
				{
					if (!IsEntityCorrelatedToSettings(entity.CrmId))
					{
						entity.CrmId = null;
						entity.SyncDate = new DateTime(1980, 4, 13); // To re-sync with CRM
						entity.IsInvalidatedCRMDataInCache = true;
						isInvalidated = true;
					}
				}
			}
			return isInvalidated;
		}

		private bool IsEntityCorrelatedToSettings(string crmId)
		{
			bool result = true;
			if (!crmId.IsEmpty())
			{
				string baseUrl = SettingsProvider.GetSettings().CrmServerUrl;
				result = crmId.StartsWith(string.Format("{0}api", baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"),
					StringComparison.InvariantCultureIgnoreCase);
			}
			return result;
		}

		/// <summary>
		/// Tries to create a session to the data store.
		/// </summary>
		/// <returns>An active open session</returns>
		private ISession GetSession()
		{
			// FlushMode.Never means changes reach the file only on an explicit Flush or a
			// transaction commit; DisposeSession flushes before disposing.
			ISession session = sessionFactory.OpenSession();
			session.FlushMode = FlushMode.Never;

			return session;
		}

		private IStatelessSession GetStatelessSession()
		{
			return sessionFactory.OpenStatelessSession();
		}

		private void DisposeStatelessSession(IStatelessSession session)
		{
			try
			{
				if (session != null)
					session.Dispose();
			}
			catch (Exception ex)
			{
				log.Debug("Failed to flush STATELESS session. " + ex.Message);
			}
		}

		/// <summary>
		/// Flush and Dispose are each guarded so a flush error still leads to the session being
		/// disposed; errors are only logged.
		/// </summary>
		private void DisposeSession(ISession session)
		{
			try
			{
				if (session != null)
					session.Flush();
			}
			catch (Exception ex)
			{
				log.Debug("Failed to flush session. " + ex.Message);
			}
			finally
			{
				try
				{
					session.Dispose();
				}
				catch (Exception ex)
				{
					log.Debug("Failed to dispose session. " + ex.Message);
				}
			}
			session = null;
		}

		/// <summary>
		/// Every action runs under the write lock in its own transaction; on failure the
		/// transaction is rolled back and the exception is logged, not rethrown.
		/// </summary>
		private void ExecuteSessionAction(ISession externalSession, Action<ISession> sessionAction)
		{
			var isExternalSessionUsed = (externalSession != null) && externalSession.IsOpen;
			var session = !isExternalSessionUsed ? GetSession() : externalSession;
			try
			{
				LockReadWriteAsWrite();
				var transaction = session.BeginTransaction();

				try
				{
					sessionAction.Invoke(session);

					if (transaction != null)
						transaction.Commit();
				}
				catch (Exception ex)
				{
					log.Debug("Cache fault." + ex.Message);

					if (transaction != null)
					{
						try
						{
							transaction.Rollback();
						}
						catch
						{
						}
					}
				}
				finally
				{
					if (transaction != null)
					{
						try
						{
							transaction.Dispose();
						}
						catch
						{
						}
					}
				}
			}
			finally
			{
				// An external session stays open for its owner; only a session opened here is
				// flushed and disposed.
				if (!isExternalSessionUsed)
				{
					DisposeSession(session);
				}
				UnlockReadWriteAsWrite();
			}
		}

		private EmailAddress GetEmailAddress(ISession session, EmailAddress emailAddress)
		{
			var objFromCache = session.Query<EmailAddress>()
				.Where(ea => (ea.EmailAddressEntry.Email.ToLower() == emailAddress.EmailAddressEntry.Email.ToLower()) && (ea.Contact.Id == emailAddress.Contact.Id))
				.OrderByDescending(ea => ea.EmailAddressEntry.Id)
				.FirstOrDefault();
			return objFromCache;
		}

		private EmailAddressEntry GetEmailAddressEntry(ISession session, EmailAddressEntry emailAddressEntry)
		{
			// Matches by Id when non-zero, else by email ignoring case; the newest row wins.
			var objFromCache = session.Query<EmailAddressEntry>()
				.Where(e => ((emailAddressEntry.Id != 0) && (e.Id == emailAddressEntry.Id)) || (e.Email.ToLower() == emailAddressEntry.Email.ToLower()))
				.OrderByDescending(s => s.Id)
				.FirstOrDefault();
			return objFromCache;
		}

		private Store GetStore(ISession session, Store store)
		{
			// Matches by Id when set, else by store EntryId; the newest row wins.
			var cachedStore = session.Query<Store>()
				.Where(s => ((store.Id != 0) && (s.Id == store.Id)) || (s.EntryId == store.EntryId))
				.OrderByDescending(s => s.Id)
				.FirstOrDefault();
			return cachedStore;
		}

		/// <summary>
		/// Lookup order: by Id, then by CrmId or Outlook EntryId, then by email address. In the
		/// cross-database search a match without a CrmId does not end the search.
		/// </summary>
		private Contact GetContact(ISession session, Contact contact, bool tryToFindWithNonEmptyCrmIdInAllDatabases)
		{
			Contact cachedContact = null;
			if (contact.Id != 0)
			{
				cachedContact = GetContactById(session, contact);

				if ((cachedContact != null) && !tryToFindWithNonEmptyCrmIdInAllDatabases)
					return cachedContact;
			}

			cachedContact = GetContactByCrmIDOrByOutlookEntryId(session, contact, tryToFindWithNonEmptyCrmIdInAllDatabases);

			if (cachedContact != null)
			{
				if (!tryToFindWithNonEmptyCrmIdInAllDatabases || !string.IsNullOrEmpty(cachedContact.CrmId))
					return cachedContact;
			}

			if (contact.EmailAddressesEntries.Count > 0)
			{
				cachedContact = GetContactByEmailAddress(session, contact, tryToFindWithNonEmptyCrmIdInAllDatabases);
			}

			if (cachedContact == null)
			{
				log.DebugFormat("Contact '{0}' is not found in cache.", contact);
			}

			return cachedContact;
		}

		private Contact GetContactById(ISession session, Contact contact)
		{
			log.DebugFormat("Loading contact '{0}' by Id ('{1}') from cache...", contact, contact.Id);
			return session.Get<Contact>(contact.Id);
		}

		private Contact GetContactByCrmIDOrByOutlookEntryId(ISession session, Contact contact, bool tryToFindWithNonEmptyCrmIdInAllDatabases)
		{
			var contactDescription = contact.ToString();
			log.DebugFormat("Loading contact '{0}' by CrmId or by EntryId/Store.EntryId from cache...", contactDescription);

			// With neither CrmId nor EntryId there is nothing to match on here, so the email
			// lookup decides.
			if (string.IsNullOrEmpty(contact.CrmId) && string.IsNullOrEmpty(contact.EntryId))
			{
				log.DebugFormat("Contact '{0}' with empty CrmId and EntryId, so, we will search the contact by email and name further",
					contactDescription);
				return null;
			}
			var storeEntryId = contact.Store != null ? contact.Store.EntryId : null;
			var contacts = session.Query<Contact>()
				.Where(
					c =>
						(
							(c.DatabaseGuid == contact.DatabaseGuid)
							||
							(tryToFindWithNonEmptyCrmIdInAllDatabases == true)
						)
						&&
						(
							((contact.CrmId != null) && (c.CrmId == contact.CrmId))
							||
							(
								(contact.EntryId != null) && (c.EntryId == contact.EntryId) &&
								(c.Store.EntryId == storeEntryId)
							)
						)
				)
				.OrderByDescending(c => c.CrmId)
				.ToArray();

			Contact cachedContact = null;
			// With several matches and no CrmId on the input, no contact is chosen here.
			if (contacts.Length > 0)
			{
				if (contacts.Length == 1)
				{
					cachedContact = contacts.First();
				}
				// potentially trying to load different(but duplicate) contacts - some desktop contact, some - sync contact, prefer loading sync contact
				else if (!string.IsNullOrEmpty(contact.CrmId))
				{
					// Prefers a contact matching CrmId and EntryId together; otherwise the first,
					// which has the highest CrmId because of the ordering.
					var syncContact = contacts.Where(c => ((c.DatabaseGuid == contact.DatabaseGuid) || tryToFindWithNonEmptyCrmIdInAllDatabases)
						&&
						((contact.CrmId != null) && (c.CrmId == contact.CrmId) &&
								((contact.EntryId != null) && (c.EntryId == contact.EntryId) &&
								 (c.Store.EntryId == storeEntryId)))).FirstOrDefault();
					if (syncContact != null)
						cachedContact = syncContact;
					else
						cachedContact = contacts.First();
				}
			}

			return cachedContact;
		}

		private Contact GetContactByEmailAddress(ISession session, Contact contact, bool tryToFindWithNonEmptyCrmIdInAllDatabases)
		{
			log.DebugFormat("Loading contact '{0}' by Email from cache...", contact);
			Contact result = null;

			// Emails are lowered on both sides so matching ignores case; an entry with a null
			// Email throws here.
			var lowerCaseEmails = contact.EmailAddressesEntries
				.Select(e=>e.Email.ToLower()).ToList() ;

			try
			{
				var firstEmailQuery = session.Query<EmailAddress>().Where(e => lowerCaseEmails.Contains(e.EmailAddressEntry.Email.ToLower())
					&&
					((e.Contact.DatabaseGuid == contact.DatabaseGuid) || ((e.Contact.DatabaseGuid == null) && (contact.DatabaseGuid == null) ||
					 (tryToFindWithNonEmptyCrmIdInAllDatabases == true))));

				var contacts1 = firstEmailQuery
					.Select(e => e.Contact).OrderByDescending(c => c.CrmId).ToArray();

				var contacts2 = session.Query<ContactEmailAddress>().Where(cea => lowerCaseEmails.Contains(cea.EmailAddressEntry.Email.ToLower())
					&&
					((cea.Contact.DatabaseGuid == contact.DatabaseGuid) || ((cea.Contact.DatabaseGuid == null) && (contact.DatabaseGuid == null) ||
					(tryToFindWithNonEmptyCrmIdInAllDatabases == true))))
					.Select(e => e.Contact).OrderByDescending(c => c.CrmId).ToArray();

				// Contacts from EmailAddress and ContactEmailAddress links are merged; Union
				// removes repeated references to the same object.
				var contacts = contacts1.Union(contacts2).OrderByDescending(c => c.CrmId).ToArray();

				if (contacts.Length > 0)
				{
					// When the input has a CrmId that none of the matches carries, the first match
					// is taken without comparing names.
					if (contacts.Any(c => c.CrmId.SameText(contact.CrmId)) || contact.CrmId.IsEmpty())
					{
						// Candidates must have a CrmId and match either both first and last name
						// or a non-empty company name, ignoring case.
						var contactsToAnalyze = contacts.Where(
							c =>
								!string.IsNullOrEmpty(c.CrmId) && ((!contact.LastName.IsEmpty() || !contact.FirstName.IsEmpty()) &&
								 (c.FirstName.SameText(contact.FirstName) && c.LastName.SameText(contact.LastName)) || !contact.CompanyName.IsEmpty() && !c.CompanyName.IsEmpty() && c.CompanyName.SameText(contact.CompanyName))).ToArray();

						var contactsToChooseFrom = contactsToAnalyze.Length > 0 && contact.CrmId.IsEmpty()  || !contact.CompanyName.IsEmpty()
							? contactsToAnalyze
							: contacts;

						result = contactsToChooseFrom.Length > 0 ? contactsToChooseFrom[0] : null;
						if((result != null) && (!string.IsNullOrEmpty(result.CrmId)))
						{
							// try to select connected contact if more than one is available (i.e. consider colleges to be more relevant then friends)
							var connectedContact = contactsToChooseFrom.Where(c => c.IsEmployee).FirstOrDefault();
							if (connectedContact != null)
								result = connectedContact;
						}
					}
					else
					{
						result = contacts[0];
					}
				}
			}
			catch (InvalidOperationException ex)
			{
				var message = string.Format("There are more than one contact in cache with the same email address ({0}).",
					string.Join(" or ", lowerCaseEmails));
				log.Error(message, ex);
				throw new Exception(message);
			}
			return result;
		}

		private Email GetEmail(ISession session, Email email)
		{
			log.Debug("Loading email from cache...");

			// Lookup by Id is tried first; if it throws, the query by CrmId, EntryId or IMAP
			// message id is used.
			if (email.Id != 0)
			{
				try
				{
					return session.Get<Email>(email.Id);
				}
				catch
				{
				}
			}

			var storeEntryId = email.Store != null
				? email.Store.EntryId
				: null;
			// Matches only within the same DatabaseGuid; among several matches the highest CrmId
			// wins.
			var cachedEmail = session.Query<Email>()
				.Where(
					e =>
						(
							(e.DatabaseGuid == email.DatabaseGuid)
							&&
							(
								((email.CrmId != null) && (e.CrmId == email.CrmId))
								||
								(
									(email.EntryId != null) && (e.EntryId == email.EntryId) &&
									(e.Store.EntryId == storeEntryId)
								)
								||
								((email.ImapMessageId != null) && (email.ImapMessageId != string.Empty) &&
								 (e.ImapMessageId == email.ImapMessageId))
							)
						)
				)
				.OrderByDescending(e => e.CrmId)
				.FirstOrDefault();
			return cachedEmail;
		}

		private Meeting GetMeeting(ISession session, Meeting meeting)
		{
			log.Debug("Loading appointment from cache...");

			if (meeting.Id != 0)
			{
				try
				{
					return session.Get<Meeting>(meeting.Id);
				}
				catch
				{
				}
			}

			var storeEntryId = meeting.Store != null
				? meeting.Store.EntryId
				: null;
			// Besides CrmId and EntryId, a meeting matches on subject, start, end and recurrence;
			// recurring ones must also share occurrence start and duration.
			var cachedMeeting = session.Query<Meeting>()
				.Where(m => m.DatabaseGuid == meeting.DatabaseGuid
				            &&
				            (
				            	((meeting.CrmId != null) && (m.CrmId == meeting.CrmId))
				            	||
				            	((meeting.EntryId != null) && (m.EntryId == meeting.EntryId) && (m.Store.EntryId == storeEntryId))
				            	||
				            	((m.Subject == meeting.Subject) && (m.DateStart == meeting.DateStart) && (m.DateEnd == meeting.DateEnd) &&
				            	 (m.IsRecurring == meeting.IsRecurring) && (!m.IsRecurring || ((m.OccurrenceStartTime == meeting.OccurrenceStartTime) &&
				            	                                                               (m.OccurrenceDuration == meeting.OccurrenceDuration))))
				            )
				)
				.OrderByDescending(m => m.CrmId)
				.FirstOrDefault();
			return cachedMeeting;
		}

		/// <summary>
		/// CachedDate is set to local time just before saving; the events fire only for contacts
		/// and emails whose CrmId is set.
		/// </summary>
		private bool SaveOrUpdate(ISession session, CacheableObject cacheableObject)
		{
			bool isSaved = false;
			try
			{
				if (IsCorrectObjectForSaving(cacheableObject))
				{
					cacheableObject.CachedDate = DateTime.Now;
					session.SaveOrUpdate(cacheableObject);
					isSaved = true;

					if (cacheableObject is Contact)
					{
						if (!((cacheableObject as Contact).CrmId.IsEmpty()) && (SavedContactWithFilledCrmID != null))
						{
							SavedContactWithFilledCrmID(cacheableObject as Contact);
						}
					}
					else if (cacheableObject is Email)
					{
						if (!((cacheableObject as Email).CrmId.IsEmpty()) && (SavedEmailWithFilledCrmID != null))
						{
							SavedEmailWithFilledCrmID(cacheableObject as Email);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return isSaved;
		}

		/// <summary>
		/// A contact without any email entries and without an EntryId, or an email without a
		/// sender, is not saved and SaveOrUpdate returns false.
		/// </summary>
		private bool IsCorrectObjectForSaving(CacheableObject cacheableObject)
		{
			bool result = true;
			if (cacheableObject is Contact)
			{
				var contact = cacheableObject as Contact;
				if ((contact.EmailAddressesEntries.Count == 0) && contact.EntryId.IsEmpty())
				{
					result = false;
				}
			}
			else if (cacheableObject is Email)
			{
				var email = cacheableObject as Email;
				if (email.Sender == null)
				{
					log.DebugFormat("Email ('{0}', id = '{1}', EntryID = '{2}') cannot be cached, because it does not have a sender", email.Subject, email.Id, email.EntryId);
					result = false;
				}
			}
			return result;
		}
	}
}
