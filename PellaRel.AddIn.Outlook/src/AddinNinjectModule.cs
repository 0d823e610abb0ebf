/*
 * Registers the add-in's services with Ninject. The view model cache, controller, sync queue,
 * mailbox scanner, analytics and registry-backed settings provider are singletons, so the
 * controller and anything else resolving them share one instance each. ICTIClient and
 * OptionsViewModel have no scope, so each resolution creates a new object.
 */
using Ninject.Modules;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Analytics;
using PellaRel.AddIn.Outlook.Cache;
using PellaRel.AddIn.Outlook.Compatibility;
using PellaRel.AddIn.Outlook.CTI;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.AddIn.Outlook.ViewModels;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;

namespace PellaRel.AddIn.Outlook
{
    class AddinNinjectModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IViewModelCache>().To<ViewModelCache>().InSingletonScope();
            Bind<AddinModuleController>().ToSelf().InSingletonScope();
            Bind<SyncTaskQueue>().ToSelf().InSingletonScope();
            Bind<IMailBoxScanner>().To<MailBoxScanner>().InSingletonScope();
            
            Bind<ICrmAnalytics>().To<CrmAnalytics>().InSingletonScope();

            // Without a scope each request creates a new CTIClient; the singleton controller holds
            // the one it was given at construction.
            Bind<ICTIClient>().To<CTIClient>();

            //viewmodels
            Bind<OptionsViewModel>().ToSelf();

            Bind<ISettingsProvider>().To<PellaRel.AddIn.Outlook.Compatibility.RegistrySettingsProvider>().InSingletonScope();
        }
    }
}
