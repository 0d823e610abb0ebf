/*
 * Models a mail as virtual typed properties for sender, recipients, conversation data and sync
 * flags. Its text and HTML body lookups all go through one private reader of DataForSaveToCrm.
 */
using System;
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common.Entities.Enums;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// A mail item synced to the CRM as a message. The bodies are read from the data prepared for
	/// the CRM (BodyText, BodyHtml).
	/// </summary>
	public class Email : Entity
	{
		public virtual string Subject { get; set; }
		public virtual EmailType Type { get; set; }
		public virtual DateTime? SentDate { get; set; }
		public virtual EmailAddress Sender { get; set; }
		public virtual IList<EmailAddress> To { get; set; }
		public virtual IList<EmailAddress> CC { get; set; }
		public virtual IList<EmailAddress> BCC { get; set; }
		public virtual int TrackingID { get; set; }
		public virtual string ImapMessageId { get; set; }
		public virtual string ConversationID { get; set; }
		public virtual string ConversationIndex { get; set; }
		public virtual string ConversationOffset { get; set; }
		public virtual string SecurityLevelCrmID { get; set; }
		public virtual bool SyncCC { get; set; }
		public virtual EmailSyncBanner SyncBanner { get; set; }
		public virtual IList<CrmEntity> Related { get; set; }
		public virtual IList<object> Attachments { get; set; }
		public virtual bool AreRecipientsGrabbed { get; set; }
		public virtual bool LetFullUpdate { get; set; }
		public virtual bool DoesWeHaveOtherAlreadySyncedEmailsWithTheSameConversationID { get; set; }

		/// <summary>
		/// The recipient and related lists start empty, so callers can add to them at once;
		/// Attachments is not set here and stays null until assigned.
		/// </summary>
		public Email()
		{
			To = new List<EmailAddress>();
			CC = new List<EmailAddress>();
			BCC = new List<EmailAddress>();
			Related = new List<CrmEntity>();
		}

		public string GetBodyText()
		{
			return GetCrmData("BodyText");
		}

		public string GetBodyHtml()
		{
			return GetCrmData("BodyHtml");
		}

		/// <summary>
		/// The HTML body when there is one, else the text body.
		/// </summary>
		public string GetBody()
		{
			// An empty HTML string counts as missing: with BodyHtml "" and BodyText "Hi" the
			// result is "Hi", and when both are missing it is null.
			string html = GetBodyHtml();
			return string.IsNullOrEmpty(html) ? GetBodyText() : html;
		}

		public override string ToString()
		{
			// A mail without a subject gives an empty string rather than null.
			return Subject ?? string.Empty;
		}

		private string GetCrmData(string name)
		{
			object value = null;
			// If DataForSaveToCrm is not a dictionary, including when it is null, every body reads
			// as null; a stored value that is not a string also gives null.
			var data = DataForSaveToCrm as IDictionary<string, object>;
			return (data != null && data.TryGetValue(name, out value)) ? value as string : null;
		}
	}
}
