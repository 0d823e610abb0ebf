/*
 * Wraps an Outlook mail item COM object and turns it into an Email entity for the CRM, in up to
 * three stages that share the wrapped item. FillKeyDataInEntityFromCOMObject builds a light
 * "ghost" with identifiers, sender, direction and optionally a tracking ID.
 * FillAllDataInEntityFromCOMObject refreshes sender and direction on an existing ghost.
 * FillDataForSaveToCrmWithOverrideFromCOMObject adds subject, bodies, dates, priority and
 * attachment files to the entity's dynamic save data. Each stage uses its own
 * BestContactDetailsResolver, adds contacts to it while grabbing sender and recipients, and calls
 * Resolve once at the end; COM collections are walked 1-based and every element is released in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Helpers;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using Exception = System.Exception;
using Store = PellaRel.Addin.Outlook.Common.Entities.Store;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    internal class MailItemWrapper : OutlookItemWrapper
    {
        /// <summary>
        /// Literal prefix that ExtractTrackingID expects directly before a run of digits; it is put
        /// into the regex pattern unescaped, so it must stay free of characters with regex meaning.
        /// </summary>
        public const string TrackingRegerenceText = "Tracking Reference: #";

        #region Constructors

        /// <summary>
        /// Null is accepted and leaves mailItem null; a non-null object that is not a MailItem is
        /// released and the wrapper disposed before throwing, so the caller keeps no dangling COM
        /// reference.
        /// </summary>
        public MailItemWrapper(object mailItem)
        {
            this.mailItem = mailItem as MailItem;
            if (this.mailItem == null && mailItem != null)
            {
                Common.Utils.Marshalling.ReleaseOutlookObject(mailItem);
                Dispose();
                throw new Exception("this is not mail item");
            }
        }

        /// <summary>
        /// If the lookup by entry ID and store entry ID fails, the wrapper disposes itself before
        /// rethrowing the original exception.
        /// </summary>
        public MailItemWrapper(string entryId, string storeEntryId)
        {
            try
            {
                mailItem = GetItemByEntryId<MailItem>(entryId, storeEntryId);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// The base call runs first; this override then builds a new Email rather than filling one
        /// passed in, and returns it.
        /// </summary>
        public override Entity FillKeyDataInEntityFromCOMObject(string databaseGuid, GhostingOptions ghostingOptions)
        {
            base.FillKeyDataInEntityFromCOMObject(databaseGuid, ghostingOptions);

            log.DebugFormat("Ghosting the email '{0}'...", mailItem.Subject);

            var email = new Email
                {
                    EntryId = mailItem.EntryID,
                    Store = new Store { EntryId = StoreId },
                    DatabaseGuid = databaseGuid,
                    Subject = mailItem.Subject,
                    ImapMessageId = PellaRel.Common.Utils.ToString(GetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001E", null)),
                    ConversationIndex = mailItem.ConversationIndex,
                    ModifiedDate = mailItem.LastModificationTime,
                    SentDate = TreatOutlookDateAsNullable(mailItem.SentOn, DateTimeKind.Local),
                };

            var bestContactDetailsResolver = new BestContactDetailsResolver();
            // The sender ghost decides the direction below: Outgoing when its address is one of
            // the add-in's account addresses, otherwise Incoming.
            email.Sender = Outlook.Utils.RecipientUtils.GhostSender(email.DatabaseGuid, mailItem, ghostingOptions, bestContactDetailsResolver);

            // With no sender, Type keeps the Email's default value.
            if (email.Sender != null)
            {
                email.Type = AddinContext.AccountEmails.Contains(email.Sender.EmailAddressEntry.Email) ? EmailType.Outgoing : EmailType.Incoming;
            }

            // Only outgoing mail gets recipients here; incoming mail keeps AreRecipientsGrabbed
            // false, so the save stage grabs them later.
            if (email.Type == EmailType.Outgoing)
            {
                GrabRecipients(email, ghostingOptions, bestContactDetailsResolver);
            }

            // Called after sender and recipients are added so all contacts are resolved in one
            // pass.
            bestContactDetailsResolver.Resolve();

            var cacheId = ExtendedOutlookItemProperties.Properties.GetCacheId(mailItem);
            // A cache ID of 0 is taken as none, and the Email's Id is left unset.
            if (cacheId != 0)
            {
                email.Id = cacheId;
            }

            // Null options skip tracking ID extraction, leaving TrackingID at its default.
            if (ghostingOptions != null && ghostingOptions.ShouldExtractTrackingIDFromEmail)
            {
                email.TrackingID = ExtractTrackingID();
            }

            log.Debug("Done.");

            return email;
        }

        /// <summary>
        /// Updates an existing ghost in place; an exception from GhostSender, or a ghost that is
        /// not an Email, is caught and logged, and the method returns with nothing changed.
        /// </summary>
        public override void FillAllDataInEntityFromCOMObject(Entity entityGhost, GhostingOptions ghostingOptions)
        {
            log.DebugFormat("Grabbing the email '{0}'...", mailItem.Subject);

            var bestContactDetailsResolver = new BestContactDetailsResolver();
            var email = entityGhost as Email;
            try
            {
                email.Sender = Outlook.Utils.RecipientUtils.GhostSender(entityGhost.DatabaseGuid, mailItem, ghostingOptions, bestContactDetailsResolver);
                // Without a sender the direction cannot be decided, so Type and recipients stay as
                // they were.
                if (email.Sender == null)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                return;
            }

            email.Type = AddinContext.AccountEmails.Contains(email.Sender.EmailAddressEntry.Email) ? EmailType.Outgoing : EmailType.Incoming;

            if (email.Type == EmailType.Outgoing)
            {
                GrabRecipients(email, ghostingOptions, bestContactDetailsResolver);
            }

            bestContactDetailsResolver.Resolve();

            log.DebugFormat("The email '{0}' is grabbed (EmailType = '{1}').", mailItem.Subject, email.Type);
        }

        public override void FillDataForSaveToCrmWithOverrideFromCOMObject(Entity entity, GhostingOptions ghostingOptions)
        {
            // Taken from the options at the start, before the base call and the date conversions
            // below.
            this.DateTimeMode = ghostingOptions.GetDateTimeMode();

            var bestContactDetailsResolver = new BestContactDetailsResolver();
            var email = entity as Email;

            // Skips grabbing when an earlier stage already filled recipients, which would
            // otherwise rebuild the lists.
            if (!email.AreRecipientsGrabbed)
            {
                if (email.Sender != null)
                {
                    // The sender's contact is added so it is resolved together with the
                    // recipients.
                    bestContactDetailsResolver.Add(email.Sender.Contact);
                }

                GrabRecipients(email, ghostingOptions, bestContactDetailsResolver);

                bestContactDetailsResolver.Resolve();
            }

            base.FillDataForSaveToCrmWithOverrideFromCOMObject(entity, ghostingOptions);

            // Dynamic, so the property names below are only checked at run time.
            dynamic crmProperties = entity.DataForSaveToCrm;

            crmProperties.Subject = mailItem.Subject;

            try
            {
                // Reading the body can throw; an empty string is stored so the rest of the save
                // data is still filled.
                crmProperties.BodyText = mailItem.Body;
            }
            catch (Exception e)
            {
                crmProperties.BodyText = "";
                log.Error(e);
            }

            try
            {
                crmProperties.BodyHtml = mailItem.HTMLBody;
            }
            catch (Exception e)
            {
                crmProperties.BodyHtml = "";
                log.Error(e);
            }

            // The same nullable local time goes into both SentDate and SendDate.
            var sentDate = TreatOutlookDateAsNullable(mailItem.SentOn, DateTimeKind.Local);

            crmProperties.SentDate = sentDate;

            crmProperties.SendDate = sentDate;

            // Stores the Outlook importance enum as its number, e.g. olImportanceHigh becomes 2.
            crmProperties.PriorityInt = (int)mailItem.Importance;

            (entity as Email).Attachments = GrabAttachments();
        }

        /// <summary>
        /// Searches the HTML body first and falls back to the plain body only when HTML has no
        /// match; the last match wins, so "Tracking Reference: #12 ... Tracking Reference: #345"
        /// gives 345. Returns 0 with no match or when the digits overflow int, e.g. "#99999999999".
        /// </summary>
        public int ExtractTrackingID()
        {
            var trackingID = 0;

            // Null bodies become empty so Regex.Matches never receives null.
            var htmlBody = mailItem.HTMLBody ?? string.Empty;
            var body = mailItem.Body ?? string.Empty;

            var matchesHtml = Regex.Matches(htmlBody, string.Format(@"{0}(\d+)", TrackingRegerenceText)).Cast<Match>();
            var lastMatch = matchesHtml.LastOrDefault() ?? Regex.Matches(body, string.Format(@"{0}(\d+)", TrackingRegerenceText)).Cast<Match>().LastOrDefault();

            if (lastMatch != null)
            {
                int.TryParse(lastMatch.Groups[1].Value, out trackingID);
            }

            return trackingID;
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// The wrapped COM item; null only when the first constructor was given null.
        /// </summary>
        private readonly MailItem mailItem;

        #endregion Fields

        #region OutlookItemWrapper implementation

        /// <summary>
        /// Gives the base class access to the wrapped mail item.
        /// </summary>
        protected override object outlookItem
        {
            get
            {
                return mailItem;
            }
        }

        /// <summary>
        /// A mail is only read for the CRM; nothing of it is written back into Outlook.
        /// </summary>
        protected override Dictionary<string, object> GetDataForSaveInOutlook(Entity entity)
        {
            throw new NotSupportedException();
        }

        #endregion OutlookItemWrapper implementation

        #region Private methods

        /// <summary>
        /// Replaces To, CC and BCC with new lists on each call, so a repeat call does not duplicate
        /// entries.
        /// </summary>
        private void GrabRecipients(Email email, GhostingOptions ghostingOptions, BestContactDetailsResolver bestContactDetailsResolver)
        {
            log.Debug("Grabbing recipients...");

            email.To = new List<EmailAddress>();
            email.CC = new List<EmailAddress>();
            email.BCC = new List<EmailAddress>();

            var recipients = mailItem.Recipients;
            try
            {
                // Outlook collections are 1-based; Count is read again on every iteration.
                for (var i = 1; i <= recipients.Count; i++)
                {
                    var recipient = recipients[i];
                    // A failure on one recipient is logged and skipped, and the loop continues
                    // with the next.
                    try
                    {
                        var recipientGhost = Outlook.Utils.RecipientUtils.GhostRecipient(email.DatabaseGuid, recipient, ghostingOptions);

                        // A recipient of any other type goes into no list but its contact is still
                        // added to the resolver.
                        switch (recipient.Type)
                        {
                        case (int)OlMailRecipientType.olTo:
                            email.To.Add(recipientGhost);
                            break;
                        case (int)OlMailRecipientType.olCC:
                            email.CC.Add(recipientGhost);
                            break;
                        case (int)OlMailRecipientType.olBCC:
                            email.BCC.Add(recipientGhost);
                            break;
                        }

                        bestContactDetailsResolver.Add(recipientGhost.Contact);
                    }
                    catch (Exception e)
                    {
                        log.Error(e);
                    }
                    finally
                    {
                        // Each recipient is released whether or not its ghosting succeeded.
                        Common.Utils.Marshalling.ReleaseOutlookObject(recipient);
                    }
                }
            }
            finally
            {
                Common.Utils.Marshalling.ReleaseOutlookObject(recipients);
            }

            // Set even when some recipients failed, so those are not retried later.
            email.AreRecipientsGrabbed = true;

            log.Debug("Recipients are grabbed.");
        }

        /// <summary>
        /// Saves each attachment to a temporary file and returns ExpandoObjects with IsEmbedded,
        /// ContentId, Name and FileName; attachments that cannot be saved are left out of the list.
        /// </summary>
        private List<Object> GrabAttachments()
        {
            var attachments = new List<Object>();

            var mailAttachments = mailItem.Attachments;
            try
            {
                for (var i = 1; i <= mailAttachments.Count; i++)
                {
                    var attachment = mailAttachments[i];
                    try
                    {
                        var attachmentDisplayName = attachment.DisplayName;
                        log.DebugFormat("Grabbing the attachment \"{0}\"...", attachmentDisplayName);

                        dynamic attachmentGhost = new ExpandoObject();

                        // A non-empty value read from this attachment property marks the
                        // attachment as embedded and is kept as ContentId.
                        var contentId = PellaRel.Common.Utils.ToString(GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E", attachment));

                        if (!string.IsNullOrEmpty(contentId))
                        {
                            log.Debug("is embedded.");
                            attachmentGhost.IsEmbedded = true;
                            attachmentGhost.ContentId = contentId;
                        }
                        else
                        {
                            attachmentGhost.IsEmbedded = false;
                        }

                        var filename = string.Empty;

                        try
                        {
                            // can throw exception when is an embedded image
                            filename = attachment.FileName;
                        }
                        catch
                        {
                            // Falls back to the display name when FileName cannot be read.
                            filename = attachmentDisplayName;
                        }

                        // The GUID prefix keeps temporary names unique, so two attachments called
                        // "a.txt" do not overwrite each other.
                        var tempFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ToFileNameOnly(filename));

                        try
                        {
                            // If saving fails, the error is logged at debug level and the
                            // attachment is not added.
                            attachment.SaveAsFile(tempFileName);

                            attachmentGhost.Name = attachment.DisplayName;
                            attachmentGhost.FileName = tempFileName;

                            attachments.Add(attachmentGhost);
                            log.Debug("Grabbed.");
                        }
                        catch (Exception e)
                        {
                            log.Debug(string.Format("The attachment '{0}' ('{1}') IS NOT Grabbed, because of error: {2}", attachmentDisplayName, tempFileName, e.Message));
                        }
                    }
                    finally
                    {
                        // Released on every path, including a failed save.
                        Common.Utils.Marshalling.ReleaseOutlookObject(attachment);
                    }
                }
            }
            finally
            {
                Common.Utils.Marshalling.ReleaseOutlookObject(mailAttachments);
            }

            return attachments;
        }

        /// <summary>
        /// Null becomes an empty name, and every invalid file name character becomes '_', so "re:
        /// plan?.doc" turns into "re_ plan_.doc".
        /// </summary>
        private static string ToFileNameOnly(string filename)
        {
            var name = filename ?? string.Empty;
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalidChar, '_');
            }

            return name;
        }

        #endregion Private methods
    }
}
