/*
 * Saves an Outlook email as a CRM message record through the data service client and keeps its
 * sender, recipients, related entities, attachments and an optional regarding record in step with
 * it. Find first tries the base lookup, then queries the data service by IMAP message id or by
 * subject and send date, and resolves sender and recipient contacts. SaveData either creates the
 * message with recipients and attachments in one post (CreateNewEmail) or, for an existing CrmId,
 * updates it and reconciles each recipient type against what CRM already holds. After a successful
 * save, CreateRegardingEntity may add an Opportunity, SupportTicket or Task and patch its id back
 * onto the message.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Helpers;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
    internal class EmailWrapper : EntityWrapperWithContacts
    {
        /// <summary>
        /// Data service source (table) used for every message query and post made by this wrapper.
        /// </summary>
        protected override string SourceName => "MessageEmail";
        /// <summary>
        /// The base class is told not to store sync info for emails.
        /// </summary>
        protected override bool PerformSyncInfoSaving => false;

        /// <summary>
        /// Captures the digits right before a closing parenthesis at the end of a URI, e.g.
        /// "Document(42)" yields "42"; used to build the cid reference for embedded attachments.
        /// </summary>
        private static readonly Regex reUriId = new Regex(@"\d+(?=\)$)");
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The DV_ constants are dictionary value keys that dictionaryCache.GetUri turns into CRM
        /// URIs for the email's database.
        /// </summary>
        private const string DV_MESSAGE_FOLDER = "MESSAGE_FOLDER";
        private const string DV_MESSAGE_FOLDER_INBOX = "MESSAGE_FOLDER_Inbox";
        private const string DV_MESSAGE_FOLDER_SENT = "MESSAGE_FOLDER_Sent";

        /// <summary>
        /// Activity status is looked up by source, key field and key value instead of a single
        /// dictionary key.
        /// </summary>
        private const string ACTIVITY_STATUS_SOURCE_NAME = "ActivityStatus";
        private const string ACTIVITY_STATUS_KEY_FIELD_NAME = "ActivityStatusName";
        private const string ACTIVITY_STATUS_KEY_FIELD_VALUE_RECEIVED = "Received";
        private const string ACTIVITY_STATUS_KEY_FIELD_VALUE_SENT = "Sent";

        private const string DV_ACTIVITY_DIRECTION = "ACTIVITY_DIRECTION";
        private const string DV_ACTIVITY_DIRECTION_Inbound = "ACTIVITY_DIRECTION_Inbound";
        private const string DV_ACTIVITY_DIRECTION_Outbound = "ACTIVITY_DIRECTION_Outbound";

        private const string DV_TASK_PRIORITY = "TASK_PRIORITY";
        private const string DV_TASK_PRIORITY_Low = "TASK_PRIORITY_Low";
        private const string DV_TASK_PRIORITY_Normal = "TASK_PRIORITY_Normal";
        private const string DV_TASK_PRIORITY_High = "TASK_PRIORITY_High";

        private const string DV_MESSAGE_RECIPIENT_TYPE = "MESSAGE_RECIPIENT_TYPE";
        private const string DV_MESSAGE_RECIPIENT_TYPE_To = "MESSAGE_RECIPIENT_TYPE_To";
        private const string DV_MESSAGE_RECIPIENT_TYPE_CC = "MESSAGE_RECIPIENT_TYPE_CC";
        private const string DV_MESSAGE_RECIPIENT_TYPE_Related = "MESSAGE_RECIPIENT_TYPE_Related";

        /// <summary>
        /// Finds CRM entity ids written into the email subject; used only when related entities are
        /// built without a full update.
        /// </summary>
        private SuggestionsDetector suggestionsDetector = new();

        /// <summary>
        /// The wrapped email; also the Entity the base class reads and saves.
        /// </summary>
        private readonly Email email;
        protected override Entity Entity => email;

        public EmailWrapper(IDataServiceClient dataServiceClient, ICacheStorage cacheStorage, IDictionaryCache dictionaryCache, Email email)
            : base(dataServiceClient, cacheStorage, dictionaryCache)
        {
            this.email = email;
        }

        
        /// <summary>
        /// Returns true when the email is matched to a CRM message, setting email.CrmId from the
        /// data service match if the base lookup fails.
        /// </summary>
        public override bool Find(IEnumerable<string> databasesGuids = null)
        {
            bool result = false;
            if (base.Find()) 
            { 
                result = true;
                return result; 
            }

			// In web version emails are not provided automatically so Find will always return false
			// and new email message will be created instead of updating
			// Following code fixes this using DataService
			string query = $"$select=Subject";
			// An IMAP message id is preferred as the match key; single quotes are doubled to form
			// a valid OData string literal.
			if(!string.IsNullOrEmpty(email.ImapMessageId))
                query += $"&$filter=ImapMessageId eq '{email.ImapMessageId.Replace("'","''").EscapeNotSupportedChars()}'";
            else
            {
                // Without an IMAP id the subject is required, since the fallback filter is subject
                // plus send date.
                if(email.Subject == null)
                    return false;
                // Send date is converted to the data service's time representation and formatted
                // to whole seconds, so it must match the stored value exactly.
                query += $"&$filter=Subject eq '{email.Subject.Replace("'", "''").EscapeNotSupportedChars()}' and SendDate eq '{CrmEntityWrapper.PrepareLocalDateTimeForDataService(email.SentDate):yyyy-MM-dd'T'HH:mm:ss}'";
            }
            // Only the first match is used, even when several messages share the same key.
            var emailsFromDataService = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Email>>(dataServiceClient.GetData(email.DatabaseGuid, null, SourceName, query));
            // Kept to detect whether the lookup moved the email to a different CRM id.
            var oldResult = email.CrmId;

            if (emailsFromDataService.Count > 0)
			{
                var messageFromDataService = emailsFromDataService.First();
                email.CrmId = messageFromDataService.GetUri();
                result = true;
            }

			// Contacts are resolved only when a sender exists; To and CC addresses are then
			// visited as well.
			if (email.Sender != null)
			{
				// fill in databaseGuid for following contacts so they are loaded properly
				email.Sender.Contact.DatabaseGuid = email.DatabaseGuid;
                FindContact(email.Sender.Contact, "From:");
                foreach(var emailAddress in email.To)
                {
					emailAddress.Contact.DatabaseGuid = email.DatabaseGuid;
					FindContact(emailAddress.Contact, "To:");
                }
                foreach (var emailAddress in email.CC)
                {
					emailAddress.Contact.DatabaseGuid = email.DatabaseGuid;
					FindContact(emailAddress.Contact, "CC:");
                }
			}

			int savingId = email.Id;

			// If the search found the email under another CRM id - we have to update the cache manually
            if (savingId > 0 && !PellaRel.Common.Utils.IsEmpty(email.CrmId) && !PellaRel.Common.Utils.SameText(oldResult, email.CrmId))
                SaveToCache();

            return result;
        }

        /// <summary>
        /// Returns true when every step succeeded; here the flag named anyError carries success,
        /// not failure.
        /// </summary>
        public override bool SaveData()
        {
            bool anyError = false;

            // Body replacement uploads attachment files only and skips the message record,
            // recipients and regarding entity.
            if (email.SavingOption == SavingOption.ReplaceEmailBody)
            {
                SaveAttachmentsOnly();
                return true;
            }

            dynamic preHandledData = email.DataForSaveToCrm;

            if (preHandledData == null)
                return false;

			// Both date fields are converted before any save path posts the prepared data.
			preHandledData.SendDate = PrepareLocalDateTimeForDataService(preHandledData.SendDate);
			preHandledData.SentDate = PrepareLocalDateTimeForDataService(preHandledData.SentDate);

			// No CrmId means the message does not exist in CRM yet and is created with everything
			// in one post.
			if (PellaRel.Common.Utils.IsEmpty(email.CrmId))
            {
				anyError = CreateNewEmail();
			}
            else
            {
                // anyError starts false, so this sets it to true before the update steps.
                anyError = !anyError;

               
				// A full update rewrites sender, security level and message fields, then
				// reconciles To and, if SyncCC, CC recipients; each step runs only if the previous
				// succeeded.
				if (email.LetFullUpdate)
				{
					anyError = SaveSenderAndSecurityLevel();

                    if (anyError)
                        anyError = base.SaveData();

                    if (anyError)
                        anyError &= RefreshRecipientsInCRM(DV_MESSAGE_RECIPIENT_TYPE_To, CreateToRecipients());

                    if (anyError && email.SyncCC)
                        anyError &= RefreshRecipientsInCRM(DV_MESSAGE_RECIPIENT_TYPE_CC, CreateCcRecipients());
				}


                // Related entities are reconciled on every update, full or not.
                if (anyError)
                    anyError &= RefreshRecipientsInCRM(DV_MESSAGE_RECIPIENT_TYPE_Related, CreateRelatedEntities());
			}
            
            // The regarding entity is created only after a successful create or update, because it
            // patches the message's CrmId.
            if (anyError)
                CreateRegardingEntity();

            return anyError;
        }

        /// <summary>
        /// After a successful base load, SentDate is converted from the data service time back to
        /// local time, the inverse of the conversion done in SaveData.
        /// </summary>
        protected override bool GetData(Func<string> getQuery)
        {
            bool result = base.GetData(getQuery);

            if (result)
                email.SentDate = PrepareDateTimeFromDataServiceToLocal(email.SentDate);

            return result;
        }

        /// <summary>
        /// Each detected id is parsed into table and id and looked up; ids with no matching record
        /// are dropped, so the result holds only entities that exist.
        /// </summary>
        private CrmEntity[] GetEntitesFromSubject(string databaseGuid)
		{
			List<CrmEntity> retval = new List<CrmEntity>();

			string subject = email.Subject;

			string[] detectedCrmIDs = suggestionsDetector.DetectCrmIDsFromSubject(dataServiceClient.ServerUrl, subject);

            foreach (string detectedCrmID in detectedCrmIDs)
            {
                CrmEntity.ParseCrmIdToDatasourceAndObject(detectedCrmID, out string entityTableName, out string entityID);

                CrmEntity crmEntity = dataServiceClient.GetData<CrmEntity>(databaseGuid, null, entityTableName, $"$select=id&$filter=id eq '{entityID}'").FirstOrDefault();

                if (crmEntity != null)
                    retval.Add(crmEntity);
            }

            return retval.ToArray();
		}

		/// <summary>
		/// Fills folder, status, direction, priority, recipients, attachments and conversation data
		/// into DataForSaveToCrm, then posts it through the base save.
		/// </summary>
		private bool CreateNewEmail()
        {
            bool anyError;

            // Returns false without posting when there is no sender or no prepared data.
            anyError = SaveSenderAndSecurityLevel();

            if (!anyError)
                return false;

            var senderContact = email.Sender.Contact;

            ReLoadOrSaveContact(senderContact);

            dynamic preHandledData = email.DataForSaveToCrm;

            // Incoming mail goes to the inbox with Received status and inbound direction; outgoing
            // to sent with Sent status and outbound; any other type throws.
            switch (email.Type)
            {
                case EmailType.Incoming:
                    preHandledData.Folder = dictionaryCache.GetUri(email.DatabaseGuid, DV_MESSAGE_FOLDER_INBOX);
					preHandledData.SendStatus = dictionaryCache.GetUri(email.DatabaseGuid, ACTIVITY_STATUS_SOURCE_NAME, ACTIVITY_STATUS_KEY_FIELD_NAME, ACTIVITY_STATUS_KEY_FIELD_VALUE_RECEIVED);
					preHandledData.Direction = dictionaryCache.GetUri(email.DatabaseGuid, DV_ACTIVITY_DIRECTION_Inbound);
                    break;
                case EmailType.Outgoing:
                    preHandledData.Folder = dictionaryCache.GetUri(email.DatabaseGuid, DV_MESSAGE_FOLDER_SENT);
					preHandledData.SendStatus = dictionaryCache.GetUri(email.DatabaseGuid, ACTIVITY_STATUS_SOURCE_NAME, ACTIVITY_STATUS_KEY_FIELD_NAME, ACTIVITY_STATUS_KEY_FIELD_VALUE_SENT);
					preHandledData.Direction = dictionaryCache.GetUri(email.DatabaseGuid, DV_ACTIVITY_DIRECTION_Outbound);
                    break;
                default:
                    throw new Exception($"Email type '{email.Type}' is not supported");
            }

            // PriorityInt 0, 1 and 2 map to low, normal and high; any other value leaves Priority
            // unset.
            switch ((int)preHandledData.PriorityInt)
			{
                case 0:
                    preHandledData.Priority = dictionaryCache.GetUri(email.DatabaseGuid, DV_TASK_PRIORITY_Low);
                    break;
                case 1:
                    preHandledData.Priority = dictionaryCache.GetUri(email.DatabaseGuid, DV_TASK_PRIORITY_Normal);
                    break;
                case 2:
                    preHandledData.Priority = dictionaryCache.GetUri(email.DatabaseGuid, DV_TASK_PRIORITY_High);
                    break;
            }

            // Recipients and related entities are sent inside the new message rather than posted
            // separately as on update.
            preHandledData.Recipients = GetToAndCcRecipientsAndRelatedEntities();
            // Uploads files and may rewrite BodyHtml cid references, so it must run before the
            // base save posts the body.
            preHandledData.Attachments = SaveAttachments();

            // We have to preserve the Tracking ID hints for the server
            if (email.TrackingID != 0)
			{
                // The tracking id is checked against existing messages; ReplyOn is set only if
                // that message is found.
                var messageEmail = dataServiceClient.GetData<CrmEntity>(email.DatabaseGuid, null, SourceName, $"$select=id&$filter=id eq '{email.TrackingID}'").FirstOrDefault();

                if (messageEmail != null)
                    preHandledData.ReplyOn = messageEmail.Id;
			}

            preHandledData.ConversationIdentifier = email.ConversationID;
            preHandledData.ConversationIdentifierOffset = email.ConversationOffset;

			// Outlook 2007 sends conversation ID which can not be used for server-side 'autobinding' - to get around this we have to specify a custom flag
			preHandledData.ConversationAutobindRelations = email.DoesWeHaveOtherAlreadySyncedEmailsWithTheSameConversationID ? 1 : 0;

			// The base save posts the prepared data and supplies the result.
			return base.SaveData();
        }

        /// <summary>
        /// Order of the list is To, then CC when SyncCC is set, then related entities.
        /// </summary>
        private IList<ExpandoObject> GetToAndCcRecipientsAndRelatedEntities()
        {
            var recipients = new List<ExpandoObject>();

            recipients.AddRange(CreateToRecipients());

            if (email.SyncCC)
                recipients.AddRange(CreateCcRecipients());

            recipients.AddRange(CreateRelatedEntities());

            return recipients;
        }

        /// <summary>
        /// Makes CRM's MessageRecipient rows of one type match the given list: missing ones are
        /// posted and extra ones deleted. E.g. CRM holds A,B and the list holds B,C, so C is posted
        /// and A deleted.
        /// </summary>
        private bool RefreshRecipientsInCRM(string recipientType, IList<ExpandoObject> recipients)
		{
			// Only rows of this message and this recipient type are loaded, so other types are
			// never deleted here.
			List<CrmEntity> entitiesFromCrm = dataServiceClient.GetData<CrmEntity>(email.DatabaseGuid, null, "MessageRecipient", $"$filter=Message eq '{email.CrmId}' and Type eq '{dictionaryCache.GetUri(email.DatabaseGuid, recipientType)}'");

            // Recipients are matched solely by RecipientObject; Type is already fixed by the
            // query.
            Func<object, object, bool> compareRecipientObjects = (obj1, obj2) =>
            {
                try
                {
                    return (bool)(obj1 as dynamic).RecipientObject.Equals((obj2 as dynamic).RecipientObject);
                }
                catch
                {
                    throw;
                }
            };

            foreach (dynamic recipient in recipients)
			{
				if (!entitiesFromCrm.Any(e => compareRecipientObjects(e, recipient)))
				{
                    // Links the new row to this message before posting.
                    recipient.Message = email.CrmId;

					if (string.IsNullOrEmpty(recipient.RecipientObject))
						throw new Exception($"recipient.RecipientObject is null (email.CrmId = '{email.CrmId}')");

					dataServiceClient.PostData(email.DatabaseGuid, "MessageRecipient", recipient);
				}
			}

            foreach (CrmEntity entityFromCrm in entitiesFromCrm)
			{
				if (!recipients.Any(e => compareRecipientObjects(e, entityFromCrm)))
				{
					dataServiceClient.Delete(email.DatabaseGuid, entityFromCrm.Id);
				}
			}

			// Returns true in all cases that finish; failures surface as exceptions.
			return true;
		}
		
		/// <summary>
		/// Writes sender URI and security level into the prepared data; returns false when there is
		/// no sender or no prepared data.
		/// </summary>
		private bool SaveSenderAndSecurityLevel()
		{
			CrmKey crmKeyForSender;
			var senderContact = SaveSender(out crmKeyForSender);

			if (senderContact == null)
				return false;

            dynamic preHandledData = email.DataForSaveToCrm;

            if ((preHandledData == null))
                return false;

			var senderUri = crmKeyForSender.CrmId;

            // In the web version the sender URI's employee part is rewritten to Person, e.g.
            // "Employee(5)" becomes "Person(5)".
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                senderUri = crmKeyForSender.CrmId.Replace("employee", "Person").Replace("Employee", "Person");
            }

            preHandledData.SenderObject = senderUri;
            preHandledData.SecurityLevel = email.SecurityLevelCrmID;

			return true;
		}

		/// <summary>
		/// Ensures the sender contact is loaded or saved and has a CRM key; returns null with a
		/// null key when the email has no sender, and throws when the key is empty.
		/// </summary>
		private Contact SaveSender(out CrmKey crmKeyForSender)	// returns contact that was actually saved
		{
			crmKeyForSender = null;

			if (email.Sender == null)
				return null;

			var senderContact = email.Sender.Contact;

			ReLoadOrSaveContact(senderContact);

			var crmKey = GetContactCrmKeyFromMatches(senderContact);

			if (string.IsNullOrEmpty(crmKey.CrmId))
				throw new Exception($"crmKeyForSender.CrmId (sender: '{email.Sender}') is empty!");

			crmKeyForSender = crmKey;

			return senderContact;
		}

		/// <summary>
		/// Each address's contact is loaded or saved first so it has a CRM key; an address without
		/// one throws and stops the whole save.
		/// </summary>
		private IList<ExpandoObject> SaveRecipients(IList<EmailAddress> emailAddresses, string recipientType)
		{
			List<ExpandoObject> recipients = new List<ExpandoObject>();

			foreach (var emailAddress in emailAddresses)
			{
				var recipientContact = emailAddress.Contact;

				ReLoadOrSaveContact(recipientContact);

				dynamic recipientData = new ExpandoObject();

				var crmKeyForRecipient = GetContactCrmKeyFromMatches(recipientContact);

				if (string.IsNullOrEmpty(crmKeyForRecipient.CrmId))
					throw new Exception($"crmKeyForRecipient.CrmId (recipient type: '{recipientType}', recipient: '{recipientContact}') is empty!");

				recipientData.RecipientObject = crmKeyForRecipient.CrmId;

                // Type is the CRM URI of the recipient type, the same value RefreshRecipientsInCRM
                // filters on.
                recipientData.Type = dictionaryCache.GetUri(email.DatabaseGuid, recipientType);

				recipients.Add(recipientData);
			}

			return recipients;
		}

		private IList<ExpandoObject> CreateToRecipients()
		{
			return SaveRecipients(email.To, DV_MESSAGE_RECIPIENT_TYPE_To);
		}

		private IList<ExpandoObject> CreateCcRecipients()
		{
			return SaveRecipients(email.CC, DV_MESSAGE_RECIPIENT_TYPE_CC);
		}

		/// <summary>
		/// Builds Related-type recipient entries from email.Related ids plus, without a full
		/// update, entities found in the subject.
		/// </summary>
		private IList<ExpandoObject> CreateRelatedEntities()
		{
			List<ExpandoObject> recipients = new List<ExpandoObject>();

            string[] relatedEntities = email.Related.Select(ent => ent.Id).ToArray();

            // Without a full update, the CRM entities referenced in the subject of the email are related as well
            if (!email.LetFullUpdate)
			{
                // Union removes duplicates, so an entity both related and named in the subject
                // appears once.
                relatedEntities = relatedEntities.Union(GetEntitesFromSubject(email.DatabaseGuid).Select(ent => ent.Id).ToArray()).ToArray();
			}

            foreach (string relatedEntityUri in relatedEntities)
            {
                dynamic recipientData = new ExpandoObject();

                recipientData.RecipientObject = relatedEntityUri;

                recipientData.Type = dictionaryCache.GetUri(email.DatabaseGuid, DV_MESSAGE_RECIPIENT_TYPE_Related);

                recipients.Add(recipientData);
            }

            return recipients;
		}

        /// <summary>
        /// Uploads each attachment and returns one Document reference per successful upload; an
        /// attachment whose upload fails is logged and left out.
        /// </summary>
        private IList<ExpandoObject> SaveAttachments()
        {
            List<ExpandoObject> crmAttachments = new List<ExpandoObject>();

            // No attachments yields an empty list, so the create post still carries an Attachments
            // value.
            if (email.Attachments == null)
            {
                return crmAttachments;
            }

            try
            {
                foreach (dynamic attach in email.Attachments)
                {
                    try
                    {
                        string attachEntityUri = dataServiceClient.PostFile(email.DatabaseGuid, attach.Name, attach.FileName, isAttachment: true);

                        // An embedded attachment's cid reference in the HTML body is pointed at
                        // the uploaded document id, e.g. "cid:img1" becomes "cid:document_id42".
                        if (attach.IsEmbedded)
                        {
                            // Replace CID with relative path to attachment
                            // Will happen ONLY for HTML bodies since text body can't have internal attachments

                            ((dynamic)email.DataForSaveToCrm).BodyHtml = ((dynamic)email.DataForSaveToCrm).BodyHtml.Replace("cid:" + attach.ContentId, "cid:document_id" + reUriId.Match(attachEntityUri)?.ToString());
                        }

                        dynamic attachFromCrm = new ExpandoObject();

                        attachFromCrm.Document = attachEntityUri;

                        crmAttachments.Add(attachFromCrm);
					}
					catch (Exception ex)
					{
						log.Error(ex);
					}
				}

				return crmAttachments;
				
			}
			finally
			{
                // Local attachment files are deleted whether or not their upload succeeded; delete
                // errors are ignored.
                foreach (dynamic attach in email.Attachments)
				{
					try
					{
						if (File.Exists(attach.FileName))
						{
							File.Delete(attach.FileName);
						}
					}
					catch { }
				}
			}
		}

        /// <summary>
        /// Re-uploads attachment files without linking them to the message or removing the local
        /// files.
        /// </summary>
        private void SaveAttachmentsOnly()
        {
            if (email.Attachments == null)
                return;

            foreach (dynamic attach in email.Attachments)
            {
                 dataServiceClient.PostFile(email.DatabaseGuid, attach.Name, attach.FileName, isAttachment: true);
            }
        }

        /// <summary>
        /// For the three "Mark..." saving options, creates one Opportunity, SupportTicket or Task
        /// tied to the email's contact and company, then links it to the message.
        /// </summary>
        private void CreateRegardingEntity()
        {
            string entityTableName = "";

            switch (email.SavingOption)
            {
                case SavingOption.MarkOpportunityToUpdate:
                    entityTableName = "Opportunity";
                    break;
                case SavingOption.MarkSupportTicketToUpdate:
                    entityTableName = "SupportTicket";
                    break;
                case SavingOption.MarkTaskToCreate:
                    entityTableName = "Task";
                    break;
                default:
                    break;
            }

            // Any other saving option creates nothing.
            if (string.IsNullOrEmpty(entityTableName))
                return; 

            string propertyName = "Regarding:" + entityTableName;

            // The email stores the created entity's id under "Regarding:<table>", which keeps
            // repeated saves from creating it twice.
            if (!string.IsNullOrEmpty(email.Get<string>(propertyName))) // by default this property is null so before modify it - check if it has value.
                return; // means - regarding entity is already created or already exist

            var senderEmailAddress = email.Sender;
            var firstRecipientEmailAddress = email.To.FirstOrDefault();

            if (email.Type == default(EmailType))
                throw new Exception($"Email type '{email.Type}' is not supported");

			Contact regardingContact;

			// Incoming mail uses the sender's contact; any other type uses the first To recipient.
			switch (email.Type) {
                case EmailType.Incoming:
                    regardingContact = (senderEmailAddress != null ? senderEmailAddress.Contact : null);
                    break;
                default:
                    regardingContact = (firstRecipientEmailAddress != null ? firstRecipientEmailAddress.Contact : null);
                    break;
			}

            if (regardingContact == null)
                throw new Exception($"Contact is null (propertyName = '{propertyName}')");

            ReLoadOrSaveContact(regardingContact);

            string regardingContactUri = regardingContact.CrmId;
            string regardingCompanyUri = (regardingContact.Company != null ? regardingContact.Company.Id : null);

            // At least one of contact or company is needed to create the entity.
            if (string.IsNullOrEmpty(regardingContactUri) && string.IsNullOrEmpty(regardingCompanyUri))
                throw new Exception($"Contact or company has to be filled for creation of '{entityTableName}'");

            CrmEntity regardingEntity = new CrmEntity();

            // Without a subject the name is "New" plus the table name split at capitals, e.g.
            // "SupportTicket" gives "New Support Ticket".
            string subject = string.IsNullOrEmpty(email.Subject) ? "New " + Regex.Replace(entityTableName, "(?<!^)[A-Z]", " $0") : email.Subject;


            subject = subject.Replace("'", "''"); // without this replacement - '-' is collapsing to double so we are loosing this character.

            regardingEntity.SetPredefineSourceName(entityTableName);
            regardingEntity.Set(entityTableName + "Name", subject);
            regardingEntity.Set("Contact", regardingContactUri);
            regardingEntity.Set("Company", regardingCompanyUri);

			// A task gets the email body as description; the web version sends text and HTML
			// separately and copies the priority.
			if (email.SavingOption == SavingOption.MarkTaskToCreate)
			{
                if (!PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
                {
                    regardingEntity.Set("Description", email.GetBody());
                }
                else
                {
                    regardingEntity.Set("Description", email.GetBodyText());
                    regardingEntity.Set("DescriptionHtml", email.GetBodyHtml());
                    regardingEntity.Set("PriorityInt", ((dynamic)email.DataForSaveToCrm).PriorityInt);
                }
			}
			else if (email.SavingOption == SavingOption.MarkOpportunityToUpdate)
			{
                // CreatedBy is filled only when the entity has no Id yet; UpdatedBy is always the
                // current user.
                if (string.IsNullOrEmpty(regardingEntity.Id))
                    regardingEntity.Set("CreatedBy", dataServiceClient.UserUri);

                regardingEntity.Set("UpdatedBy", dataServiceClient.UserUri);
			}



			regardingEntity.DatabaseGuid = regardingContact.DatabaseGuid;

			// The entity's raw JSON is turned into a dictionary for the post; the returned id
			// becomes the entity's Id.
			regardingEntity.Id = dataServiceClient.PostData(email.DatabaseGuid, entityTableName, Newtonsoft.Json.JsonConvert.DeserializeObject<IDictionary<string, object>>(regardingEntity.RawData));

			// Recorded on the email so the check above skips creation next time.
			email.Set(propertyName, regardingEntity.Id);

            // Last patch to inject the merge object ID into the Email entity
            dataServiceClient.PatchData(email.DatabaseGuid, email.CrmId, new Dictionary<string, object>() { { "MergeObject", regardingEntity.Id } });
        }
	}
}
