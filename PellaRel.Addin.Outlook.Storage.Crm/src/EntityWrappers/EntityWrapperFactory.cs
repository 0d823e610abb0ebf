/*
 * Picks a CRM wrapper type from the entity's runtime type and builds it with reflection. The
 * factory's injected services and the entity are passed as constructor arguments, so each wrapper
 * type needs a matching four-argument constructor. The factory's own CreateWrapper becomes the
 * wrapper's InstantiateWrapper, so wrappers can create further wrappers through the same services.
 */
namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
	using System;
	using Ninject;
	using PellaRel.Addin.Outlook.Common.Entities;
	using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
	using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

	internal class EntityWrapperFactory : IEntityWrapperFactory
	{
		private readonly IDataServiceClient dataServiceClient;
		private readonly ICacheStorage cacheStorage;
		private readonly IDictionaryCache dictionaryCache;

		[Inject]
		public EntityWrapperFactory(IDataServiceClient dataServiceClient, ICacheStorage cacheStorage, IDictionaryCache dictionaryCache)
		{
			this.dataServiceClient = dataServiceClient;
			this.cacheStorage = cacheStorage;
			this.dictionaryCache = dictionaryCache;
		}


		#region IEntityWrapperFactory Members

		public CrmEntityWrapper CreateWrapper(Entity entity)
		{
			CrmEntityWrapper result;

			var wrapperType = GetWrapperType(entity);

			result = Activator.CreateInstance(wrapperType, dataServiceClient, cacheStorage, dictionaryCache, entity) as CrmEntityWrapper;
			result.InstantiateWrapper = CreateWrapper;

			return result;
		}


		#endregion

		/// <summary>
		/// The type tests run in a fixed order, and a null entity fails all of them. It then gets
		/// its own message instead of reaching the GetType call below.
		/// </summary>
		private Type GetWrapperType(Entity entity)
		{
			if (entity is Contact)
			{
				return typeof(ContactWrapper);
			}

			if (entity is Email)
			{
				return typeof(EmailWrapper);
			}

			if (entity is Meeting)
			{
				return typeof(MeetingWrapper);
			}

			if (entity == null)
			{
				throw new Exception("Enitity is null");
			}

			throw new Exception(string.Format("No wrapper is defined for the type '{0}'.", entity.GetType().Name));
		}
	}
}
