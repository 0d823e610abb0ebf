/*
 * Builds the Outlook item wrapper that matches either a live COM item or an entity. An entity's
 * wrapper is opened through its entry ID and store ID. Either method throws when the type has no
 * wrapper.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    internal static class ItemWrapperFactory
    {
        public static OutlookItemWrapper CreateWrapper(object item)
        {
            OutlookItemWrapper result = null;
            // These checks are not chained with else, so if several match, the last assignment
            // wins.
            if (item is Microsoft.Office.Interop.Outlook.ContactItem)
            {
                result = new ContactItemWrapper(item);
            }

            if (item is Microsoft.Office.Interop.Outlook.MailItem)
            {
                result = new MailItemWrapper(item);
            }

            if (item is Microsoft.Office.Interop.Outlook.AppointmentItem)
            {
                result = new AppointmentItemWrapper(item);
            }

            if (result == null)
            {
                // No wrapper has taken the COM item, so it is released here before the exception
                // leaves.
                Marshalling.ReleaseOutlookObject(item);

                throw new System.Exception(string.Format("No wrapper is defined for the type '{0}'.", item.GetType().Name));
            }

            return result;
        }

        public static OutlookItemWrapper CreateWrapperByEntity(Entity entity)
        {
            OutlookItemWrapper result = null;

            if (entity is Contact)
            {
                // Entity.Store is dereferenced, so it must be set for every entity passed in.
                result = new ContactItemWrapper(entity.EntryId, entity.Store.EntryId);
            }

            if (entity is Email)
            {
                result = new MailItemWrapper(entity.EntryId, entity.Store.EntryId);
            }

            if (entity is Meeting)
            {
                result = new AppointmentItemWrapper(entity.EntryId, entity.Store.EntryId);
            }

            if (result == null)
            {
                // Nothing was opened on this path, so there is nothing to release before throwing.
                throw new System.Exception(string.Format("No wrapper is defined for the type '{0}'.", entity.GetType().Name));
            }

            return result;
        }
    }
}
