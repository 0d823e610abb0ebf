/*
 * Merges names for contacts that share a primary email. Add records each contact that has an email
 * and keeps the best first and last name seen so far for that email, compared case-insensitively.
 * Resolve then writes those names back onto every recorded contact, so all Add calls must come
 * before Resolve.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Common.Helpers
{
    public class ContactDetails
    {
        public string FirstName { set; get; }
        public string LastName { set; get; }

        public ContactDetails()
        {
        }
    }

    public class BestContactDetailsResolver
    {
        private Dictionary<string, ContactDetails> contactsDetails = null;
        private List<Contact> contacts = null;

        public BestContactDetailsResolver()
        {
            contactsDetails = new Dictionary<string, ContactDetails>(StringComparer.OrdinalIgnoreCase);
            contacts = new List<Contact>();
        }

        public void Add(Contact contact)
        {
            if (contact == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(contact.PrimaryEmail))
            {
                return;
            }

            // Contacts without any name are still kept so Resolve can fill them in from others
            // with the same email.
            contacts.Add(contact);

            if (string.IsNullOrEmpty(contact.FirstName) && string.IsNullOrEmpty(contact.LastName))
            {
                return;
            }

            ContactDetails contactDetails = null;
            if (contactsDetails.ContainsKey(contact.PrimaryEmail))
            {
                contactDetails = contactsDetails[contact.PrimaryEmail];
            }
            else
            {
                contactDetails = new ContactDetails();
                contactsDetails.Add(contact.PrimaryEmail, contactDetails);
            }

            // The first non-empty name wins, except that a stored name containing '@' is replaced
            // by a later one without '@'. So 'ann@x' then 'Ann' gives 'Ann', and a later 'Anna'
            // leaves 'Ann'. Each name part is decided separately.
            if ((string.IsNullOrEmpty(contactDetails.FirstName) && string.IsNullOrEmpty(contact.FirstName) == false) || 
                (string.IsNullOrEmpty(contactDetails.FirstName) == false && contactDetails.FirstName.Contains("@") && 
                string.IsNullOrEmpty(contact.FirstName) == false && contact.FirstName.Contains("@") == false))
            {
                contactDetails.FirstName = contact.FirstName;
            }

            if ((string.IsNullOrEmpty(contactDetails.LastName) && string.IsNullOrEmpty(contact.LastName) == false) ||
                (string.IsNullOrEmpty(contactDetails.LastName) == false && contactDetails.LastName.Contains("@") &&
                string.IsNullOrEmpty(contact.LastName) == false && contact.LastName.Contains("@") == false))
            {
                contactDetails.LastName = contact.LastName;
            }
        }

        public void Resolve()
        {
            foreach (var contact in contacts)
            {
                var contactDetails = Resolve(contact.PrimaryEmail);
                if (contactDetails != null)
                {
                    // Both parts are overwritten, so if the entry holds only a first name, the
                    // contact's last name becomes null.
                    contact.FirstName = contactDetails.FirstName;
                    contact.LastName = contactDetails.LastName;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty email or one with no named entry; such contacts keep their own
        /// names.
        /// </summary>
        private ContactDetails Resolve(string email)
        {
            ContactDetails contactDetails = null;
            if (string.IsNullOrEmpty(email) == false && contactsDetails.ContainsKey(email))
            {
                contactDetails = contactsDetails[email];
            }

            return contactDetails;
        }
    }
}
