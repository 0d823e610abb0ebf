using Ninject.Modules;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Cache
{
	/// <summary>
	/// One cache for the whole container: only the instance that Storage initializes has a
	/// session factory.
	/// </summary>
	public class CacheStorageModule : NinjectModule
	{
		public override void Load()
		{
			Bind<ICacheStorage>().To<CacheStorage>().InSingletonScope();
		}
	}
}
