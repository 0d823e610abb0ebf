/*
 * Registers the storage bindings with Ninject: one shared IStorage, three IEntityStorage
 * implementations told apart by name, and a model factory.
 */
using Ninject.Modules;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Models;
using PellaRel.Addin.Outlook.Storage.Storages;

namespace PellaRel.Addin.Outlook.Storage
{
    public class StorageModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IStorage>().To<Storage>().InSingletonScope();
            // The three entity storages share one interface, so callers must ask by name to get
            // the contact, email or meeting storage.
            Bind<IEntityStorage>().To<ContactStorage>().Named("ContactStorage");
            Bind<IEntityStorage>().To<EmailStorage>().Named("EmailStorage");
            Bind<IEntityStorage>().To<MeetingStorage>().Named("MeetingStorage");
            Bind<IModelFactory>().To<ModelFactory>();
        }
    }
}
