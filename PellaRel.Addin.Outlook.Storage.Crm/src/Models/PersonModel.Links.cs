/*
 * Looks up the company linked to a person record and returns it as a company model. GetCompany
 * runs the lookup as a long-running background task. A continuation then keeps only the first
 * result's Id and builds a Company whose RawData is just that Id, so the returned model carries no
 * other fields.
 */
using Newtonsoft.Json;
using System.Diagnostics.Contracts;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Configuration;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    partial class PersonModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Task<ICrmEntityModel> GetCompany()
        {
            return Task.Factory.StartNew(() =>
            {
                // Uses the Company source with "{Id}/owner" and reads the results as Person, the
                // same query as the company model's GetPerson. Only the Id of the first result is
                // used below.
                return client.GetEntities<Person>(crmEntity.DatabaseGuid, null, "Company", $"{crmEntity.Id}/owner",
                    null, null);
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).ContinueWith((task) =>
            {
                // No result gives a null model rather than an exception. A failed query instead
                // rethrows through task.Result.
                if (task.Result.Count > 0)
                {
                    var company = task.Result[0];
                    var toSerializeObject = new
                    {
                        company.Id
                    };
                    var rawData = JsonConvert.SerializeObject(toSerializeObject);
                    var customCompany = new Company(crmEntity.DatabaseGuid)
                    {
                        RawData = rawData,
                        EntityType = EntityType.Models.Company,
                        Id = company.Id
                    };
                    return new CompanyModel(customCompany, client) as ICrmEntityModel;
                }
                else
                {
                    return null;
                }
            }, CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
        }

        public CrmEntity GetEntity()
        {
            return crmEntity;
        }
    }
}
