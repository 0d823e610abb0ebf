/*
 * Turns Outlook recipients and message senders into EmailAddress objects that carry a Contact with
 * at least one usable email entry. GhostRecipient resolves the recipient and tries its address
 * entry first. It then falls back to an SMTP address or to an address written in brackets inside
 * the display name, and throws when none yields a valid address. GhostSender tries, in turn, the
 * Sender property, a recipient rebuilt from the sender type and address, the raw sender address
 * and the current session user. Whatever result it ends with goes to the supplied resolver.
 * Display names are split into first and last name by ParseFullName.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Common;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Exceptions;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Common.Helpers;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Utils
{
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Utils = PellaRel.Common.Utils;

    // ReSharper disable once InconsistentNaming
    public static class RecipientUtils
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Strips runs of single or double quotes at both ends, e.g. "\"First Last\"" becomes
        /// "First Last". An empty input does not match, so Groups[1] gives an empty string.
        /// </summary>
        private static readonly Regex reQuotes = new Regex("^(?:['\"]+)?(.+?)(?:['\"]+)?$");
        /// <summary>
        /// Each match is one whitespace-separated word; the trailing \s* absorbs the spaces, so
        /// group 1 holds just the word.
        /// </summary>
        private static readonly Regex reFullName = new Regex(@"([^\s]+)\s*");
        /// <summary>
        /// Matches an address in angle brackets or parentheses at the very end, e.g. 'First Last
        /// &lt;x&gt;' captures 'x'; Replace removes only the bracketed part and leaves the
        /// preceding space.
        /// </summary>
        private static readonly Regex reEmail = new Regex(@"(?:\(|<)([^>\s\)]+)(?:>|\))$");
        
        private static string UnquoteFullName(string fullName)
        {
            return reQuotes.Match(fullName).Groups[1].Value;
        }

        /// <summary>
        /// Returns a non-null EmailAddress or throws OutlookStorageException. The address entry is
        /// tried only when the recipient resolves. Otherwise, or when that yields nothing, the raw
        /// Address or a bracketed address in the name is used. A contact created here is named from
        /// the display name with any trailing bracketed address removed.
        /// </summary>
        public static EmailAddress GhostRecipient(string databaseGuid, Outlook.Recipient recipient, GhostingOptions ghostingOptions)
        {
            log.DebugFormat("Ghosting Recipient '{0}'('{1}')...", recipient.Name, recipient.Address);

            EmailAddress emailAddress = null;
            var email = string.Empty;
            // Сначала отделяем существующий mail-адрес, от имени
            var name = reEmail.Replace(recipient.Name ?? string.Empty, "");
            // Имя может содержать адрес в скобочках
            email = recipient.Address;

            // Address is read again after Resolve so that email reflects the resolved recipient.
            bool resolved = recipient.Resolved;
            if (!resolved)
            {
                resolved = recipient.Resolve();
                email = recipient.Address;
            }

            if (resolved)
            {
                log.DebugFormat("Recipient ['{0}'('{1}')] is resolved.", recipient.Name, email);

                // Try to parse it via the recipient's address entry.
                try
                {
                    // Errors from the address entry are only logged at debug level; emailAddress
                    // stays null and the fallbacks below apply.
                    using (var addressEntryWrapper = new AddressEntryWrapper(recipient.AddressEntry))
                        emailAddress = addressEntryWrapper.GhostContact(databaseGuid, ghostingOptions);
                }
                catch (Exception exp)
                {
                    log.Debug("Failed to get data from an address entry.", exp);
                }
            }
            else
            {
                log.Debug("Recipient is not resolved.");
            }

            if (emailAddress == null)
            {
                if (EmailAddressUtils.IsValidSMTPAddress(recipient.Address))
                {
                    // Passes the unmodified recipient.Name, so any bracketed part stays in the
                    // name given to ParseFullName.
                    emailAddress = GhostFromEmailAndFullName(databaseGuid, recipient.Address, recipient.Name);

                    if (emailAddress == null)
                        throw new OutlookStorageException(string.Format("Failed to get an email address from Outlook for recipient '{0}' (1).", recipient.Name));
                    log.DebugFormat("We've just created new contact-object (address: '{0}', name: '{1}'), because we cannot resolve a contact for the recipient.", recipient.Address, recipient.Name);
                }
                else
                {
                    // check if address within name and use it
                    log.DebugFormat("Trying to get an email address from a recipient name '{0}'.", recipient.Name);

                    // Group 1 is empty when the name has no trailing bracketed address, which
                    // leads to the exception below; only the entry is built here, and its Contact
                    // is filled in after this block.
                    email = reEmail.Match(recipient.Name).Groups[1].Value;
                    if (!string.IsNullOrEmpty(email) && Utils.IsValidEMail(email))
                    {
                        emailAddress = new EmailAddress();
                        emailAddress.EmailAddressEntry = new EmailAddressEntry {Email = email};
                    }
                    else
                        throw new OutlookStorageException(string.Format("Failed to get an email address from Outlook for recipient '{0}' (2).", recipient.Name));
                }
            }

            // From here emailAddress is non-null, since every branch above either set it or threw;
            // ToList in the else branch snapshots the empty entries so they can be removed from
            // the collection being iterated.
            if (emailAddress.Contact == null)
            {
                emailAddress.Contact = new Contact(emailAddress.EmailAddressEntry) {DatabaseGuid = databaseGuid};

                ParseFullName(name, emailAddress.Contact);
            }
            else
            {
                // Корректировка Email-ов, в случае если был добавлен пустой email-адрес, например, когда контакт ассоциирован с "кривым" Account-ом
                foreach (var emailAddressEntry in emailAddress.Contact.EmailAddressesEntries.Where(a => string.IsNullOrEmpty(a.Email)).ToList())
                    emailAddress.Contact.EmailAddressesEntries.Remove(emailAddressEntry);
            }

            // A contact left with no entries gets the EmailAddress's own entry, provided its
            // address is valid; otherwise the recipient cannot be ghosted and an exception is
            // thrown.
            if (emailAddress.Contact.EmailAddressesEntries.Count == 0)
            {
                // check if we've got an address before adding it
                if (!String.IsNullOrEmpty(emailAddress.EmailAddressEntry.Email) &&
                    Utils.IsValidEMail(emailAddress.EmailAddressEntry.Email))
                    emailAddress.Contact.EmailAddressesEntries.Add(emailAddress.EmailAddressEntry);
                else
                    throw new OutlookStorageException("Failed to get an email address from Outlook.");
            }
            log.DebugFormat("Recipient (EmailAddressEntry.Email '{0}', Contact.FullName: '{1}', Contact.EntryId: '{2}') is ghosted.",
                emailAddress.EmailAddressEntry.Email, emailAddress.Contact.FullName, emailAddress.Contact.EntryId);

            return emailAddress;
        }


        /// <summary>
        /// Returns null when no source gives an address. Each attempt that ends with a non-empty
        /// address returns at once, and every exit passes through the finally that adds the
        /// result's contact to bestContactDetailsResolver. Failures in the first two attempts are
        /// logged before the next one is tried. The raw-address step throws when it yields nothing.
        /// </summary>
        public static EmailAddress GhostSender(string databaseGuid, Outlook.MailItem email, GhostingOptions ghostingOptions, BestContactDetailsResolver bestContactDetailsResolver)
        {
            log.Debug("Ghosting Sender...");

            EmailAddress emailAddress = null;

            try
            {
                // Because mail message from NDR doesn't contain email, we should get email address from Sender
                // If sender from not resolved contact and system.sender==null we should get email from sender property
                // in string format "Name <email@domain.com>"
                // See BUG 4143, 4144
                if (AddinContext.OutlookVersion >= 14)
                {
                    // The Sender property is read through dynamic binding and cast to
                    // AddressEntry; this path runs only when AddinContext.OutlookVersion is 14 or
                    // higher.
                    dynamic dynSender = ((dynamic)email).Sender;
                    Outlook.AddressEntry sender = (Outlook.AddressEntry)dynSender;

                    try
                    {
                        if (sender != null)
                        {
                            using (var addressEntryWrapper = new AddressEntryWrapper(sender))
                            {
                                emailAddress = addressEntryWrapper.GhostContact(databaseGuid, ghostingOptions);
                                if (emailAddress != null)
                                {
                                    // An address entry that gives no contact gets a new one named
                                    // from sender.Name with any trailing bracketed address
                                    // removed.
                                    if (emailAddress.Contact == null)
                                    {
                                        Contact contact = new Contact(emailAddress.EmailAddressEntry) { DatabaseGuid = databaseGuid };
                                        ParseFullName(reEmail.Replace(sender.Name ?? string.Empty, ""), contact);
                                        emailAddress.Contact = contact;
                                    }
                                    return emailAddress;
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        log.Error("Failed to parser a sender using 'Sender' property.", exp);
                    }
                }

                // get email from either SenderEmailType or otherwise from fullname
                // should be in the way of Name <email@domain.com>"
                if (Utils.IsEmpty(email.SenderEmailType) == false &&
                    (EmailAddressUtils.IsExchangedAddressEntry(email.SenderEmailType) == true ||
                     EmailAddressUtils.IsSMTPAddressEntry(email.SenderEmailType) == true))
                {
                    log.DebugFormat("Sender email type is specified - {0}.", (object)email.SenderEmailType);
                    // Exchange senders are passed by their address alone, while SMTP senders are
                    // formatted as 'Name <address>' with an empty name when missing; outer quotes
                    // are then stripped before CreateRecipient.
                    var senderFullName = EmailAddressUtils.IsExchangedAddressEntry(email.SenderEmailType) ?
                        email.SenderEmailAddress : // entry#/em/cn=user
                        string.Format("{0} <{1}>",      // user name <user@domain.com>
                            Utils.IsEmpty(email.SenderName) ? string.Empty : email.SenderName,	
                            email.SenderEmailAddress);
                    log.DebugFormat("Trying to get Sender from for the name '{0}'", senderFullName);

                    var session = AddinContext.App.Session;
                    try
                    {
                        var recipient = session.CreateRecipient(UnquoteFullName(senderFullName));
                        if (recipient != null)
                        {
                            log.Debug("Recipient for the Sender is created.");
                            try
                            {
                                emailAddress = GhostRecipient(databaseGuid, recipient, ghostingOptions);
                                // A result with an empty address falls through to the next
                                // attempt, but emailAddress keeps that value unless a later step
                                // replaces it.
                                if (!string.IsNullOrEmpty(emailAddress.EmailAddressEntry.Email))
                                    return emailAddress;
                            }
                            catch (Exception exp)
                            {
                                log.Debug("Failed to parse the sender from a recipient.", exp);
                            }
                            finally
                            {
                                Marshalling.ReleaseOutlookObject(recipient);
                            }
                        }
                        else
                            log.Debug("Recipient for the Sender is not created.");
                    }
                    finally
                    {
                        // The session reference obtained above is released after use, whether the
                        // block returns, fails or falls through.
                        Marshalling.ReleaseOutlookObject(session);
                    }
                }

                // check sender email and fullname
                if (Utils.IsEmpty(email.SenderEmailAddress) == false &&
                    Utils.IsValidEMail(email.SenderEmailAddress))
                {
                    // This step does not return, so the current-user check below can still replace
                    // its result; a null result throws, skipping that check, though the outer
                    // finally still runs.
                    log.DebugFormat("Use SenderEmailAddress/SenderEmailAddress - '{0}'/'{1}'.", email.SenderEmailAddress, email.SenderName);
                    emailAddress = GhostFromEmailAndFullName(databaseGuid, email.SenderEmailAddress, email.SenderName);

                    if (emailAddress == null)
                        throw new Exception(string.Format("Failed to get an email address from Outlook for sender '{0}'", email.SenderName));
                }

                // Session and CurrentUser are released in the finally even when a return happens
                // inside the try.
                var session4CurrentUser = email.Session;
                var sessionUser = session4CurrentUser.CurrentUser;
                try
                {
                    // Reads as (sender name present and matching the current user's name via
                    // SameStr) or (sender name missing), so a message with no sender name is
                    // treated as sent by the current user.
                    if (!Utils.IsEmpty(email.SenderName) && Utils.SameStr(email.SenderName, sessionUser.Name) || 
                        Utils.IsEmpty(email.SenderName))
                    {
                        log.Debug("Sender is the current session user.");
                        
                        var session = AddinContext.App.Session;
                        try
                        {
                            // this code is being used when a sender name or email wasn't picked up from the addr record
                            var recipient = session.CreateRecipient(sessionUser.Address);
                            if (recipient != null)
                            {
                                try
                                {
                                    emailAddress = GhostRecipient(databaseGuid, recipient, ghostingOptions);
                                    if (!string.IsNullOrEmpty(emailAddress.EmailAddressEntry.Email))
                                        return emailAddress;
                                }
                                catch (Exception exp)
                                {
                                    log.Error(exp);
                                }
                                finally
                                {
                                    Marshalling.ReleaseOutlookObject(recipient);
                                }
                            }
                        }
                        finally
                        {
                            Marshalling.ReleaseOutlookObject(session);
                        }
                    }
                }
                finally
                {
                    Marshalling.ReleaseOutlookObject(session4CurrentUser);
                    Marshalling.ReleaseOutlookObject(sessionUser);
                }
            }
            finally
            {
                // save resolving contact inside emailAddress to Cache
                if (emailAddress != null)
                    bestContactDetailsResolver.Add(emailAddress.Contact);
            }

            if (emailAddress == null)
                log.Debug("The email sender address is empty.");

            return emailAddress;
        }

        /// <summary>
        /// Splits on whitespace after unquoting: the first word becomes FirstName and the rest are
        /// joined by single spaces into LastName, e.g. 'First Middle Last' gives 'First' and
        /// 'Middle Last'. With one word or none, the whole unquoted text becomes FirstName and
        /// LastName is empty.
        /// </summary>
        public static void ParseFullName(string fullName, Contact contact)
        {
            log.DebugFormat("Parsing full name '{0}'...", fullName);

            fullName = UnquoteFullName(fullName);

            var matches = reFullName.Matches(fullName);
            if (matches.Count > 1)
            {
                contact.FirstName = matches[0].Groups[1].Value;
                contact.LastName = matches.Cast<Match>().Where((m, index) => index > 0).Select(m => m.Groups[1].Value).Aggregate((lastName, part) => lastName = string.Format("{0} {1}", lastName, part));
            }
            else
            {
                contact.FirstName = fullName;
                contact.LastName = string.Empty;
            }

            log.DebugFormat("FirstName = '{0}', LastName = '{1}'", contact.FirstName, contact.LastName);
        }

        /// <summary>
        /// Builds a standalone contact named from fullName and gives it the address; returns null
        /// when AddEmailAddressEntry returns no entry.
        /// </summary>
        private static EmailAddress GhostFromEmailAndFullName(string databaseGuid, string email, string fullName)
        {
            var contact = new Contact {DatabaseGuid = databaseGuid};

            ParseFullName(fullName, contact);

            var emailAddressEntry = contact.AddEmailAddressEntry(email);

            if (emailAddressEntry != null)
                return new EmailAddress(emailAddressEntry, contact);

            return null;
        }
    }
}
