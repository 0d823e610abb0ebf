/*
 * Identifies a CRM record by its database GUID and record id, both set by the constructor and both
 * changeable afterwards. IsEmpty looks only at CrmId, so a key that has a database GUID but no id
 * still counts as empty.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Meta;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.DataService.Meta.Model.Elements;
using PellaRel.Addin.Outlook.Common.Dynamic;

namespace PellaRel.Addin.Outlook.Storage.Cache.Abstract
{
    public class CrmKey
    {
        public CrmKey(string databaseGuid, string crmId)
        {
            DatabaseGuid = databaseGuid;
            CrmId = crmId;
        }

        public string DatabaseGuid { get; set; }
        public string CrmId { get; set; }

        /// <summary>
        /// A key without a record id names no record.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(CrmId);
        }
    }
}
