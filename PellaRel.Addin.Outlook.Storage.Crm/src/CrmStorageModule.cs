/*
 * Registers the CRM storage bindings with Ninject. CrmStorage and DataServiceClient are
 * singletons, sharing one client and its authorization state, while the wrapper factory,
 * dictionary cache and model factory get a new instance per resolution.
 */
using Ninject;
using Ninject.Activation;
using Ninject.Modules;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Cache;
using PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers;
using PellaRel.Addin.Outlook.Storage.Crm.Models;

namespace PellaRel.Addin.Outlook.Storage.Crm {
    public class CrmStorageModule : NinjectModule {
        public override void Load() {
            Bind<ICrmStorage>().To<CrmStorage>().InSingletonScope();
            Bind<IDataServiceClient>().To<DataServiceClient>().InSingletonScope();
            Bind<IEntityWrapperFactory>().To<EntityWrapperFactory>();
            Bind<IDictionaryCache>().To<DictionaryCache>();
            Bind<ICrmModelFactory>().To<CrmModelFactory>();
        }
    }
}
