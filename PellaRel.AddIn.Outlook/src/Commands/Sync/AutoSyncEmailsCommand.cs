/*
 * Decides whether an Outlook email should be synced to CRM automatically and puts it on the sync
 * queue when a rule matches. Execute reads the settings and picks one of three sources: an
 * outbound Email entity is checked directly, while inbound entry IDs or an entry ID from an
 * auto-sync folder are first looked up in the Outlook session and turned into Email entities
 * asynchronously by storage. ProcessingEmail then tries the rules in a fixed order and stops at
 * the first one that enqueues the email. Each lookup path gets the session itself and releases it
 * in a finally block.
 */
using System;
using System.Linq;
using AddinExpress.MSO;
using AddinExpress.OL;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.Addin.Outlook.Context;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;

using Action = System.Action;
using TaskStatus = System.Threading.Tasks.TaskStatus;
using NameSpace = Microsoft.Office.Interop.Outlook.NameSpace;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
    internal class AutoSyncEmailsCommand : SyncEntityCommand
    {
        #region Constructor, destructor public

        public AutoSyncEmailsCommand(SyncTaskQueue syncTaskQueue, AddinModuleController controller)
            : base(syncTaskQueue, controller)
        {
        }

        #endregion

        #region Methods public

        public override void Execute(object parameter)
        {
            var settings = Controller.SettingsProvider.GetSettings();
            // Auto-sync counts as enabled when any of the four settings is on; with all four off
            // the command returns before base.Execute runs.
            bool isAutoSyncEnabled = settings.AutoSyncAllEmailsIfContactAppearsInCRM || settings.AutoSyncCompleteEmailConversation ||
                                     settings.AutoSyncEmailFolders || settings.AutoSyncEmailsWithTrackingID;

            if (!isAutoSyncEnabled)
                return;

            base.Execute(parameter);

            var autoSyncParameter = parameter as AutoSyncEmailsCommandParameter;

            // Only one source is handled per call, checked in this order: outbound email, then
            // inbound IDs, then the folder entry ID.
            if (autoSyncParameter.OutboundEmail != null)
            {
                ProcessingOutboundEmail(autoSyncParameter.OutboundEmail);
                return;
            }

            if (autoSyncParameter.InboundEmailEntryIDs != null)
            {
                ProcessingInboundEmails(settings.CurrentDatabaseGuid, autoSyncParameter.InboundEmailEntryIDs);
                return;
            }

            if (autoSyncParameter.EmailEntryIDFromAutoSyncFolder != null)
            {
                ProcessingEmailFromAutoSyncFolder(settings.CurrentDatabaseGuid,
                    autoSyncParameter.EmailEntryIDFromAutoSyncFolder);
            }
        }

        #endregion

        #region Methods private

        /// <summary>
        /// Passing true marks the email as coming from an auto-sync folder, which lifts the
        /// regarding requirement and allows the folder fallback rule.
        /// </summary>
        private void ProcessingEmailFromAutoSyncFolder(string databaseGuid, string emailEntryId)
        {
            var session = AddinContext.App.Session;

            try
            {
                var ghostingOptions = CreateGhostingOptions();
                GhostingMailItem(databaseGuid, session, emailEntryId, ghostingOptions, true);
            }
            finally
            {
                // The session is an Outlook COM object, so it is released in finally even when the
                // lookup throws.
                Marshalling.ReleaseOutlookObject(session, false);
            }
        }

        private void ProcessingInboundEmails(string databaseGuid, string[] emailsEntryIds)
        {
            var session = AddinContext.App.Session;

            try
            {
                // The options are built once and shared by every entry ID; GhostingMailItem
                // catches its own lookup errors, so one bad ID does not stop the rest.
                var ghostingOptions = CreateGhostingOptions();

                foreach (var emailsEntryId in emailsEntryIds)
                    GhostingMailItem(databaseGuid, session, emailsEntryId, ghostingOptions, false);
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(session, false);
            }
        }

        private void ProcessingOutboundEmail(Email email)
        {
            // An outbound email is already an Email entity, so no lookup is needed; false keeps
            // the folder fallback from ever applying.
            ProcessingEmail(email, false);
        }

        private void GhostingMailItem(string databaseGuid, NameSpace session, string emailEntryId,
            GhostingOptions ghostingOptions, bool isEmailFromAutoSyncFolder)
        {
            try
            {
                var item = session.GetItemFromID(emailEntryId);

                var mailItem = item as MailItem;

                // GetItemFromID can return items that are not MailItem; these are released at once
                // and skipped.
                if (mailItem == null)
                {
                    Marshalling.ReleaseOutlookObject(item, false);
                    return;
                }

                // Entity creation is asynchronous, so the rules run in the continuation after this
                // method has returned; the surrounding catch only covers the lookup and the start
                // of the task.
                Controller.Storage.CreateEntityFromOutlookItemAndCache(databaseGuid, GetActualDatabaseGuid, mailItem, false, ghostingOptions)
                    .ContinueWith(t =>
                    {
                        // On a faulted or canceled task, reading t.Result would throw, so the
                        // error is passed to ExceptionHelper instead.
                        if (t.Status != TaskStatus.RanToCompletion)
                        {
                            ExceptionHelper.ProcessAggregationException(t.Exception);
                            return;
                        }

                        ProcessingEmail(t.Result as Email, isEmailFromAutoSyncFolder);
                    });
            }
            catch (Exception ex)
            {
                log.Error("Failed to get an entry by id.", ex);
            }
        }

        /// <summary>
        /// The rules are tried in order: contact in CRM, tracking ID, conversation, folder. For
        /// example, if the contact rule enqueues the email, the tracking ID is not checked even if
        /// that setting is on.
        /// </summary>
        private void ProcessingEmail(Email email, bool isEmailFromAutoSyncFolder)
        {
            try
            {
                var settings = Controller.SettingsProvider.GetSettings();
                var isAutoSyncStarted = false;

                if (settings.AutoSyncAllEmailsIfContactAppearsInCRM)
                    isAutoSyncStarted = AutoSyncAllEmailIfContactAppearsInCRM(email, isEmailFromAutoSyncFolder);

                if (!isAutoSyncStarted)
                {
                    if (settings.AutoSyncEmailsWithTrackingID)
                        isAutoSyncStarted = AutoSyncEmailWithTrackingID(email, isEmailFromAutoSyncFolder);
                }

                if (!isAutoSyncStarted)
                {
                    if (settings.AutoSyncCompleteEmailConversation)
                        isAutoSyncStarted = AutoSyncCompleteEmailConversation(email, isEmailFromAutoSyncFolder);
                }

                // The folder fallback depends only on where the email came from, not on the
                // AutoSyncEmailFolders setting.
                if (!isAutoSyncStarted)
                    if (isEmailFromAutoSyncFolder)
                        AutoSyncEmailFolders(email);
            }
            catch (Exception ex)
            {
                // Errors from the rules, including the exception for an Undefined email type, are
                // handled here and are not passed on to the caller or the continuation.
                ExceptionHelper.ProcessAggregationException(ex);
            }
        }

        private void AutoSyncEmailFolders(Email email)
        {
            // False means no regarding id and type are needed to save the email.
            SyncRangeOfEntitiesCommand.EnqueueSyncEntity(this, email, SavingOption.SaveEntityToCRM, false);
        }

        private bool AutoSyncCompleteEmailConversation(Email email, bool isEmailFromAutoSyncFolder)
        {
            var isAutoSyncStarted = false;

            // This rule applies only if the email has a conversation index and other emails in the
            // same conversation have already been synced.
            if (string.IsNullOrEmpty(email.ConversationIndex) || !email.DoesWeHaveOtherAlreadySyncedEmailsWithTheSameConversationID)
                return isAutoSyncStarted;

            if (email.Type == EmailType.Undefined)
                throw new Exception(string.Format("Email type '{0}' is not supported", Enum.GetName(typeof (EmailType), email.Type)));

            // A regarding record is needed only for a non-incoming email that does not come from
            // an auto-sync folder. For example, an outgoing email sent by the user needs one,
            // while an incoming email or a folder email does not.
            var regardingIdAndTypeAreRequired = email.Type != EmailType.Incoming && !isEmailFromAutoSyncFolder;

            isAutoSyncStarted = true;

            SyncRangeOfEntitiesCommand.EnqueueSyncEntity(this, email, SavingOption.SaveEntityToCRM,
                regardingIdAndTypeAreRequired);

            return isAutoSyncStarted;
        }

        private bool AutoSyncEmailWithTrackingID(Email email, bool isEmailFromAutoSyncFolder)
        {
            var isAutoSyncStarted = false;

            // A TrackingID of 0 is treated as having no tracking ID, so the rule does not apply.
            if (email.TrackingID == 0)
                return isAutoSyncStarted;

            if (email.Type == EmailType.Undefined)
                throw new Exception(string.Format("Email type '{0}' is not supported", Enum.GetName(typeof (EmailType), email.Type)));

            var regardingIdAndTypeAreRequired = email.Type != EmailType.Incoming && !isEmailFromAutoSyncFolder;

            isAutoSyncStarted = true;
            SyncRangeOfEntitiesCommand.EnqueueSyncEntity(this, email, SavingOption.SaveEntityToCRM, regardingIdAndTypeAreRequired);

            return isAutoSyncStarted;
        }

        private bool AutoSyncAllEmailIfContactAppearsInCRM(Email email, bool isEmailFromAutoSyncFolder)
        {
            var isAutoSyncStarted = false;
            var regardingIdAndTypeAreRequired = false;

            if (email.Type == EmailType.Undefined)
                throw new Exception(string.Format("Email type '{0}' is not supported",
                    Enum.GetName(typeof (EmailType), email.Type)));

            // For incoming mail the sender's contact must have a CrmId; for other types at least
            // one To recipient's contact must have one.
            if (email.Type == EmailType.Incoming)
            {
                if (email.Sender.Contact == null || string.IsNullOrEmpty(email.Sender.Contact.CrmId))
                    return isAutoSyncStarted;
            }
            else
            {
                if (email.To == null)
                    return isAutoSyncStarted;

                if (!email.To.Any(ad => ad.Contact != null && !string.IsNullOrEmpty(ad.Contact.CrmId)))
                    return isAutoSyncStarted;

                // Only non-incoming emails that do not come from an auto-sync folder need a
                // regarding record here; incoming ones keep false.
                regardingIdAndTypeAreRequired = !isEmailFromAutoSyncFolder;
            }

            isAutoSyncStarted = true;
            SyncRangeOfEntitiesCommand.EnqueueSyncEntity(this, email, SavingOption.SaveEntityToCRM, regardingIdAndTypeAreRequired);

            return isAutoSyncStarted;
        }

        #endregion
    }
}
