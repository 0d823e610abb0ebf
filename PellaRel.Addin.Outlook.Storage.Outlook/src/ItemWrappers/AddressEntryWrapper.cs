using System;
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage.Outlook.Utils;
using ExchangeUserOutlook = Microsoft.Office.Interop.Outlook.ExchangeUser;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    /// <summary>
    /// Wraps one Outlook address entry so it can be turned into an email address with a linked
    /// contact; the generic entity fill and save members are not supported here.
    /// </summary>
    internal class AddressEntryWrapper : OutlookItemWrapper
    {
        private readonly Microsoft.Office.Interop.Outlook.AddressEntry addressEntry;

        protected override object outlookItem
        {
            get
            {
                return addressEntry;
            }
        }

        /// <summary>
        /// If the lookup throws, the wrapper is disposed before the exception is rethrown, so a
        /// half-built wrapper never reaches the caller.
        /// </summary>
        public AddressEntryWrapper(string addressEntryId)
        {
            try
            {
                addressEntry = GetAddressEntryFromID(addressEntryId);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A null argument is accepted and leaves the entry null; any other object that is not an
        /// address entry is released and rejected.
        /// </summary>
        public AddressEntryWrapper(object addressEntry)
        {
            this.addressEntry = addressEntry as Microsoft.Office.Interop.Outlook.AddressEntry;

            if (this.addressEntry == null && addressEntry != null)
            {
                // The passed COM object is released here because the caller gives up ownership and
                // nothing else will hold it after the throw.
                Marshalling.ReleaseOutlookObject(addressEntry);

                Dispose();
                throw new Exception("this is not address entry");
            }
        }

        public override Entity FillKeyDataInEntityFromCOMObject(string databaseGuid, GhostingOptions ghostingOptions)
        {
            throw new NotSupportedException();
        }

        public override void FillAllDataInEntityFromCOMObject(Entity entity, GhostingOptions ghostingOptions)
        {
            throw new NotSupportedException();
        }

        public override void FillDataForSaveToCrmWithOverrideFromCOMObject(Entity entity, GhostingOptions ghostingOptions)
        {
            throw new NotSupportedException();
        }

        protected override Dictionary<string, object> GetDataForSaveInOutlook(Entity entity)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null when the final address is not a valid SMTP address, even though a contact
        /// may already have been built.
        /// </summary>
        public EmailAddress GhostContact(string databaseGuid, GhostingOptions ghostingOptions)
        {
            // attention: address.SMTPAddress is very slow
            // attention: if there is "x.500" or another strange type of address - and if we set Outlook security to high, then there will be a security question
            // attention: "x.500" address entries always are of type "EX", even when only one user has access to the mailbox, it has no email address
            var emailAddress = GetSmtpAddress();

            log.DebugFormat("The email address from an address entry (type = '{0}') is '{1}'.", addressEntry.Type, emailAddress);

            var result = new EmailAddress();
            result.EmailAddressEntry = new EmailAddressEntry {Email = emailAddress};

            // now we create an entity of the Contact type, in order to fill the entity's "contact" field

            Microsoft.Office.Interop.Outlook.ContactItem recipientContact = addressEntry.GetContact();

            if (recipientContact != null)
            {
                log.Debug("Contact is received from Recipient.");

                // The contact wrapper is disposed at the end of this block, so only the filled
                // entity outlives it.
                using (var wrapper = new ContactItemWrapper(recipientContact))
                {
                    result.Contact = wrapper.FillKeyDataInEntityFromCOMObject(databaseGuid, ghostingOptions) as Contact;
                }
            }
            else
            {
                log.Debug("Contact is not received from Recipient, and we try to get, maybe it is exchange user");

                // if we reach this point, GetContact of address entry returns null, and maybe it is exchange user
                if (EmailAddressUtils.IsExchangedAddressEntry(addressEntry.Type))
                {
                    // this address entry is an ExchangeUser
                    result.Contact = GhostExchangeUser();
                }
                else
                {
                    // this entry is not ExchangeUser and entryContact is null
                    log.Debug("No, it is not exchange address, and we have no entryContact still");
                }
            }

            // if we have no Contact yet - we create new one
            if (result.Contact == null)
            {
                // Fallback when neither the linked contact nor the Exchange user gave a contact:
                // the name is parsed from the entry's display name.
                result.Contact = new Contact();
                result.Contact.DatabaseGuid = databaseGuid;
                result.Contact.ParseFullName(addressEntry.Name);

                log.Debug(string.Format("We've created Contact(FirstName = '{0}', LastName = '{1}') for email entry '{2}'", result.Contact.FirstName, result.Contact.LastName, emailAddress));
            }

            // The entry's own address is added only when the contact has no addresses yet, so
            // addresses from the contact or Exchange user are kept.
            if (result.Contact != null && result.Contact.EmailAddressesEntries.Count == 0)
            {
                result.Contact.EmailAddressesEntries.Add(result.EmailAddressEntry);
            }

            // This check runs after the contact is built, so the contact work is done even for
            // entries that end up rejected.
            if (!result.EmailAddressEntry.Email.IsValidSMTPAddress())
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Get SMTP email address from recipient or addressEntry
        /// </summary>
        /// <returns></returns>
        public string GetSmtpAddress()
        {
            // Slow with older edition of Exchange server
            // But if we use recipient.Address, error 287 occurs
            var smtpAddress = addressEntry.Address;

            // Lookups go from cheapest to costliest: the plain address, then the Exchange primary
            // SMTP address, then the MAPI property.
            if (!smtpAddress.IsValidSMTPAddress())
            {
                // Сan't find a method that works in all cases :(
                // http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.addressentry.aspx
                // http://support.microsoft.com/kb/q316209/
                ExchangeUserOutlook exchUser = null;
                try
                {
                    // Only "EX" entries can give an Exchange user; other types skip to the
                    // property lookup.
                    if (addressEntry.Type == "EX")
                    {
                        exchUser = addressEntry.GetExchangeUser();
                        if (exchUser != null)
                        {
                            smtpAddress = exchUser.PrimarySmtpAddress;
                        }
                    }
                }
                finally
                {
                    // Released in finally so the Exchange user COM object is freed even if reading
                    // PrimarySmtpAddress throws.
                    Marshalling.ReleaseOutlookObject(exchUser);
                }
            }

            if (!smtpAddress.IsValidSMTPAddress())
            {
                // Last resort; the result is returned even if it is still not a valid SMTP
                // address, and callers must check it.
                smtpAddress = PellaRel.Common.Utils.ToString(GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E"));
            }
            return smtpAddress;
        }

        private static dynamic GetAddressEntryFromID(string addressEntryId)
        {
            dynamic addressEntry = null;
            try
            {
                var explorer = AddinContext.App.ActiveExplorer();
                var mapiNameSpace = explorer.Session;

                try
                {
                    addressEntry = mapiNameSpace.GetAddressEntryFromID(addressEntryId);
                }
                finally
                {
                    // The namespace and explorer are released in both the success and failure
                    // paths; only the address entry is handed back.
                    Marshalling.ReleaseOutlookObject(mapiNameSpace);
                    Marshalling.ReleaseOutlookObject(explorer);
                }
            }
            catch (Exception ex)
            {
                // The original exception is wrapped and only its message is kept, together with
                // the identifier that failed.
                throw new Exception(string.Format("Error '{0}' of getting of address entry for this identifier: addressEntryId = '{1}'", ex.Message, addressEntryId));
            }

            return addressEntry;
        }

        private Contact GhostExchangeUser()
        {
            //  Users in the Global Address List have their FirstName, LastName, and PrimarySmtpAddress information available by default. All other information must be fetched via the Outlook object model provided via the GetExchangeUser() method of the OutlookObject interface.

            ExchangeUserOutlook exchUser = null;

            log.Debug("Trying to ghost Contact as ExchangeUser...");

            // Only "EX" entries are asked for an Exchange user; any other type returns null
            // through the check below.
            if (addressEntry.Type == "EX")
            {
                exchUser = addressEntry.GetExchangeUser();
            }

            try
            {
                if (exchUser == null)
                {
                    log.Debug("No exchange user is found.");
                    return null;
                }

                var result = new Contact
                {
                    FirstName = exchUser.FirstName,
                    LastName = exchUser.LastName
                };
                result.AddEmailAddressEntry(exchUser.PrimarySmtpAddress);

                log.DebugFormat("ExchangeUser is found. Name = '{0} {1}', Email = '{2}'", result.FirstName, result.LastName, result.EmailAddressesEntries.Count > 0 ? result.EmailAddressesEntries[0].Email : "");

                return result;
            }
            finally
            {
                // The finally also runs on the early null return, which is harmless since
                // releasing is attempted on a null reference.
                Marshalling.ReleaseOutlookObject(exchUser);
            }
        }
    }
}
