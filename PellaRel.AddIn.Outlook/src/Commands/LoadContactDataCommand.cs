/*
 * Loads the contact behind a selected Outlook contact or sent mail, and reports it to the UI in
 * two passes. Execute filters the item and builds or looks up the entity through
 * Controller.Storage on a background task. It picks a contact from that entity and hands it to
 * ContactLoadedCallback on the GUI context. When ShouldLoadCrmInfo is set, a follow-up
 * continuation resolves a default-database contact, loads CRM info and calls the callback again
 * with the enriched contact. Two fields hold the last reported contact key and CRM id so that
 * repeat loads of the same contact are suppressed, and the cache-storage save events clear them.
 */
using System;
using log4net;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Common;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.AddIn.Outlook.Commands.Parameters;
using PellaRel.AddIn.Outlook.Abstract;

namespace PellaRel.AddIn.Outlook.Commands
{
    using System.Collections.Generic;
    using System.Linq;
    using Exception = System.Exception;

    class LoadContactDataCommand : BaseCommand
    {
        /// <summary>
        /// Key of the last contact reported, built by GetContactAsString.
        /// IsLastLoadedContactFromCrm compares against it to skip a repeat report, and the
        /// save-event handlers clear it.
        /// </summary>
        private string lastLoadedContactFromCrm = string.Empty;
        /// <summary>
        /// CRM id of the last contact whose CRM info loaded; SavedContactWithFilledCrmID compares
        /// it with a newly saved id to decide whether to forget the last key.
        /// </summary>
        private string lastLoadedContactCrmID = string.Empty;

        public LoadContactDataCommand(AddinModuleController controller)
            : base(controller)
        {
            // Both subscriptions reset the suppression fields when the cache saves an entity with
            // a CRM id, so a contact that just gained or changed its CRM id is reported again
            // rather than skipped.
            controller.Storage.CacheStorage.SavedContactWithFilledCrmID += CacheStorage_SavedContactWithFilledCrmID;
            controller.Storage.CacheStorage.SavedEmailWithFilledCrmID += CacheStorage_SavedEmailWithFilledCrmID;

        }

