/*
 * Builds the view models declared by IModelFactory from three injected services. Search and CRM
 * entity requests go straight to the CRM model factory. Email info and database selector models
 * are constructed here. Both get the settings provider, and email info also gets the CRM model
 * factory and storage.
 */
using PellaRel.Addin.Outlook.Common.Abstract;
using Ninject;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Models;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Models
{
    internal class ModelFactory : IModelFactory
    {
        private readonly IStorage storage;
        private readonly ICrmModelFactory crmModelFactory;
        private readonly ISettingsProvider settingsProvider;

        [Inject]
        public ModelFactory(IStorage storage, ICrmModelFactory crmModelFactory,
              ISettingsProvider settingsProvider)
        {
            this.storage = storage;
            this.crmModelFactory = crmModelFactory;
            this.settingsProvider = settingsProvider;
        }

        public ICrmSearch GetSearchModel(string databaseGuid, Entity entity)
        {
            return crmModelFactory.GetCrmSearch(databaseGuid, entity);
        }

        public ICrmSearch GetActionSearchModel(string databaseGuid, Entity entity, string actionName)
        {
            return crmModelFactory.GetCrmActionSearch(databaseGuid, entity, actionName);
        }

        public IEmailInfo GetEmailInfoModel(Email email)
        {
            return new EmailInfo(email, settingsProvider, crmModelFactory, storage);
        }

        public IDatabaseSelector GetDatabaseSelectorModel()
        {
            return new DatabaseSelector(settingsProvider, null);
        }

        public T GetCrmEntityModel<T>(CrmEntity entity) where T : ICrmEntityModel
        {
            // Picks the CRM factory method by comparing T exactly with an interface type.
            // ICompanyModel and IPersonModel get their specialised models. Any other T, including
            // a class that implements one of them, falls through to the general entity model.
            if (typeof(T) == typeof(ICompanyModel))
            {
                // The cast goes through object because C# cannot convert the returned interface
                // straight to the type parameter T.
                return (T)(object)crmModelFactory.GetCompanyModel(entity);
            }
            else if (typeof(T) == typeof(IPersonModel))
            {
                return (T)(object)crmModelFactory.GetPersonModel(entity);
            }

            return (T)(object)crmModelFactory.GetCrmEntityModel(entity);
        }
    }
}
