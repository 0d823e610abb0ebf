/*
 * Base type for synced items. It pairs an Outlook identity (EntryId plus Store, hashed into
 * OutlookKey) with a CRM identity (CrmId plus DatabaseGuid) and an integer Id. Equals compares
 * against another Entity or an EntityLink using whichever of these identities both sides carry: Id
 * first, then the Outlook pair, then the CRM pair. FillDataForSaveToCrm builds an ExpandoObject in
 * DataForSaveToCrm that subclasses extend, and ResetSyncData or Dispose clears it. Static helpers
 * create instances through a cached compiled constructor and walk object graphs by reflection to
 * restamp DatabaseGuid and clear ids.
 */
#pragma warning disable 659 // Ignore Equals Overriding warning

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using log4net;
using System.Collections;
using PellaRel.Addin.Outlook.Common.Entities.Enums;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	public class Entity : CacheableObject, IDisposable // cacheable
	{
		protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public virtual string EntryId { get; set; }

		public virtual Store Store { get; set; }

		public string OutlookKey { get { return EntityLink.GetOutlookKey(this.EntryId, this.Store); } }

		/// <summary>
		/// Cache lifetime used by IsCachedDataFromCRMExpiredForEntity; data cached more than one
		/// minute ago counts as expired.
		/// </summary>
		private const int CACHE_EXPIRE_MINUTES = 1;
		private string crmId;
		/// <summary>
		/// Null or empty values read back as null and others are lowercased, so "ABC" reads back as
		/// "abc"; the field keeps the text as it was set.
		/// </summary>
		public virtual string CrmId
		{
			get 
			{
				if (String.IsNullOrEmpty(crmId))
				{
					return null;
				}
				return crmId.ToLower(); 
			}
			set { crmId = value; }
		}

		public virtual string DatabaseGuid { get; set; }

		private string nonDefaultDatabaseMatchedCrmId;
		/// <summary>
		/// Follows the same rule as CrmId: null for empty, otherwise lowercased.
		/// </summary>
		public virtual string NonDefaultDatabaseMatchedCrmId
		{
			get
			{
				if (String.IsNullOrEmpty(nonDefaultDatabaseMatchedCrmId))
				{
					return null;
				}
				return nonDefaultDatabaseMatchedCrmId.ToLower();
			}
			set { nonDefaultDatabaseMatchedCrmId = value; }
		}
		
		public virtual string NonDefaultDatabaseMatchedDatabaseGuid { get; set; }

		/// <summary>
		/// Built from the lowercased CrmId, so it may receive null.
		/// </summary>
		public string Link { get { return CrmEntity.GetLinkFromCrmId(this.CrmId); } }

		public virtual DateTime SyncDate { get; set; }

		public virtual DateTime? ModifiedDate { get; set; }

		private object _dataToSync;

		public virtual SavingOption SavingOption{ get; set; }

		/// <summary>
		/// Filled by FillDataForSaveToCrm and cleared by ResetSyncData; it is typed dynamic so
		/// overrides can add members freely.
		/// </summary>
		public virtual dynamic DataForSaveToCrm
		{
			get { return _dataToSync; }
			set { _dataToSync = value; }
		}

		/// <summary>
		/// Requires both Outlook coordinates; an EntryId without a Store gives false.
		/// </summary>
		public virtual bool CanBeLoadedFromOutlook { get { return this.EntryId != null && this.Store != null; } }

		/// <summary>
		/// Created on first read and stored back under "_crmMatches", so items a caller adds to the
		/// returned list are seen by later reads.
		/// </summary>
		public virtual IList<CrmEntity> CrmMatches
		{
			get
			{
				IList<CrmEntity> crmMatches = this.Get("_crmMatches") as IList<CrmEntity>;
				if (crmMatches == null)
				{
					crmMatches = new List<CrmEntity>();
					this.Set("_crmMatches", crmMatches);
				}
				return crmMatches;
			}
			set
			{
				this.Set("_crmMatches", value);
			}
		}

		/// <summary>
		/// Identify if data in object cache is obsolete
		/// </summary>
		public bool IsInvalidatedCRMDataInCache { get; set; }

		/// <summary>
		/// Identify CRM values for an outlook item is loaded or not
		/// </summary>
		public bool WasLoadedCrmInfo { get; set; }

		/// <summary>
		/// Returns "" rather than null when nothing is stored under "_sourceName".
		/// </summary>
		public virtual string SourceName
		{
			get
			{
				object sourceName = this.Get("_sourceName");
				if (sourceName != null)
				{
					return sourceName.ToString();
				}
				return "";
			}
			set
			{
				this.Set("_sourceName", value);
			}
		}

		/// <summary>
		/// DateTime.MinValue, the default, means never synced; any later date counts as synced.
		/// </summary>
		public bool IsSynced()
		{
			return SyncDate > DateTime.MinValue;
		}
		
		public virtual void ResetSyncData()
		{
			DataForSaveToCrm = null;
		}

		/// <summary>
		/// Routes through the virtual Disposing so subclasses can extend cleanup; the base only
		/// drops DataForSaveToCrm.
		/// </summary>
		public void Dispose()
		{
			Disposing();
		}

		/// <summary>
		/// Tries three identities in turn and stops at the first match. First it compares Ids when
		/// both are nonzero. Next it compares EntryId together with the store's EntryId when both
		/// sides have them. Last it compares CrmId with DatabaseGuid, ignoring case. Example: Ids 5
		/// and 7 differ, but equal EntryIds in the same store still make the items equal. A missing
		/// identity on either side skips that test, so two blank entities are not equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(this.IsEntityOrEntityLink<Entity>(obj)))
			{
				return false;
			}

			bool isEqual = false;
			Entity entity = obj as Entity;
			EntityLink entityLink = obj as EntityLink;

			if ((entity == null) && (entityLink == null))
			{
				throw new InvalidCastException(String.Format("{0} is not Entity.", obj.GetType().Name));
			}

			int entityId = (entity != null) ? entity.Id : entityLink.Id;
			string entityCrmId = (entity != null) ? entity.CrmId : entityLink.CrmId;
			string entityDatabaseGuid = (entity != null) ? entity.DatabaseGuid : entityLink.DatabaseGuid;
			string entityEntryId = (entity != null) ? entity.EntryId : entityLink.EntryId;
			Store store = (entity != null) ? entity.Store : entityLink.Store;

			if ((Id != 0) && (entityId != 0))
			{
				isEqual = Id == entityId;
			}
			if ((isEqual == false) && (string.IsNullOrEmpty(this.EntryId) == false) && (string.IsNullOrEmpty(entityEntryId) == false) && (this.Store != null) && (store != null))
			{
				isEqual = (EntryId == entityEntryId) && (this.Store.EntryId == store.EntryId);
			}
			if ((isEqual == false) && (string.IsNullOrEmpty(CrmId) == false) && (string.IsNullOrEmpty(entityCrmId) == false))
			{
				// SameText treats a null DatabaseGuid as empty, so equal CrmIds with no database
				// on either side match.
				isEqual = SameText(CrmId, entityCrmId) && SameText(DatabaseGuid, entityDatabaseGuid);
			}
			return isEqual;
		}

		/// <summary>
		/// Equal items may match on Id, EntryId or CrmId, so all share hash 0 and hashed lookups
		/// still find them, just in one bucket.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
            return "";
		}

		public virtual void FillDataForSaveToCrm()
		{
			this.DataForSaveToCrm = new ExpandoObject();
		}

		public virtual bool Validate()
		{
			return true;
		}

		/// <summary>
		/// Compares ModifiedDate with CachedDate and needs more than one second of difference.
		/// ModifiedDate 10:00:02 against CachedDate 10:00:00 gives 2 &gt; 1, so the result is true;
		/// 10:00:01 gives false. A null ModifiedDate always gives false.
		/// </summary>
		public bool IsModifiedDateLargeThanSyncDate()
		{
			if (this.ModifiedDate == null)
			{
				return false;
			}
			else
			{
				bool isLargerSeconds = (this.ModifiedDate.Value - this.CachedDate).TotalSeconds > 1;
				return isLargerSeconds;
			}
		}

		/// <summary>
		/// Measured against local DateTime.Now. CachedDate 10:00:00 with now at 10:01:30 gives 1.5
		/// minutes &gt; 1, so the data is expired and a debug line is logged. Exactly one minute is
		/// not expired.
		/// </summary>
		public bool IsCachedDataFromCRMExpiredForEntity()
		{
			bool isCachedDataFromCRMExpired = (DateTime.Now - CachedDate).TotalMinutes > CACHE_EXPIRE_MINUTES;
			if (isCachedDataFromCRMExpired)
			{
				log.DebugFormat("Cache of entity '{0}' (Name: '{1}', CachedDate: '{2}', id: '{3}', crmId: '{4}', entryId: '{5}') is expired", new object[] {this.GetType(), this.ToString(), this.CachedDate, this.Id, this.CrmId, this.EntryId});
			}
			return isCachedDataFromCRMExpired;
		}

		/// <summary>
		/// CRM identifiers and ModifiedDate overwrite the target unconditionally. EntryId and Store
		/// move together, and only when the target has no EntryId, so a target tied to its own
		/// Outlook item keeps it.
		/// </summary>
		public virtual void CopyPropertiesTo(Entity target)
		{
			target.CrmId = CrmId;
			target.DatabaseGuid = DatabaseGuid;
			target.NonDefaultDatabaseMatchedCrmId = NonDefaultDatabaseMatchedCrmId;
			target.NonDefaultDatabaseMatchedDatabaseGuid = NonDefaultDatabaseMatchedDatabaseGuid;
			if ((!string.IsNullOrEmpty(this.EntryId)) && string.IsNullOrEmpty(target.EntryId))
			{
				target.EntryId = this.EntryId;
				target.Store = this.Store;
			}
			target.ModifiedDate = this.ModifiedDate;
		}

		/// <summary>
		/// Creates a fresh instance of the runtime type, which needs a parameterless constructor,
		/// and gives it only the fields CopyPropertiesTo copies (including any added by subclass
		/// overrides).
		/// </summary>
		public Entity CloneGhost()
		{
			var clone = Entity.Instantiate(this.GetType());
			this.CopyPropertiesTo(clone);
			return clone;
		}

		public virtual bool CheckIfSyncable()
		{
			return true;
		}

		protected virtual void Disposing()
		{
			ResetSyncData();
		}

		/// <summary>
		/// An EntityLink is accepted for every T, so links can be compared against any subclass.
		/// </summary>
		protected bool IsEntityOrEntityLink<T>(object obj)
		{
			return ((obj is EntityLink) || (obj is T));
		}

		/// <summary>
		/// Holds one compiled constructor delegate per type, built on the first Instantiate call
		/// and reused afterwards.
		/// </summary>
		private static readonly Dictionary<Type, Func<Entity>> constructorCache = new Dictionary<Type, Func<Entity>>();

		public static Entity Instantiate(Type type)
		{
			if (!constructorCache.ContainsKey(type))
			{
				NewExpression objectType = Expression.New(type);
				var lambda = Expression.Lambda<Func<Entity>>(objectType).Compile();
				constructorCache.Add(type, lambda);
			}
			return constructorCache[type].Invoke();
		}

		/// <summary>
		/// Extracts the first parenthesised run of digits, so "acct(123)" gives "123". Text without
		/// such a group gives an empty string; null or empty input is returned unchanged.
		/// </summary>
		public static string GetPureCrmID(string crmId)
		{
			if (string.IsNullOrEmpty(crmId))
			{
				return crmId;
			}
			return Regex.Match(crmId, @"\((?<id>[\d]+?)\)").Groups["id"].Value;
		}

		/// <summary>
		/// Null and empty count as the same text, and case is ignored ordinally: SameText(null, "")
		/// and SameText("A", "a") are both true.
		/// </summary>
		public static bool SameText(string text1, string text2)
		{
			if (text1 == null)
			{
				text1 = string.Empty;
			}

			if (text2 == null)
			{
				text2 = string.Empty;
			}

			return string.Equals(text1, text2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Makes two passes over the graph under instance. The first restamps every Entity and,
		/// unless setOnlyDatabaseGuid is set, zeroes its Id and nulls its CrmId. The second
		/// restamps every CrmEntity and sets its Id to "". Both passes use DatabaseGuid as the key
		/// property.
		/// </summary>
		public static void RecursivelySetNewDatabaseGuid(object instance, string newDatabaseGuid, bool setOnlyDatabaseGuid)
		{
			if (instance == null)
			{
				return;
			}

			Dictionary<string, object> propertyNamesAndValues = new Dictionary<string, object>();
			propertyNamesAndValues.Add("DatabaseGuid", newDatabaseGuid);
			if (setOnlyDatabaseGuid == false)
			{
				propertyNamesAndValues.Add("Id", 0);
				propertyNamesAndValues.Add("CrmId", null);
			}

			Dictionary<object, object> processedItems = new Dictionary<object, object>();
			RecursivePropertySetter(instance, typeof(Entity), "DatabaseGuid", propertyNamesAndValues, processedItems);
			// Cleared so the second pass can revisit objects the first pass already marked.
			processedItems.Clear();
			propertyNamesAndValues.Clear();
			propertyNamesAndValues.Add("DatabaseGuid", newDatabaseGuid);
			if (setOnlyDatabaseGuid == false)
			{
				propertyNamesAndValues.Add("Id", "");
			}
			RecursivePropertySetter(instance, typeof(CrmEntity), "DatabaseGuid", propertyNamesAndValues, processedItems);
		}

		/// <summary>
		/// Truncates to maxLength characters, so ("abcdef", 3) gives "abc"; null and shorter
		/// strings come back unchanged.
		/// </summary>
		public static string SafeString(string value, int maxLength)
		{
			if (value == null)
			{
				return value;
			}

			if (value.Length <= maxLength)
			{
				return value;
			}

			return value.Substring(0, maxLength);
		}

		/// <summary>
		/// Walks depth first. Collections are entered element by element, and matching instances
		/// get the listed properties written. Then non-simple property values and collection-valued
		/// properties are walked in turn.
		/// </summary>
		private static void RecursivePropertySetter(object instance, Type baseType, string keyPropertyName, 
			Dictionary<string, object> propertyNamesAndValues, Dictionary<object, object> processedItems)
		{
			// processedItems stops cycles. Its keys compare with the overridden Equals, so an
			// Entity equal to one already visited, such as one sharing a nonzero Id, is skipped
			// too.
			if (processedItems.ContainsKey(instance))
			{
				return;
			}
			processedItems.Add(instance, null);

			if (instance is IEnumerable)
			{
				IEnumerable instanceList = instance as IEnumerable;
				foreach (object item in instanceList)
				{
					if (item != null)
					{
						RecursivePropertySetter(item, baseType, keyPropertyName, propertyNamesAndValues, processedItems);
					}
				}

				// A plain collection is finished here; one derived from CustomExpandoObject also
				// has its own properties processed below.
				if (instance.GetType().BaseType != typeof(PellaRel.Addin.Outlook.Common.Dynamic.CustomExpandoObject))
				{
					return;
				}
			}

			if (instance == null)
			{
				return;
			}

			PropertyInfo[] allProperties = instance.GetType().GetProperties();

			// set keyPropertyName value
			PropertyInfo[] targetProperties = null;
			if ((instance.GetType().IsSubclassOf(baseType)) || (instance.GetType() == baseType))
			{
				object oldValue = allProperties.Where(p => (p.Name == keyPropertyName)).FirstOrDefault().GetValue(instance, null);
				object newValue = propertyNamesAndValues[keyPropertyName];
				
				// The values are compared as object references, so the write happens unless the
				// current value is the very object being assigned. A write sets every listed
				// property, such as Id and CrmId, and not only the key.
				if (oldValue != newValue)
				{
					targetProperties = allProperties.Where(p => propertyNamesAndValues.Any(pn => pn.Key == p.Name)).ToArray<PropertyInfo>();
					foreach (PropertyInfo targetProperty in targetProperties)
					{
						object value = propertyNamesAndValues[targetProperty.Name];
						targetProperty.SetValue(instance, value, null);
					}
				}
			}

			// get enumerable properties
			PropertyInfo[] enumerableProperties = allProperties.Where(p => (p.PropertyType != typeof(string)))
				.Where(p => (p.PropertyType.GetInterface("IEnumerable") != null) &&
					(p.GetValue(instance, null) is IEnumerable))
				.ToArray<PropertyInfo>();

			// Enumerable properties are non-string properties whose current value is a non-null
			// IEnumerable, and they are walked in the last loop. The remaining set keeps
			// properties that were not just written and are not enumerable, unless they derive
			// from CustomExpandoObject. It also drops string, object, numeric, char, DateTime,
			// bool and enum types.
			var deeperProperties = allProperties
				.Where(p => (targetProperties == null ||  // do not take target prop
							(targetProperties != null && targetProperties.Any(pr => (pr == p)) == false)) &&
						((enumerableProperties.Any(pr => (pr == p)) == false) ||
						(p.PropertyType.BaseType == typeof(PellaRel.Addin.Outlook.Common.Dynamic.CustomExpandoObject))))
				.ToArray<PropertyInfo>()
				.Where(p => (p.PropertyType != typeof(string) &&
					p.PropertyType != typeof(object) &&
					p.PropertyType != typeof(int) &&
					p.PropertyType != typeof(long) &&
					p.PropertyType != typeof(decimal) &&
					p.PropertyType != typeof(double) &&
					p.PropertyType != typeof(char) &&
					p.PropertyType != typeof(DateTime) &&
					p.PropertyType != typeof(DateTime?) &&
					p.PropertyType != typeof(bool) &&
					p.PropertyType.BaseType != typeof(Enum)));
			
			// Each non-null value is walked with the same settings and the same processedItems.
			foreach (PropertyInfo p in deeperProperties)
			{
				object item = null;
				
				try
				{
					item = p.GetValue(instance, null);
				}
				catch (Exception ex)
				{
					throw ex;
				}

				if (item != null)
				{
					RecursivePropertySetter(item, baseType, keyPropertyName, propertyNamesAndValues, processedItems);
				}
			}

			// get deeper into the enumerable properties
			foreach (PropertyInfo p in enumerableProperties)
			{
				IEnumerable list = (p.GetValue(instance, null) as IEnumerable);

				if (list != null)
				{
					// Elements are walked one by one; null elements are skipped.
					foreach (object subItem in list)
					{
						if (subItem != null)
						{
							RecursivePropertySetter(subItem, baseType, keyPropertyName, propertyNamesAndValues, processedItems);
						}
					}
				}
			}
		}
	}
}
