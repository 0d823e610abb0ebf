/*
 * Stores an entity's sync direction as a "SyncDirection" property and reads it back as an integer
 * cast to the enum. Clearing to None removes the property, and the title is looked up from the
 * value read back.
 */
using System;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage
{
    public static class EntitySyncExtension
    {
        private const string PROP_SYNC_DIRECTION = "SyncDirection";

        public static void SetSyncDirection(this Entity entity, SyncDirection syncDirection)
        {
            // None is never stored, so a missing property is how it is kept.
            if (syncDirection == SyncDirection.None)
                entity.Delete(PROP_SYNC_DIRECTION);
            else
                entity.Set(PROP_SYNC_DIRECTION, syncDirection);
        }

        public static SyncDirection GetSyncDirection(this Entity entity)
        {
            try
            {
                // A missing property yields 0 through the null fallback before conversion.
                return (SyncDirection) Convert.ToInt32(entity.Get(PROP_SYNC_DIRECTION) ?? 0);
            }
            catch (ArgumentException)
            {
                return SyncDirection.None;
            }
        }

        public static string GetSyncDirectionTitle(this Entity entity)
        {
            switch (entity.GetSyncDirection())
            {
                case SyncDirection.ToOutlook:
                    return "to Outlook";
                case SyncDirection.ToCrm:
                    return "to CRM";
                case SyncDirection.ToCache:
                    return "to Cache";
                default:
                    // None and any unlisted value have no title and throw.
                    throw new InvalidOperationException();
            }
        }
    }
}