        public override void Execute(object parameter)
        {
            base.Execute(parameter);
            var commandParameter = parameter as LoadContactDataCommandParameter;

            var outlookItem = commandParameter.OutlookItem;

            // Ends up in the parameter's WeHaveToReleasePassedOutlookItem through the finally
            // block; it is set true on the early-return paths where no load task takes the item.
            var weHaveToReleasePassedOutlookItem = false;
            try
            {
                var settings = Controller.SettingsProvider.GetSettings();
                var currentDatabaseGuid = settings.CurrentDatabaseGuid;
                // && binds tighter than ||, so this reads as: scanning, or neither contact nor
                // mail, or a mail that is not sent. For example, an unsent draft MailItem returns
                // here with the flag set.
                if (Controller.MailBoxScanner.IsScanning ||
                    !(outlookItem is ContactItem)
                    && !(outlookItem is MailItem)
                    || (outlookItem is MailItem && !(outlookItem as MailItem).Sent))
                {
                    weHaveToReleasePassedOutlookItem = true;
                    return;
                }

                // Receives the first-pass task. Its result is the contact handed to the callback,
                // or null when the call was stale, was suppressed or found nothing; the
                // continuations below consume it.
                Task<Contact> prewTask = null;

                var ghostingOptions = CreateGhostingOptions();

                // Set before the branch, so both the contact lookup and the mail lookup may match
                // a contact in any database, not only currentDatabaseGuid.
                ghostingOptions.ShouldTryToFindContactInAllDatabases = true;

                if (outlookItem is ContactItem)
                {
                    prewTask = Controller.Storage.CreateEntityFromOutlookItemAndCache(currentDatabaseGuid, GetActualDatabaseGuid, outlookItem,
                                                                       loadDataToSync: null, ghostingOptions: ghostingOptions)
                        .ContinueWith(t =>
                            {
                                // A faulted or cancelled creation is rethrown here, which faults
                                // this continuation and routes it to the NotOnRanToCompletion
                                // handler below.
                                if(t.Status != TaskStatus.RanToCompletion)
                                    t.Exception.RethrowAggregateException();

                                // A stale call, or a contact already reported last time, ends with
                                // a null result, so the CRM pass below does nothing for it.
                                if (!commandParameter.IsActualCall()
                                    || IsLastLoadedContactFromCrm(commandParameter, t.Result as Contact))
                                    return null;

                                // The callback has to run on the GUI context; whatever
                                // ScheduleFunc returns becomes this task's result.
                                return GUIContext.ScheduleFunc(() =>
                                       {
                                            Contact contactResult = null;
                                            if (t.Status == TaskStatus.RanToCompletion)
                                                contactResult = t.Result as Contact;
                                        commandParameter.ContactLoadedCallback(commandParameter, contactResult);
                                        return contactResult;
                                    });
                            }, TaskScheduler.Default);
                }
                else if (outlookItem is MailItem)
                {
                    prewTask = Controller.Storage.CreateEntityFromOutlookItemAndCache(currentDatabaseGuid, GetActualDatabaseGuid, outlookItem,
                                                                       loadDataToSync: null, ghostingOptions: ghostingOptions)
                    .ContinueWith(t =>
                    {
                        weHaveToReleasePassedOutlookItem = false;

                        if (t.Status != TaskStatus.RanToCompletion)
                            t.Exception.RethrowAggregateException();

                        if (!commandParameter.IsActualCall())
                            return null;

                        Email email = null;
                        Contact contact = null;
                        if (t.Status == TaskStatus.RanToCompletion
                            && t.Result != null)
                        {
                            // A result that is not an Email leaves both email and contact null;
                            // the callback below still runs with null, and the task result is
                            // null.
                            email = t.Result as Email;
                            if (email != null)
                            {
                                if (email.Type == EmailType.Undefined)
                                    throw new Exception(string.Format("Email type '{0}' is not supported", email.Type));

                                // For outgoing mail the first recipient is used; for incoming
                                // mail, the sender (the other party, as in 005 and 007). An empty
                                // recipient list or a missing sender leaves contact null.
                                contact = email.Type == EmailType.Outgoing
                                    ? (email.To.Count>0 ? email.To[0].Contact : null)
                                    : (email.Sender != null ? email.Sender.Contact : null);
                            }
                        }

                        // Checked again after picking the contact; for a contact not yet reported,
                        // IsLastLoadedContactFromCrm also queues a clearing null callback ahead of
                        // this one.
                        if (!commandParameter.IsActualCall()
                            || IsLastLoadedContactFromCrm(commandParameter, contact))
                            return null;

                        return GUIContext.ScheduleFunc(() =>
                               {
                                commandParameter.ContactLoadedCallback(commandParameter, contact);

                                   if (email == null)
                                   {
                                       log.Debug("Email is not loaded.");
                                       return null;
                                   }

                                   if (contact == null && email != null)
                                   {
                                       log.Debug(string.Format("Recipients are not found fot the email (Subject = '{0}').", email.Subject));
                                       return null;
                                   }

                                   return contact;
                               });

                    }, TaskScheduler.Default);
                }
                else
                {
                    log.DebugFormat("This is not a contact and not an email. This is type: '{0}'", outlookItem.GetType());
                    weHaveToReleasePassedOutlookItem = true;
                    return;
                }

                if (prewTask != null)
                {
                    // Second pass, only for a successful first pass. It blocks on storage tasks
                    // with Wait, so it runs on the default scheduler rather than the GUI context.
                    prewTask.ContinueWith(t =>
                    {
                        try
                        {
                            if (t.Status != TaskStatus.RanToCompletion)
                                t.Exception.RethrowAggregateException();

                            if (t.Result != null
                                && commandParameter.ShouldLoadCrmInfo)
                            {
                                Contact contact = t.Result;

                                //if we do not have contact in default database
                                //we should cache loaded contact.
                                Controller.Storage.UpdateEntityByDataFromOutlookAndCache(contact, false).Wait();

                                // Each blocking step gives a newer Execute time to supersede this
                                // call, so IsActualCall is rechecked after it and the pass stops
                                // silently.
                                if (!commandParameter.IsActualCall())
                                    return;

                                //if loaded contact from the database that is not necessary the default, but
                                //we should show contact data from default database.
                                if (!string.IsNullOrEmpty(contact.DatabaseGuid)
                                    && string.IsNullOrEmpty(contact.CrmId))
                                {
                                    //if contact matched some other contact in another database
                                    if (!string.IsNullOrEmpty(contact.NonDefaultDatabaseMatchedCrmId))
                                    {
                                        //load matched contact from that database
                                        using (var nonDefaultContact = new Contact
                                        {
                                            DatabaseGuid = contact.NonDefaultDatabaseMatchedDatabaseGuid,
                                            CrmId = contact.NonDefaultDatabaseMatchedCrmId
                                        })
                                        {
                                            // The cache result replaces contact only when it is
                                            // a Contact; otherwise the original contact stays.
                                            var matchedContact = Controller.Storage.CacheStorage.LoadCachedEntity(nonDefaultContact, false) as Contact;
                                            if (matchedContact != null)
                                                contact = matchedContact;
                                        }
                                    }
                                    else //load contact in default database and copy data into current contact
                                    {
                                        // The search runs on a copy, so the original contact stays
                                        // unchanged when nothing is found or the search throws.
                                        var defaultContact = new Contact();
                                        contact.CopyPropertiesTo(defaultContact);
                                        try
                                        {
                                            // Example: in the web version with default database
                                            // "D" only "D" is searched; otherwise every key of
                                            // MultiDbSelector.Databases is searched as a string.
                                            IEnumerable<string> searchInDatabases =
                                                PellaRel.Addin.Outlook.Common.Settings.IsWebVersion &&
                                                !string.IsNullOrEmpty(settings.MultiDbSelector.DefaultDatabaseGuid)
                                                    ? new [] { settings.MultiDbSelector.DefaultDatabaseGuid }
                                                    : settings.MultiDbSelector.Databases.Keys.Select(k=>k.ToString());

                                            Controller.Storage.CrmStorage.FindEntity(defaultContact, searchInDatabases).Wait();
                                        }
                                        catch (Exception exception)
                                        {
                                            exception.ProcessAggregationException();

                                            //Database default for this contact do not exist in CRM
                                            //There is shouldn't be the situation to be here.
                                            //But if it happens we will just drop database guid from the contact.
                                            defaultContact.DatabaseGuid = null;
                                        }

                                        // Only a copy that gained a CRM id replaces the contact;
                                        // otherwise CRM info below is loaded for the original.
                                        if (!string.IsNullOrEmpty(defaultContact.CrmId))
                                            contact = defaultContact;
                                    }
                                }

                                if (!commandParameter.IsActualCall())
                                    return;

                                // Wait makes the CRM load finish, and sets WasLoadedCrmInfo,
                                // before the check below reads it. A failed load is rethrown and
                                // lands in the catch at the end.
                                Controller.Storage.LoadCrmInfo(contact).ContinueWith(t2 =>
                                    {
                                        if (t2.Status != TaskStatus.RanToCompletion)
                                            t2.Exception.RethrowAggregateException();
                                        // A contact still without a CrmId after the load gets
                                        // false here and is not reported a second time.
                                        contact.WasLoadedCrmInfo = !string.IsNullOrEmpty(contact.CrmId); 
                                    })
                                    .Wait();

                                if (!commandParameter.IsActualCall())
                                    return;

                                if (contact.WasLoadedCrmInfo)
                                {
                                    // SavedContactWithFilledCrmID later compares a saved contact's
                                    // CRM id against this value.
                                    lastLoadedContactCrmID=contact.CrmId;
                                    GUIContext.ScheduleAction(() =>
                                                {
                                        commandParameter.ContactLoadedCallback(commandParameter, contact);
                                    });
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // Exceptions from any step of the second pass, including the
                            // AggregateExceptions from Wait, stop here; they never reach the catch
                            // in Execute.
                            exception.ProcessAggregationException();
                        }
                    }, System.Threading.CancellationToken.None,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    TaskScheduler.Default);

                    // Handles a first pass that did not run to completion; its options make it
                    // exclusive with the continuation above.
                    prewTask.ContinueWith(t => t.Exception.ProcessAggregationException(), System.Threading.CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion,
                        TaskScheduler.Default);
                }
            }
            catch (Exception exception)
            {
                // Only synchronous failures land here, such as GetSettings or a storage call
                // throwing before a task exists.
                log.Error(exception);
            }
            finally
            {
                // Runs on every path, including the early returns, so the parameter carries the
                // flag value as it stands when Execute leaves.
                commandParameter.WeHaveToReleasePassedOutlookItem = weHaveToReleasePassedOutlookItem;
            }
        }

        private void CacheStorage_SavedContactWithFilledCrmID(Contact contact)
        {

            // Example: the last key is "G_X" and the last CrmId is "1". A saved contact with key
            // "G_X" and CrmId "2" clears both fields, while CrmId "1" or another key leaves them.
            if (GetContactAsString(contact) == lastLoadedContactFromCrm 
                && !lastLoadedContactCrmID.SameText(contact.CrmId))
            {
                lastLoadedContactFromCrm = string.Empty;
                lastLoadedContactCrmID = string.Empty;

            }
        }


        /// <summary>
        /// Any saved email clears both fields unconditionally, so the next load of any contact is
        /// reported again.
        /// </summary>
        private void CacheStorage_SavedEmailWithFilledCrmID(Email obj)
        {
            lastLoadedContactFromCrm = string.Empty;
            lastLoadedContactCrmID = string.Empty;
        }
        
        /// <summary>
        /// Returns true only when the contact's key matches the last reported key and
        /// DisableCallsCounterChecker is off. Otherwise it records the key, queues a null callback
        /// on the GUI context and returns false; a null contact returns false with no state change.
        /// </summary>
        private bool IsLastLoadedContactFromCrm(LoadContactDataCommandParameter commandParameter, Contact contact)
        {
            if (contact == null)
                return false;

            /*
             * if we previously returned some contact information and we found
             * new contact from the local cache than we have to send second event with
             * just found contact. And we need to use "contactAsString" for finding such
             * cases.
             */
            //check for new data loaded from local cache
            var contactAsString = GetContactAsString(contact);
            if (lastLoadedContactFromCrm == contactAsString)
            {
                //this is real last loaded contact from CRM
                if (!commandParameter.DisableCallsCounterChecker)
                    //either last contact was loaded from CRM or it does not exist there
                    return true;
                /*
                 * we had loaded last contact but this is a new command
                 * execution, therefore we will run second execution for
                 * terminating first command in ContactLoadedCallback 
                 */
            }


            // Recorded before returning false, so the same contact on the next call is suppressed
            // unless DisableCallsCounterChecker is set.
            lastLoadedContactFromCrm = contactAsString;

            //nothing is loaded. Since we will send second call this is uselless and needs just to
            //clear any loaded info
            GUIContext.ScheduleAction(() =>
                          {
                commandParameter.ContactLoadedCallback(commandParameter, null);
            });


            return false;
        }

        /// <summary>
        /// Joins DatabaseGuid and the contact's ToString text with an underscore: "G" and "X" give
        /// "G_X", and a null DatabaseGuid gives "_X". The same contact in different databases
        /// therefore gets different keys.
        /// </summary>
        private string GetContactAsString(Contact contact)
        {
            return string.Format("{0}_{1}", contact.DatabaseGuid, contact);
        }
    }
}
