using System;
using Newtonsoft.Json;
using PellaRel.Addin.Outlook.Common.Dynamic;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// Base of what the local cache stores: the cache's own Id (0 until saved), the time the row
	/// was cached, and the cache session the object is attached to. The session is kept as an
	/// object, so this assembly part needs no reference to the cache's ORM.
	/// </summary>
	public class CacheableObject : CustomExpandoObject
	{
		private object attachedSession;

		[JsonIgnore]
		public virtual int Id { get; set; }

		[JsonIgnore]
		public virtual DateTime CachedDate { get; set; }

		public bool DoesItUseAttachedSession()
		{
			return attachedSession != null;
		}

		public object GetAttachedSession()
		{
			return attachedSession;
		}

		public T GetAttachedSession<T>()
		{
			return (T)attachedSession;
		}

		public void AttachToSession(object session)
		{
			attachedSession = session;
		}

		/// <summary>
		/// Shares the other object's session, so both are read and saved in one unit of work.
		/// </summary>
		public void AttachToSessionFromCacheableObject(CacheableObject cacheableObject)
		{
			attachedSession = cacheableObject.attachedSession;
		}

		public void DetachFromSession()
		{
			attachedSession = null;
		}

		public string ToJson()
		{
			return JsonConvert.SerializeObject(this, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
		}
	}
}
