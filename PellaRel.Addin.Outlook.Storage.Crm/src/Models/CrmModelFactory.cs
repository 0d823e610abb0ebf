/*
 * Creates search objects and entity models, handing each one the single data service client
 * injected into the factory. Every call builds a new instance; nothing is cached.
 */
using System.Runtime.Remoting.Contexts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ninject;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    class CrmModelFactory : ICrmModelFactory
    {
        private readonly IDataServiceClient client;

        /// <summary>
        /// Ninject calls this constructor and supplies the client from its bindings.
        /// </summary>
        [Inject]
        public CrmModelFactory(IDataServiceClient client)
        {
            this.client = client;
        }

        public ICrmSearch GetCrmSearch(string databaseGuid, Entity entity)
        {
            return new CrmSearch(databaseGuid, entity, client);
        }

        public ICrmSearch GetCrmActionSearch(string databaseGuid, Entity entity, string actionName)
        {
            return new CrmActionSearch(databaseGuid, entity, actionName, client);
        }

        public ICrmEntityModel GetCrmEntityModel(CrmEntity entity)
        {
            return new CrmEntityModel(entity, client);
        }

        /// <summary>
        /// Company and person models are built from the same CrmEntity type, so the caller decides
        /// which wrapper fits the record.
        /// </summary>
        public ICompanyModel GetCompanyModel(CrmEntity entity)
        {
            return new CompanyModel(entity, client);
        }

        public IPersonModel GetPersonModel(CrmEntity entity)
        {
            return new PersonModel(entity, client);
        }
    }
}
