/*
 * Wraps an Outlook ContactItem COM object and converts it to and from the add-in's Contact entity.
 * A wrapper is built either from a live item or by looking one up by entry ID and store ID, and a
 * failed construction disposes the wrapper before rethrowing. Three fill methods read the item
 * into a Contact at increasing depth, and each gathers addresses through CreateEmailList.
 * GetDataForSaveInOutlook goes the other way: it maps entity values to Outlook property names, and
 * GetAddressDataToSave adds the address fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Outlook.Utils;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Contact = PellaRel.Addin.Outlook.Common.Entities.Contact;
using Exception = System.Exception;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    /// <summary>
    /// Wrapper class for handling contact entities
    /// </summary>
    internal class ContactItemWrapper : OutlookItemWrapper
    {
        #region Member Variables

        private ContactItem contactItem;
        private string entryId;

        /// <summary>
        /// Prefixes matched against lower-cased attachment display names, so "ContactPicture.jpg"
        /// counts as a photo.
        /// </summary>
        private static readonly string[] contactPhotoAttachmentNames =
            new[] { "contactphoto", "contactpicture" };

        #endregion

        #region Properties

        /// <summary>
        /// Gives the base class the typed item it works on.
        /// </summary>
        protected override object outlookItem
        {
            get { return contactItem; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The EntryID read comes first. If the argument is not a ContactItem, the cast gives null,
        /// reading EntryID throws, and control reaches the catch.
        /// </summary>
        public ContactItemWrapper(object contactItem)
        {
            try
            {
                entryId = (contactItem as ContactItem).EntryID;
                this.contactItem = contactItem as ContactItem;
            }
            catch
            {
                // The field is set only after EntryID has been read, so it is still null whenever
                // this catch runs. A non-null argument is therefore released here, because the
                // wrapper will not own it.
                if (this.contactItem == null && contactItem != null)
                {
                    Marshalling.ReleaseOutlookObject(contactItem, false);
                }
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The entry ID is stored before the lookup, and the item is resolved within the given
        /// store. Any failure disposes the wrapper and rethrows.
        /// </summary>
        public ContactItemWrapper(string entryId, string storeEntryId)
        {
            try
            {
                this.entryId = entryId;
                this.contactItem = GetItemByEntryId<ContactItem>(entryId, storeEntryId);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        #endregion

        #region Overrided methods

        public override Common.Entities.Entity FillKeyDataInEntityFromCOMObject(string databaseGuid, GhostingOptions ghostingOptions)
        {
            // The base runs first. StoreId is then read from the base when the store reference is
            // built.
            base.FillKeyDataInEntityFromCOMObject(databaseGuid, ghostingOptions);
            // Builds a light entity holding only identity, naming and modification fields; phones,
            // addresses and the picture are left out.
            var res = new Contact
            {
                EntryId = entryId,
                Store = new Common.Entities.Store
                {
                    EntryId = StoreId
                },
                DatabaseGuid = databaseGuid,
                ModifiedDate = contactItem.LastModificationTime,
                FirstName = contactItem.FirstName,
                LastName = contactItem.LastName,
                CompanyName = contactItem.CompanyName
            };
            var emails = CreateEmailList();
            emails.ForEach(e => res.AddEmailAddressEntry(e));

            return res;
        }

        /// <summary>
        /// entityGhost must be a Contact: the cast gives null otherwise and the first assignment
        /// throws.
        /// </summary>
        public override void FillAllDataInEntityFromCOMObject(Common.Entities.Entity entityGhost, GhostingOptions ghostingOptions)
        {
            var contact = entityGhost as Contact;
            contact.ModifiedDate = contactItem.LastModificationTime;
            contact.FirstName = contactItem.FirstName;
            contact.LastName = contactItem.LastName;
            // The ?? operator falls back only on null, so an empty first business number is kept
            // as is.
            contact.WorkPhone = contactItem.BusinessTelephoneNumber ??
                contactItem.Business2TelephoneNumber;
            contact.Mobile = contactItem.MobileTelephoneNumber;
            contact.HomePhone = contactItem.HomeTelephoneNumber ??
                contactItem.Home2TelephoneNumber;
            contact.CompanyName = contactItem.CompanyName;
            contact.WebPage = contactItem.WebPage;
            contact.JobTitle = contactItem.JobTitle;

            var emails = CreateEmailList();
            emails.ForEach(e => contact.AddEmailAddressEntry(e));

            // A picture is loaded only when Outlook reports one, and the loader can still return
            // null.
            if (contactItem.HasPicture)
            {
                contact.PictureContent = LoadContactItemPicture();
            }

            // Only companies get addresses here: the business fields fill the first address and
            // the mailing fields the second.
            if (contact.IsCompany)
            {
                contact.FillAddresses(contactItem.BusinessAddressStreet,
                    contactItem.BusinessAddressCity,
                    contactItem.BusinessAddressState,
                    contactItem.BusinessAddressPostalCode,
                    contactItem.BusinessAddressCountry,
                    contactItem.MailingAddressStreet,
                    contactItem.MailingAddressCity,
                    contactItem.MailingAddressState,
                    contactItem.MailingAddressPostalCode,
                    contactItem.MailingAddressCountry);
            }
        }

        /// <summary>
        /// Copies the fields that go to CRM, then calls the base last so that it sees the updated
        /// entity.
        /// </summary>
        public override void FillDataForSaveToCrmWithOverrideFromCOMObject(Common.Entities.Entity entity,
            GhostingOptions ghostingOptions)
        {
            var contact = entity as Contact;
            contact.FirstName = contactItem.FirstName;
            contact.LastName = contactItem.LastName;
            contact.WorkPhone = contactItem.BusinessTelephoneNumber ??
                contactItem.Business2TelephoneNumber;
            contact.Mobile = contactItem.MobileTelephoneNumber;
            contact.HomePhone = contactItem.HomeTelephoneNumber ??
                contactItem.Home2TelephoneNumber;
            contact.CompanyName = contactItem.CompanyName;
            contact.WebPage = contactItem.WebPage;

            // A description is exported from the item body only for a company that has no CrmId
            // yet and no description attached, so an existing description is never overwritten.
            if (contact.IsCompany && string.IsNullOrEmpty(contact.CrmId) &&
                contact.GetDescription() == null)
            {
                // The body wrapper is disposed once the HTML has been exported.
                using (var description = new ContactItemBody(contactItem))
                {
                    contact.AttachDescription(description.ExportToHtml());
                }
            }

            // Outlook keeps categories as one string, which is split into separate entries.
            contact.Categories = ContactCategory.SplitCategories(contactItem.Categories);

            base.FillDataForSaveToCrmWithOverrideFromCOMObject(entity, ghostingOptions);
        }

        protected override Dictionary<string, object> GetDataForSaveInOutlook(Common.Entities.Entity entity)
        {
            // These are entity property names for the two addresses, as the CRM query selects them.
            // Companies read ShippingAddress and BillingAddress instead, but the values still go
            // into Outlook's Home and Mailing address fields; a company's name comes as "Name".
            var homePrefix = "ResidentialAddress";
            var mailingPrefix = "MailingAddress";
            // Keys are Outlook ContactItem property names; values come from the entity.
            // Email1Address takes "Email" and falls back to "Email1" only when "Email" is null.
            var data = new Dictionary<string, object>
            {
                { "FirstName", entity.Get("FirstName") },
                { "MiddleName", entity.Get("MiddleName")},
                { "LastName", entity.Get("LastName")},
                { "Suffix", entity.Get("Suffix")},
                { "Title", entity.Get("Title")},
                { "JobTitle", entity.Get("JobTitle") },
                { "Email1Address", entity.Get("Email") ?? entity.Get("Email1") },
                { "Email2Address", entity.Get("Email2") },
                { "Email3Address", entity.Get("Email3") },
                { "HomeTelephoneNumber", entity.Get("HomePhone") },
                { "Home2TelephoneNumber", entity.Get("HomePhone2") },
                { "HomeFaxNumber", entity.Get("HomeFax") },
                { "MobileTelephoneNumber", entity.Get("Mobile") },
                { "BusinessTelephoneNumber", entity.Get("WorkPhone") },
                { "BusinessFaxNumber", entity.Get("WorkFax") },
                { "Body", entity.Get("Description") },
                { "WebPage", entity.Get("Website")}
            };

            // A non-Contact entity gives null here and throws.
            if ((entity as Contact).IsCompany)
            {
                homePrefix = "ShippingAddress";
                mailingPrefix = "BillingAddress";
                data.Add("CompanyName", entity.Get("Name"));
            }
            else
            {
                // Read as dynamic, so Name and PhoneOffice are resolved at runtime.
                dynamic company = entity.Get<object>("Company");
                if (company != null)
                {
                    data.Add("CompanyName", company.Name);
                    data.Add("CompanyMainTelephoneNumber", company.PhoneOffice);
                }
            }

            // The entity property name goes first and the Outlook prefix second. For example, a
            // person's "ResidentialAddress" fills HomeAddressStreet, HomeAddressCity and so on.
            GetAddressDataToSave(entity, data, homePrefix, "HomeAddress");
            GetAddressDataToSave(entity, data, mailingPrefix, "MailingAddress");

            return data;
        }

        public override string ToString()
        {
            // Returns "<null>" when the wrapper holds no item.
            if (contactItem == null)
            {
                return "<null>";
            }
            
            return string.Format("{0}", contactItem.FullNameAndCompany);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// addressName is the entity property to read. addressPrefix is the Outlook field prefix,
        /// e.g. "ResidentialAddress" with "HomeAddress" fills HomeAddressStreet, HomeAddressCity and so
        /// on. If the address is null, nothing is added.
        /// </summary>
        private void GetAddressDataToSave(Common.Entities.Entity entity, Dictionary<string, object> data,
            string addressName, string addressPrefix)
        {
            // Dynamic binding: a missing member on the address object throws at runtime.
            dynamic address = entity.Get<object>(addressName);
            if (address != null)
            {
                data.Add(addressPrefix + "Street", address.Street);
                data.Add(addressPrefix + "City", address.City);
                data.Add(addressPrefix + "State", address.State);
                data.Add(addressPrefix + "PostalCode", address.PostalCode);
                // Country is optional, and no Country key is added when it is null.
                if (address.Country != null)
                {
                    try
                    {
                        data.Add(addressPrefix + "Country", address.Country.CountryName);
                    }
                    catch (Exception ex)
                    {
                        // The country value and the original message are put into the new
                        // exception text.
                        throw new Exception(string.Format("address.Country = '{0}', Error = '{1}'", address.Country, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a list of distinct, valid SMTP addresses from the contact's three email slots, in
        /// slot order.
        /// </summary>
        private List<string> CreateEmailList()
        {
            var emails = new List<string>();

            // All nine properties are read up front so that the empty check and the helper share
            // them.
            var email1 = contactItem.Email1Address;
            var email2 = contactItem.Email2Address;
            var email3 = contactItem.Email3Address;
            var email1DisplayName = contactItem.Email1DisplayName;
            var email2DisplayName = contactItem.Email2DisplayName;
            var email3DisplayName = contactItem.Email3DisplayName;
            var email1EntryId = contactItem.Email1EntryID;
            var email2EntryId = contactItem.Email2EntryID;
            var email3EntryId = contactItem.Email3EntryID;

            // If every slot is blank in address, display name and entry ID, the result is an empty
            // list.
            if (string.IsNullOrEmpty(email1) && string.IsNullOrEmpty(email2) && string.IsNullOrEmpty(email3) &&
                string.IsNullOrEmpty(email1DisplayName) && string.IsNullOrEmpty(email2DisplayName) && string.IsNullOrEmpty(email3DisplayName) &&
                string.IsNullOrEmpty(email1EntryId) && string.IsNullOrEmpty(email2EntryId) && string.IsNullOrEmpty(email3EntryId))
            {
                return emails;
            }
            
            Action<string, string, string, string> checkEmailAndAddToList = (email, emailDisplayName, type, entryId) =>
                {
                    try
                    {
                        // A slot with no address is skipped if an address has already been
                        // collected or if there is no entry ID to resolve it from. For example, a
                        // blank slot 1 with an entry ID is resolved, but a blank slot 2 after slot
                        // 1 succeeded is skipped.
                        if (string.IsNullOrEmpty(email) &&
                            (emails.Count > 0 || string.IsNullOrEmpty(entryId)))
                        {
                            return;
                        }

                        if (!EmailAddressUtils.IsValidSMTPAddress(email) &&
                            !string.IsNullOrEmpty(entryId))
                        {
                            // An entry ID without "@" is looked up through the address book to get
                            // its SMTP address.
                            if (!entryId.Contains("@"))
                            {
                                using (var entry = new AddressEntryWrapper(entryId))
                                {
                                    email = entry.GetSmtpAddress();
                                }
                            }
                            else
                            {
                                // When the entry ID contains "@", the address is taken from the
                                // display name if that has an "@", otherwise from the entry ID.
                                if (!string.IsNullOrEmpty(emailDisplayName) &&
                                    emailDisplayName.Contains("@"))
                                {
                                    email = emailDisplayName;
                                }
                                else
                                {
                                    email = entryId;
                                }

                                email = Regex.Match(email, "(?:[(])([^)]+?@[^)]+?)(?:[)]|[.][)])").Groups[1].Value;
                            }
                        }

                        // For an Exchange-style path, keeps the text after the last "/cn=". For
                        // example, "/o=Org/ou=Site/cn=Recipients/cn=jsmith" gives "jsmith".
                        if (email != null && email.Contains("/cn"))
                        {
                            var match = Regex.Match(email, "(?<=/cn=)[^/]+?(?=$)");
                            if (match.Success)
                            {
                                email = match.Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is only logged, and the address keeps whatever value it had
                        // reached, so it is still checked below.
                        log.Debug(string.Format("Failed to load an email address for the email entry ID = '{0}', email = '{1}', error = '{2}'. Just skip this email",
                            entryId, email, ex.Message));
                    }

                    // Only valid SMTP addresses are added, and duplicates are found by comparing
                    // case-insensitively.
                    if (EmailAddressUtils.IsValidSMTPAddress(email) &&
                        !emails.Any(e => e.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    {
                        emails.Add(email);
                    }
                };

            // Order matters: the skip rule above depends on how many addresses earlier slots have
            // already added.
            checkEmailAndAddToList(email1, email1DisplayName, contactItem.Email1AddressType, email1EntryId);
            checkEmailAndAddToList(email2, email2DisplayName, contactItem.Email2AddressType, email2EntryId);
            checkEmailAndAddToList(email3, email3DisplayName, contactItem.Email3AddressType, email3EntryId);

            return emails;
        }

        /// <summary>
        /// Returns the bytes of the first attachment whose name marks it as the contact photo, or
        /// null when none matches.
        /// </summary>
        private byte[] LoadContactItemPicture()
        {
            var attachments = contactItem.Attachments;
            try
            {
                // Outlook collections are 1-based, so the loop runs from 1 to Count.
                for (var j = 1; j <= attachments.Count; j++)
                {
                    var attachment = (Attachment)attachments[j];
                    try
                    {
                        if (IsContactPhotoAttachment(attachment.DisplayName))
                        {
                            // A new GUID prefix keeps temp file names from colliding when the same
                            // display name is saved more than once.
                            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + attachment.DisplayName);
                            try
                            {
                                attachment.SaveAsFile(tempFilePath);
                                return File.ReadAllBytes(tempFilePath);
                            }
                            catch (Exception ex)
                            {
                                // A save or read failure stops the search and returns null; later
                                // attachments are not tried.
                                log.Error(ex);
                                return null;
                            }
                        }
                    }
                    finally
                    {
                        // Each attachment is released even when the method returns from inside the
                        // loop.
                        Marshalling.ReleaseOutlookObject(attachment, false);
                    }
                }
            }
            finally
            {
                // The attachments collection is released after the loop or an early return.
                Marshalling.ReleaseOutlookObject(attachments, false);
            }
            return null;
        }

        private bool IsContactPhotoAttachment(string attachmentName)
        {
            // Lower-casing makes the prefix test case-insensitive.
            return contactPhotoAttachmentNames.Any(n => attachmentName.ToLower().StartsWith(n));
        }

        #endregion
    }
}
