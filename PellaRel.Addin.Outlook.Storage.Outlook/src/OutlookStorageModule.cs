/*
 * Registers OutlookStorage as the single shared IOutlookStorage, so every resolution receives one
 * instance.
 */
using Ninject.Modules;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Outlook
{
    public class OutlookStorageModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IOutlookStorage>().To<OutlookStorage>().InSingletonScope();
        }
    }
}
