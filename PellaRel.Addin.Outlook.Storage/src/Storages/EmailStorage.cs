/*
 * Specializes the entity storage for emails. Only emails with an Outlook entry id are processed.
 * Within the base update, GetChildEntities replaces the sender and each To and CC recipient with
 * address objects built from cached address entries and contacts ghosted through the contact
 * storage, all attached to the email's session. LoadDataToSync also loads the sync data of those
 * contacts. CRM loading is not supported for emails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;

namespace PellaRel.Addin.Outlook.Storage.Storages
{
    class EmailStorage : EntityStorage
    {
        [Ninject.Inject]
        public ContactStorage ContactStorage { get; set; }

        /// <summary>
        /// With false, the base save step writes an email to the cache only when sync data was
        /// loaded.
        /// </summary>
        protected override bool AlwaysSaveToCache
        {
            get
            {
                return false;
            }
        }

        public override Entity UpdateEntityByDataFromOutlookAndCache(Entity entityGhost, GhostingOptions ghostingOptions, 
            bool loadDataToSync = false, bool lockSaving = true)
        {
            // Emails without an Outlook entry id return null before any session is opened.
            if (entityGhost == null || string.IsNullOrEmpty(entityGhost.EntryId))
                return null;
            return base.UpdateEntityByDataFromOutlookAndCache(entityGhost, ghostingOptions, loadDataToSync, lockSaving);
        }

        public override System.Threading.Tasks.Task<bool> LoadCrmInfo(Entity entity)
        {
            // Emails have no CRM lookup of their own, so any call throws.
            throw new NotSupportedException();
        }

        protected override void LoadDataToSync(Entity entity, GhostingOptions ghostingOptions, Cache.Abstract.ICacheStorage cacheStorage)
        {
            base.LoadDataToSync(entity, ghostingOptions, CacheStorage);

            var email = entity as Email;

            // The sender's contact is loaded when there is a sender; To and CC contacts always are.
            if (email.Sender != null)
            {
                OutlookStorage.GetEntityDataToSync(email.Sender.Contact, ghostingOptions, cacheStorage);
            }

            // Union skips To and CC entries that compare equal, so such a recipient's contact is
            // loaded once.
            foreach (var emailAddress in email.To.Union(email.CC))
                OutlookStorage.GetEntityDataToSync(emailAddress.Contact, ghostingOptions, cacheStorage);
        }

        protected override void GetChildEntities(Entity entity, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            var email = entity as Email;
            // Runs twice per base update: on the ghost and again on the merged cached email.
            LoadEmailSender(email, loadDataToSync, ghostingOptions);
            LoadEmailRecipients(email, email.To, loadDataToSync, ghostingOptions);
            LoadEmailRecipients(email, email.CC, loadDataToSync, ghostingOptions);
        }

        private void LoadEmailSender(Email email, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            if (email.Sender != null)
            {
                // The contact joins the email's session and takes the email's database guid before
                // it is ghosted, so its cache lookups happen in the same session and database.
                email.Sender.Contact.AttachToSessionFromCacheableObject(email);
                Entity.RecursivelySetNewDatabaseGuid(email.Sender.Contact, email.DatabaseGuid, true);
                // lockSaving is false because this nested update runs inside the email's own
                // update, which may already hold the save lock.
                var contactGhost = ContactStorage.UpdateEntityByDataFromOutlookAndCache(email.Sender.Contact, ghostingOptions, loadDataToSync, lockSaving: false) as Contact;
                email.Sender.EmailAddressEntry.AttachToSessionFromCacheableObject(email);
                var emailAddress = new EmailAddress(
                    CacheStorage.LoadCachedEntity(email.Sender.EmailAddressEntry, true) as EmailAddressEntry, 
                    contactGhost);
                emailAddress.AttachToSessionFromCacheableObject(email);
                // The sender becomes the cached address that pairs the cached address entry with
                // the ghosted contact.
                email.Sender = CacheStorage.LoadCachedEntity(emailAddress, true) as EmailAddress;
            }
        }

        private void LoadEmailRecipients(Email email, IList<EmailAddress> recipients, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            if (recipients == null)
                return;

            // ToList takes a snapshot, so the loop can remove and add items in recipients without
            // changing the sequence it enumerates.
            foreach (var emailAddress in recipients.ToList())
            {
                emailAddress.Contact.AttachToSessionFromCacheableObject(email);
                Entity.RecursivelySetNewDatabaseGuid(emailAddress.Contact, email.DatabaseGuid, true);
                var contactGhost = ContactStorage.UpdateEntityByDataFromOutlookAndCache(emailAddress.Contact, ghostingOptions, loadDataToSync, lockSaving: false) as Contact;
                emailAddress.EmailAddressEntry.AttachToSessionFromCacheableObject(email);
                var newEmailAddress = new EmailAddress(
                    CacheStorage.LoadCachedEntity(emailAddress.EmailAddressEntry, true) as EmailAddressEntry,
                    contactGhost);
                newEmailAddress.AttachToSessionFromCacheableObject(email);
                newEmailAddress = CacheStorage.LoadCachedEntity(newEmailAddress, true) as EmailAddress;

                // Each original is removed and its replacement is appended. For [a, b, c] this
                // gives [b, c, a'], then [c, a', b'], then [a', b', c'], so the original order
                // survives.
                recipients.Remove(emailAddress);
                recipients.Add(newEmailAddress);
            }
        }
    }
}
