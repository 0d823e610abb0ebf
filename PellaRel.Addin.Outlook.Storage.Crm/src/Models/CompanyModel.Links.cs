/*
 * Fetches the person linked to a company record and wraps it as a person model, using the data
 * service client and the company's database id. GetPerson runs the query as a long-running task on
 * the default scheduler. A continuation then turns the first result into a new Person whose
 * RawData is a JSON copy of six selected fields.
 */
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Configuration;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    partial class CompanyModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Task<IPersonModel> GetPerson()
        {
            return Task.Factory.StartNew(() =>
            {
                // Queries the Company source under "{Id}/owner" and reads the results as Person.
                // If this fails, task.Result in the continuation rethrows it as an
                // AggregateException, so the returned task faults too.
                return client.GetEntities<Person>(crmEntity.DatabaseGuid, null, "Company", $"{crmEntity.Id}/owner", null, null);
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).ContinueWith((task) =>
            {
                // Only the first match is used; an empty result completes the task with null
                // rather than faulting it.
                var person = task.Result.FirstOrDefault();
                if (person != null)
                {
                    var toSerializeObject = new
                    {
                        person.Id,
                        person.Name,
                        person.FirstName,
                        person.LastName,
                        person.Salutation,
                        person.Description
                    };
                    // RawData holds only the six projected fields, not the whole record the query
                    // returned.
                    var rawData = JsonConvert.SerializeObject(toSerializeObject);
                    
                    
                    var customPerson = new Person(crmEntity.DatabaseGuid)
                    {
                        RawData = rawData,
                        EntityType = EntityType.Models.Person,
                        Id = person.Id,
                        Name = person.Name,
                        FirstName = person.FirstName,
                        LastName = person.LastName,
                        Salutation = person.Salutation,
                        Description = person.Description
                    };

                    return new PersonModel(customPerson, client) as IPersonModel;
                }
                else
                {
                    return null;
                }

            }, CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
        }

        public CrmEntity GetEntity()
        {
            // Returns the same instance the model wraps, not a copy.
            return CrmEntity;
        }
    }
}
