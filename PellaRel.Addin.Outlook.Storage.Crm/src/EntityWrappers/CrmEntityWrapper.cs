/*
 * Wraps an Outlook-side entity so it can be found, loaded and saved through a CRM data service,
 * and keeps the OutlookSync record that links the entity's OutlookKey and the current user to its
 * CRM URI. Find resolves the CRM URI; GetData calls Find and then loads raw data with a query that
 * a subclass supplies. SaveData maps the pending values to source field names, posts or patches
 * them, and then refreshes the sync record, deleting it when the entity is flagged deleted. All
 * instances share two static stores: a metadata cache keyed by source name, and a per-database
 * marker that lets the employee recheck run once under a lock. Static helpers convert dates
 * between local time and service time, but only in the web version.
 */
namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using log4net;
	using PellaRel.Addin.Outlook.Common;
	using PellaRel.Addin.Outlook.Common.Dynamic;
	using PellaRel.Addin.Outlook.Common.Entities;
	using PellaRel.Addin.Outlook.Common.Sync;
	using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
	using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
	using PellaRel.Addin.Outlook.Storage.Crm.Cache;
	using PellaRel.Addin.Outlook.Storage.Crm.Meta;
	using PellaRel.DataService.Meta.Model.Elements;
	using Utils = PellaRel.Common.Utils;

	/// <summary>
	/// Обертка над объектом сущности из CRM.
	/// </summary>
	public abstract class CrmEntityWrapper
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Keyed by SourceName alone, so metadata fetched for one database is reused for a source
		/// of the same name in every database.
		/// </summary>
		private static ConcurrentDictionary<string, MappedMetadataSource> metadataCache = new ConcurrentDictionary<string, MappedMetadataSource>();

		/// <summary>
		/// Holds the databases already processed by RecheckEmployees, with a null guid stored as an
		/// empty string. Entries are only ever added, so each database is rechecked once per
		/// process.
		/// </summary>
		private static Dictionary<string, DateTime> updatedEmployees = new Dictionary<string, DateTime>();
		/// <summary>
		/// Serializes the whole employee recheck, including its network call, and guards
		/// updatedEmployees.
		/// </summary>
		private static object employeesUpdaterLocker = false;

		#region Fields

		protected readonly IDataServiceClient dataServiceClient;
		protected readonly IDictionaryCache dictionaryCache;
		protected readonly CountryCache countryCache;
		protected OutlookDefaultsOptions outlookDefaultsOptions { get; private set; }

		protected ICacheStorage cacheStorage { get; private set; }

		#endregion

		#region Properties

		protected abstract string SourceName { get; }

		protected abstract Entity Entity { get; }

		/// <summary>
		/// Maps editor field names to keys in DataForSaveToCrm, and SaveData applies it in reverse.
		/// For example, {"Phone": "MobilePhone"} sends the data key "MobilePhone" as "Phone".
		/// </summary>
		protected virtual IDictionary<string, string> Mapping
		{
			get
			{
				return new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// When false, UpdateSyncInfo returns at once, so neither SaveData nor Delete touches any
		/// OutlookSync record.
		/// </summary>
		protected virtual bool PerformSyncInfoSaving
		{
			get
			{
				return true;
			}
		}

		public IList<SyncIssue> Issues { get; private set; }

		/// <summary>
		/// The factory sets this to its own CreateWrapper, so a wrapper can build wrappers for
		/// other entities.
		/// </summary>
		public Func<Entity, CrmEntityWrapper> InstantiateWrapper { get; set; }

		/// <summary>
		/// When true, SaveData skips the PATCH for an entity that already has a CrmId, but it still
		/// refreshes the sync info.
		/// </summary>
		public bool DoNotUpdate { get; set; }

		#endregion

		/// <summary>
		/// initializes new instance
		/// </summary>
		public CrmEntityWrapper(IDataServiceClient dataServiceClient, ICacheStorage cacheStorage, IDictionaryCache dictionaryCache)
		{
			this.dataServiceClient = dataServiceClient;
			this.cacheStorage = cacheStorage;
			this.dictionaryCache = new DictionaryCache(dataServiceClient);
			this.countryCache = new CountryCache(dataServiceClient);
			outlookDefaultsOptions = new OutlookDefaultsOptions(dataServiceClient);
			
			Issues = new List<SyncIssue>();
		}

		#region Methods

		/// <summary>
		/// The lambda defers building the query until Find has succeeded. BuildGetDataQuery throws
		/// NotSupportedException unless a subclass overrides it.
		/// </summary>
		public bool GetData(bool extended)
		{
			return GetData(() => BuildGetDataQuery(extended));
		}

		public virtual void GetDataToSync()
		{
			GetData(() => BuildGetDataToSyncQuery());
		}

		public virtual bool Find(IEnumerable<string> databasesGuids = null)
		{
			// Runs before any lookup. It does real work only on the first call for each database.
			RecheckEmployees(Entity.DatabaseGuid);
			var checkCrmIdResult = false;
			if (!Utils.IsEmpty(Entity.CrmId)) 
				checkCrmIdResult = CheckCrmId(Entity.CrmId);
			// A CrmId that fails the check is cleared, and the entity is flagged so the cached CRM
			// data counts as stale.
			if (!checkCrmIdResult)
				if (!Utils.IsEmpty(Entity.CrmId))
				{
					Entity.CrmId = null;
					Entity.IsInvalidatedCRMDataInCache = true;
				}
			if (!checkCrmIdResult)
			{
				// Falls back to the current user's OutlookSync record for this OutlookKey. Single
				// quotes are doubled, so O'Brien becomes O''Brien in the filter.
				var dataServiceData = dataServiceClient.GetData<IDictionary<string, string>>(Entity.DatabaseGuid, databasesGuids, "OutlookSync", string.Format("$filter=OutlookKey eq '{0}' and SysUser eq '{1}'&$top=1", EscapeFilterValue(Entity.OutlookKey), EscapeFilterValue(dataServiceClient.UserUri))).FirstOrDefault();
				if (dataServiceData != null)
				{
					// The record's Object field carries the CRM URI of the linked object.
					Entity.CrmId = dataServiceData["Object"];
					checkCrmIdResult = true;
				}
			}
			return checkCrmIdResult;
		}

		/// <summary>
		/// Removes nothing in CRM itself. It only refreshes the sync record, which UpdateSyncInfo
		/// then deletes if IsDeleted is 1.
		/// </summary>
		public void Delete()
		{
			UpdateSyncInfo();
		}

		/// <summary>
		/// Сохраняет данные в CRM.
		/// </summary>
		public virtual bool SaveData()
		{
			var result = false;

			if (Entity == null)
			{
				log.Debug("WARNING: EntityWrapper.SaveData it is trying to save NULL entity");
				return result;
			}
			// If the pending data is not a string-keyed object dictionary, nothing is sent and the
			// method returns false.
			var dataToSync = Entity.DataForSaveToCrm as IDictionary<string, object>;

			if (dataToSync != null)
			{
				Dictionary<string, object> postDataToSync = null;
				var properties = new Dictionary<string, string>();
				try
				{
					// Builds a reverse lookup from source key to editor field name. When two
					// editor fields map to the same key, the first one wins.
					foreach (var editorFieldsProperty in GetSourcePropertiesForEditor())
					{
						var propertyName = Mapping.ContainsKey(editorFieldsProperty.Name) ? Mapping[editorFieldsProperty.Name] : editorFieldsProperty.Name;

						if (!properties.ContainsKey(propertyName))
						{
							properties.Add(propertyName, editorFieldsProperty.Name);
						}
					}
					// Drops empty values but keeps DBNull, which is sent as an explicit null. If
					// two data keys map to the same editor name, ToDictionary throws, and the
					// catch below rethrows the error.
					postDataToSync = dataToSync.Keys
						.Where(k => !Utils.IsEmpty(dataToSync[k]) || dataToSync[k] == DBNull.Value)
						.ToDictionary(
							k => properties.ContainsKey(k) ? properties[k] : k,
							k => dataToSync[k] == DBNull.Value ? null : dataToSync[k]);
					// Keys starting with "@" are sent even when empty, unless the filtered set
					// already holds them.
					foreach (var ds in dataToSync.Where(ds => ds.Key.StartsWith("@")))
					{
						if (!postDataToSync.ContainsKey(ds.Key))
							postDataToSync.Add(ds.Key, ds.Value);
					}
					if (string.IsNullOrEmpty(Entity.CrmId))
					{
						// A POST creates the record, and the returned URI becomes CrmId. The
						// entity is cached only when it already has a local Id and an EntryId.
						Entity.CrmId = dataServiceClient.PostData(Entity.DatabaseGuid, SourceName, postDataToSync);

						if (Entity.Id > 0 && !Utils.IsEmpty(Entity.EntryId))
						{
							SaveToCache();
						}
					}
					else
					{
						if (!DoNotUpdate)
						{
							var oldCrmId = Entity.CrmId;
							// PATCH may return a different URI, and the cache is rewritten only in
							// that case.
							Entity.CrmId = dataServiceClient.PatchData(Entity.DatabaseGuid, Entity.CrmId, postDataToSync);
							if (oldCrmId != Entity.CrmId) SaveToCache();
						}
					}

					// Runs after the CRM write, so the sync record links the final CrmId.
					UpdateSyncInfo();

					result = true;
				}
				catch (Exception ex)
				{
					log.Error("Failed to update crm sync info", ex);

					// On failure DataForSaveToCrm is not cleared, because that line is reached
					// only on success.
					throw new Exception("Failed to update crm sync info", ex);
				}
				Entity.DataForSaveToCrm = null;
			} 
			else
			{
				log.DebugFormat("WARNING: EntityWrapper.SaveData (Entity = '{0}') dataToSync is NULL", Entity);
			}
			return result;
		}

		/// <summary>
		/// Updates sync info and returns its URI.
		/// </summary>
		/// <returns> Sync URI.
		/// </returns>
		public string UpdateOutlookSyncInfo()
		{
			// A SyncId already on the entity means no request is made at all.
			var syncUri = Entity.Get<string>("SyncId");

			if (string.IsNullOrEmpty(syncUri))
			{
				var existingSyncInfos = dataServiceClient.GetData<IDictionary<string, string>>(
					Entity.DatabaseGuid, null, "OutlookSync",
					string.Format("$filter=Object eq '{0}' and SysUser eq '{1}'&$top=1",
					EscapeFilterValue(Entity.CrmId),
					EscapeFilterValue(dataServiceClient.UserUri)));

				if (existingSyncInfos.Count > 0)
				{
					syncUri = existingSyncInfos[0]["$uri"];
				}

				if (string.IsNullOrEmpty(syncUri))
				{
					syncUri = dataServiceClient.PostData(Entity.DatabaseGuid, "OutlookSync", new Dictionary<string, object>
					{
						{ "Object", Entity.CrmId },
						{ "SysUser", dataServiceClient.UserUri },
						{ "OutlookKey", Entity.OutlookKey }
					});
				}
				else
				{
					// The existing record is patched only when Object, SysUser or OutlookKey
					// differ from the entity's current values.
					var hasTheSameData = false;

					if (existingSyncInfos.Count > 0)
					{
						var existingSyncInfo = existingSyncInfos[0];

						hasTheSameData = Utils.SameText(Entity.CrmId, existingSyncInfo["Object"]) &&
						   Utils.SameText(dataServiceClient.UserUri, existingSyncInfo["SysUser"]) &&
						   Utils.SameText(Entity.OutlookKey, existingSyncInfo["OutlookKey"]);
					}

					if (!hasTheSameData)
					{
						dataServiceClient.PatchData(Entity.DatabaseGuid, syncUri, new Dictionary<string, object>
						{
							{ "Object", Entity.CrmId },
							{ "SysUser", dataServiceClient.UserUri },
							{ "OutlookKey", Entity.OutlookKey }
						});
					}
				}

				// Stored on the entity so that later calls take the early path.
				Entity.Set("SyncId", syncUri);
			}

			return syncUri;
		}

		public static DateTime? PrepareLocalDateTimeForDataService(DateTime? dateTime, string timeZone = null)
		{
			var result = dateTime;

			// Outside the web version the value is returned unchanged.
			if (dateTime.HasValue && Settings.IsWebVersion)
			{
				if (timeZone != null)
				{
					try
					{
						var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
						// Takes the adjustment rule whose range contains the date; when none
						// matches, no daylight delta is applied.
						var timeZoneInfoAdjustmentRule = timeZoneInfo.GetAdjustmentRules()
							.Where(ar => dateTime.Value >= ar.DateStart && dateTime.Value <= ar.DateEnd).FirstOrDefault();

						var daylightSavingDelta = timeZoneInfoAdjustmentRule != null && timeZoneInfo.IsDaylightSavingTime(DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Unspecified))
							? timeZoneInfoAdjustmentRule.DaylightDelta
							: new TimeSpan(0);
						
						// For example, with a zone whose base offset is +03:00 and no daylight
						// delta, 12:00 becomes 09:00 and is marked Utc.
						result = dateTime.Value.Add(-(timeZoneInfo.BaseUtcOffset + daylightSavingDelta));

						result = DateTime.SpecifyKind(result.Value, DateTimeKind.Utc);
					}
					catch (Exception ex)
					{
						// For an unknown zone id, the error is logged and the unconverted value is
						// returned.
						log.Error(ex);
					}
				}
				else
				{
					// Without a zone, the conversion depends on the value's Kind, as
					// ToUniversalTime defines.
					result = dateTime.Value.ToUniversalTime();
				}
			}

			return result;
		}

		protected DateTime? PrepareDateTimeFromDataServiceToLocal(DateTime? dateTime)
		{
			var result = dateTime;

			if (dateTime.HasValue)
			{
				// In the web version the service value is treated as UTC and shifted to
				// machine-local time. Otherwise it is only relabelled Local, with no shift.
				if (Settings.IsWebVersion)
				{
					result = DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
					result = result.Value.ToLocalTime();
				}
				else if (result.Value.Kind != DateTimeKind.Local)
				{
					result = DateTime.SpecifyKind(result.Value, DateTimeKind.Local);
				}
			}

			return result;
		}

		protected IList<MappedMetadataProperty> GetSourcePropertiesForEditor()
		{
			MappedMetadataSource mappedMetadataSource;
			// Two threads may both fetch the metadata here, and TryAdd keeps whichever one is
			// added first.
			if (!metadataCache.TryGetValue(SourceName, out mappedMetadataSource))
			{
				mappedMetadataSource = dataServiceClient.GetMetadata(Entity.DatabaseGuid, SourceName);
				metadataCache.TryAdd(SourceName, mappedMetadataSource);
			}
			// Union merges the editor fields with the reference properties and drops duplicates.
			return MetaHelper.LoadEditorFields(mappedMetadataSource).Cast<MappedMetadataProperty>()
				.Union(mappedMetadataSource.References.Values.Cast<MappedMetadataProperty>()).ToList();
		}

		protected virtual string BuildGetDataQuery(bool extended)
		{
			throw new NotSupportedException();
		}

		protected virtual string BuildGetDataToSyncQuery()
		{
			throw new NotSupportedException();
		}

		protected void SaveToCache()
		{
			if (Entity != null)
			{
				cacheStorage.InsertOrUpdateEntity(Entity, true);
			}
		}

		protected virtual bool GetData(Func<string> getQuery)
		{
			log.DebugFormat("Loading {0} data...", Entity.GetType().Name);

			// When Find fails, getQuery is never called and nothing is loaded.
			if (!Find())
			{
				return false;
			}

			log.DebugFormat("Uri is '{0}'.", Entity.CrmId);

			var query = getQuery();

			string dataServiceData = null;
			// Contacts that are companies and have a CrmId skip the request, yet the method still
			// returns true.
			if (string.IsNullOrEmpty(Entity.CrmId) || !(Entity is Contact) || !((Entity as Contact).IsCompany))
				dataServiceData = dataServiceClient.GetDataByUri(Entity.DatabaseGuid, null, Entity.CrmId, query);

			// An empty response leaves the entity's current data untouched.
			if (!string.IsNullOrEmpty(dataServiceData))
			{
				Entity.UpdateRawData(dataServiceData);
			}

			log.Debug("Done.");

			return true;


		}

		private void RecheckEmployees(string databaseGuid)
		{
			lock (employeesUpdaterLocker)
			{
				var dbKey = databaseGuid ?? string.Empty;
				if (updatedEmployees.ContainsKey(dbKey))
					return;
				// The database is marked before the fetch, so if the employee request throws, it
				// is not retried.
				updatedEmployees.Add(dbKey, DateTime.Now);
				foreach (var crmEmployee in dataServiceClient.GetData<Contact>(databaseGuid, null, "Employee", "$select=FirstName,LastName,Email"))
				{
					var crmEmployeeEmail = crmEmployee.Get<string>("Email");
					if (string.IsNullOrEmpty(crmEmployeeEmail)) continue;
					var crmEmployeeEmailLower = crmEmployeeEmail.ToLower();
					var crmEmployeeUri = crmEmployee.GetUri();
					var crmEmployeeFirstName = !Utils.IsEmpty(crmEmployee.FirstName) ? ((string)crmEmployee.FirstName).ToLower() : string.Empty;
					var crmEmployeeLastName = !Utils.IsEmpty(crmEmployee.LastName) ? ((string)crmEmployee.LastName).ToLower() : string.Empty;
					try
					{
						// Candidates are cached contacts whose CrmId contains "person" and that
						// match the employee by lowercase first and last name, or by email.
						var cachedContacts =
							cacheStorage.GetCachedEntities<Contact>(databaseGuid, p => p.DatabaseGuid == databaseGuid &&
								p.CrmId.ToLower().Contains("person") &&
								((p.FirstName.ToLower() == crmEmployeeFirstName.ToLower() && p.LastName.ToLower() == crmEmployeeLastName.ToLower())
								|| p.EmailAddressesEntries.Where(ea => ea.Email.ToLower() == crmEmployeeEmailLower).Any()));

						// Only candidates that have the employee's email, or no email at all, are
						// relinked. A name match with a different email, such as Ann Lee with
						// other@x against ann@x, is skipped.
						foreach (var cachedContact in cachedContacts.Where(p => p.EmailAddressesEntries.Where(ea => Utils.SameText(ea.Email, crmEmployeeEmailLower)).Any() || p.EmailAddressesEntries.Count == 0))
						{
							cachedContact.CrmId = crmEmployeeUri;
							if (cachedContact.EmailAddressesEntries.Count == 0) cachedContact.AddEmailAddressEntry(crmEmployeeEmail);
							cacheStorage.InsertOrUpdateEntity(cachedContact, true);
						}
					}
					catch(Exception ex) {
						// A failure is logged for that employee only, and the loop moves on to the
						// next one.
						log.Error(ex);
					}
				}
			}
		}

		private void UpdateSyncInfo()
		{
			if (!PerformSyncInfoSaving)
			{
				return;
			}

			var syncUri = UpdateOutlookSyncInfo();

			if (Entity.Get<long>("IsDeleted") == 1L)
			{
				dataServiceClient.Delete(Entity.DatabaseGuid, syncUri);
			}
		}

		private bool CheckCrmId(string crmId)
		{
			try
			{
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Doubles single quotes so the value stays inside an OData string literal. Null passes
		/// through unchanged.
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		#endregion
	}
}
