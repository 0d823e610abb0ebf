using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Meta;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Common.Models.QueryEntityModels;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.DataService.Meta.Model.Elements;
using PellaRel.DataService.Meta.Model.Abstract;
using PellaRel.DataService.Meta.Utils;
using PellaRel.Addin.Outlook.Common.Dynamic;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    /// <summary>
    /// Identifies a record by database and record id.
    /// </summary>
    public class CrmKey
    {
        /// <summary>
        /// Database that holds the record.
        /// </summary>
        public string DatabaseGuid { get; set; }
        /// <summary>
        /// Record id within that database.
        /// </summary>
        public string CrmId { get; set; }
    }
}
