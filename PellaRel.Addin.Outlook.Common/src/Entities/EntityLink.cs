/*
 * Lightweight reference to an Entity carrying the same identity fields (Id, EntryId with Store,
 * CrmId with DatabaseGuid) and sync dates, so Entity.Equals can compare against it without loading
 * the item. ResolveEntity calls the caller-supplied EntityResolver once, passing the options given
 * at construction, and copies the resolved item's Id, EntryId and dates back. Static helpers
 * derive the Outlook key as an MD5 hex string and compare Ids across either type.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	public class EntityLink
	{
		/// <summary>
		/// Must be set before ResolveEntity can return anything; it receives this link and the
		/// constructor options.
		/// </summary>
		public Func<EntityLink, object, Entity> EntityResolver;

		public int Id { get; set; }
		public string EntryId { get; set; }
		public Store Store { get; set; }
		public string OutlookKey { get { return GetOutlookKey(EntryId, Store); } }
		
		private string crmId;
		/// <summary>
		/// Null for empty, otherwise lowercased, matching Entity.CrmId.
		/// </summary>
		public string CrmId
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
		public string DatabaseGuid { get; set; }
		public DateTime CachedDate { get; set; }
		public DateTime SyncDate { get; set; }
		public DateTime? ModifiedDate { get; set; }
		private Entity resolvedEntity;
		private object options;

		public bool IsInvalidatedCRMDataInCache { get; set; }

		public EntityLink()
			: this(null)
		{
		}

		public EntityLink(object options)
		{
			this.options = options;
		}

		public bool IsSynced()
		{
			return SyncDate > DateTime.MinValue;
		}

		/// <summary>
		/// Returns null unless the entry id, the store and the store's EntryId are all present.
		/// Otherwise it returns the 32-character lowercase hex MD5 of "storeEntryId_entryId".
		/// </summary>
		public static string GetOutlookKey(string entryId, Store store)
		{
			
			if ((string.IsNullOrEmpty(entryId) == false) && (store != null) && (string.IsNullOrEmpty(store.EntryId) == false))
			{
				return EntityLink.MD5Hash(string.Format("{0}_{1}", store.EntryId, entryId));
			}
			else
			{
				return null;
			}
		}
		
		public static string MD5Hash(string input)
		{
			StringBuilder hash = new StringBuilder();
			using(var hasher = new MD5CryptoServiceProvider())
			{
				byte[] hashbytes = hasher.ComputeHash((new UTF8Encoding()).GetBytes(input));
                for (int i = 0; i < hashbytes.Length; i++)
                {
                    hash.Append(hashbytes[i].ToString("x2")); //Hex representation
                }
			}
			return hash.ToString();
		}

		/// <summary>
		/// The result is cached, so later calls return the same object without calling the resolver
		/// again; CrmId and DatabaseGuid are not copied back.
		/// </summary>
		public Entity ResolveEntity()
		{
			if ((this.resolvedEntity == null) && (EntityResolver != null))
			{
				resolvedEntity = EntityResolver(this, options);
				Id = resolvedEntity.Id;
                EntryId = resolvedEntity.EntryId;
				SyncDate = resolvedEntity.SyncDate;
				CachedDate = resolvedEntity.CachedDate;
			}
			return resolvedEntity;
		}

		public static bool CompareIDs(object enitityOrEntityLink1, object enitityOrEntityLink2)
		{
			int entity1Id = (enitityOrEntityLink1 is EntityLink) ? (enitityOrEntityLink1 as EntityLink).Id : (enitityOrEntityLink1 as Entity).Id;
			int entity2Id = (enitityOrEntityLink2 is EntityLink) ? (enitityOrEntityLink2 as EntityLink).Id : (enitityOrEntityLink2 as Entity).Id;

			// Two zero Ids never count as equal, so items without an Id do not match each other
			// here.
			return (entity1Id == entity2Id) && (entity1Id != 0);
		}

		public static bool IsIDEmpty(object enitityOrEntityLink)
		{
			int entityId = (enitityOrEntityLink is EntityLink) ? (enitityOrEntityLink as EntityLink).Id : (enitityOrEntityLink as Entity).Id;

			return entityId == 0;
		}
	}
}
