/*
 * Adds GetEmail, which reads a CRM entity's Email1 field as a string.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Storages
{
    static class CrmEntityExtension
    {
        public static string GetEmail(this CrmEntity crmEntity)
        {
            return Utils.ToString(crmEntity.Get("Email1"));
        }
    }
}
