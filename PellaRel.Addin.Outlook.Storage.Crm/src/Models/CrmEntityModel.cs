/*
 * Pairs one CRM entity with the data service client and writes it back to the store. Save sends
 * the entity's RawData JSON as a patch when the entity already has an Id, or posts it to the
 * entity's SourceName as a new record otherwise. In both cases it stores the Id the service
 * returns.
 */
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    class CrmEntityModel : ICrmEntityModel
    {
        protected readonly IDataServiceClient client;
        protected readonly CrmEntity crmEntity;

        public CrmEntity CrmEntity { get { return crmEntity; } }

        public CrmEntityModel(CrmEntity entity, IDataServiceClient client)
        {
            this.crmEntity = entity;
            this.client = client;
        }
        
        public Task Save()
        {
            return Task.Factory.StartNew(() =>
            {
                // The entity must be a CustomExpandoObject or this cast throws. RawData is parsed
                // into a field-to-value dictionary that becomes the request body.
                var json = JsonConvert.DeserializeObject<System.Collections.Generic.IDictionary<string, object>>(((CustomExpandoObject)crmEntity).RawData);

                // A null or empty Id marks a record not yet stored.
                if (!string.IsNullOrEmpty(crmEntity.Id))
                {
                    crmEntity.Id = client.PatchData(crmEntity.DatabaseGuid, crmEntity.Id, json);
                }
                else
                {
                    crmEntity.Id = client.PostData(crmEntity.DatabaseGuid, crmEntity.SourceName, json);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}
