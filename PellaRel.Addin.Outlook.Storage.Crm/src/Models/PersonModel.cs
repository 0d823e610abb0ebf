/*
 * Wraps a CRM person record and adds a settable PrimaryEmail, which stays null until it is
 * assigned.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    internal partial class PersonModel : CrmEntityModel, IPersonModel
    {
        public string PrimaryEmail { get; set; }

        public PersonModel(CrmEntity crmEntity, IDataServiceClient client) : base(crmEntity, client)
        {
        }
    }
}
