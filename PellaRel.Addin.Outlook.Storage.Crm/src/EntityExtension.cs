/*
 * Reads an entity's "$uri" value as a string, through a Get extension.
 */
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Crm
{
    internal static class EntityExtension
    {
        public static string GetUri(this Entity entity)
        {
            return entity.Get("$uri").ToString();
        }
    }
}
