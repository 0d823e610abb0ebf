/*
 * Resolves a meeting's organizer and attendees into contacts and email addresses taken from the
 * cache, all in the meeting's session and database. GetChildEntities swaps the organizer and each
 * attendee for refreshed objects. LoadDataToSync adds the organizer's and attendees' contacts to
 * the data gathered by the base class. Meetings cannot be looked up in CRM on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;

namespace PellaRel.Addin.Outlook.Storage.Storages 
{
    class MeetingStorage : EntityStorage
    {
        [Ninject.Inject]
        public ContactStorage ContactStorage { get; set; }

        public override System.Threading.Tasks.Task<bool> LoadCrmInfo(Common.Entities.Entity entity)
        {
            // Meetings are not looked up in CRM on their own, as e-mails are not.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The base entity data is gathered first; then each related contact is handed to
        /// OutlookStorage with the same ghosting options and cache.
        /// </summary>
        protected override void LoadDataToSync(Common.Entities.Entity entity, GhostingOptions ghostingOptions, ICacheStorage cacheStorage)
        {
            base.LoadDataToSync(entity, ghostingOptions, cacheStorage);

            // The entity must be a Meeting; for any other type the cast gives null.
            var meeting = entity as Meeting;

            // Load organizer
            if (meeting.Orgonizer != null && meeting.Orgonizer.Contact != null)
            {
                OutlookStorage.GetEntityDataToSync(meeting.Orgonizer.Contact, ghostingOptions, cacheStorage);
            }

            foreach (var ea in meeting.Attendees)
            {
                OutlookStorage.GetEntityDataToSync(ea.Contact, ghostingOptions, cacheStorage);                
            }
        }

        /// <summary>
        /// Only an existing organizer is replaced. The attendees list is changed in place rather
        /// than being swapped for a new list.
        /// </summary>
        protected override void GetChildEntities(Common.Entities.Entity entity, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            var meeting = entity as Meeting;

            if (meeting.Orgonizer != null)
            {
                meeting.Orgonizer = LoadMeetingOrganizer(meeting, meeting.Orgonizer, loadDataToSync, ghostingOptions);
            }
           
            LoadMeetingAttendees(meeting, meeting.Attendees, loadDataToSync, ghostingOptions);
        }

        private void LoadMeetingAttendees(Meeting meeting, IList<EmailAddress> attendees, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            log.Debug("Loading attendee contacts...");

            // Iterating over a ToList copy lets the loop remove and add items in the real list.
            // For example, [A, B] becomes [B, A'] and then [A', B'], so the original order is
            // kept.
            foreach (var cc in attendees.ToList())
            {
                var ghost = cc;
                // Attendees without an email address are dropped from the meeting rather than
                // resolved.
                if (string.IsNullOrEmpty(ghost.EmailAddressEntry.Email))
                {
                    log.DebugFormat("We remove attendee, because email address is empty for this attendee '{0}'", ghost.Contact != null ? ghost.Contact.FullName : "<noname>");
                    attendees.Remove(ghost);
                    continue;
                }

                log.DebugFormat("Email address is '{0}'.", ghost.EmailAddressEntry.Email);

                // An attendee with no contact gets one built from its address entry and stamped
                // with the meeting's database.
                if (ghost.Contact == null)
                    ghost.Contact = new Contact(ghost.EmailAddressEntry) { DatabaseGuid = meeting.DatabaseGuid };

                ghost.Contact.AttachToSessionFromCacheableObject(meeting);

                Common.Entities.Entity.RecursivelySetNewDatabaseGuid(ghost.Contact, meeting.DatabaseGuid, true);
                // The contact that ContactStorage returns, not the ghost, is linked to the
                // refreshed address.
                var contact = ContactStorage.UpdateEntityByDataFromOutlookAndCache(ghost.Contact, ghostingOptions, loadDataToSync, true) as Contact;

                ghost.EmailAddressEntry.AttachToSessionFromCacheableObject(meeting);
                var refreshedEmailAddress = new EmailAddress(CacheStorage.LoadCachedEntity(ghost.EmailAddressEntry, true) as EmailAddressEntry, contact);
                refreshedEmailAddress.AttachToSessionFromCacheableObject(meeting);

                // The new address is passed through the cache, and whatever the cache returns is
                // what goes into the list.
                refreshedEmailAddress = CacheStorage.LoadCachedEntity(refreshedEmailAddress, true) as EmailAddress;

                attendees.Remove(ghost);
                attendees.Add(refreshedEmailAddress);
            }

            log.Debug("Attendee contacts are loaded.");
        }
        
        /// <summary>
        /// Each missing piece throws a plain Exception. Unlike attendees, an organizer without a
        /// contact is never created here.
        /// </summary>
        private EmailAddress LoadMeetingOrganizer(Meeting meeting, EmailAddress organizerGhost, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            if (meeting == null)
                throw new Exception("meeting is null");

            if (organizerGhost == null)
                throw new Exception("organizerGhost is null");

            var orgonizer = organizerGhost.Contact;

            if (orgonizer == null)
                throw new Exception("contact is null");

            orgonizer.AttachToSessionFromCacheableObject(meeting);

            //force create unique
            Common.Entities.Entity.RecursivelySetNewDatabaseGuid(orgonizer, meeting.DatabaseGuid, true);
            // The "as" cast yields null if ContactStorage returns something other than a Contact,
            // and the check after it catches that.
            orgonizer = ContactStorage.UpdateEntityByDataFromOutlookAndCache(orgonizer, ghostingOptions, loadDataToSync, true) as Contact;
            
            if (orgonizer == null)
                throw new Exception("contact from cache is null");
            
            if (organizerGhost.EmailAddressEntry == null)
                throw new Exception("organizerGhost.EmailAddressEntry is null");

            organizerGhost.EmailAddressEntry.AttachToSessionFromCacheableObject(meeting);

            // This follows the same two-step cache refresh as attendees: the cached address entry
            // is paired with the refreshed contact, and then the pair is passed through the cache.
            var refreshedEmailAddress = new EmailAddress(CacheStorage.LoadCachedEntity(organizerGhost.EmailAddressEntry, true) as EmailAddressEntry, orgonizer);
            refreshedEmailAddress.AttachToSessionFromCacheableObject(meeting);

            refreshedEmailAddress = CacheStorage.LoadCachedEntity(refreshedEmailAddress, true) as EmailAddress;

            return refreshedEmailAddress;
        }
    }    
}
