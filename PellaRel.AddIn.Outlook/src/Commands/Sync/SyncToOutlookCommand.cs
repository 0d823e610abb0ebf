using System;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.AddIn.Outlook.Sync;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
    /// <summary>
    /// Batch step of the e-mail sync: saves the e-mail that the dialog or the quick sync gave to the
    /// CRM, in the database chosen for it, with the button's saving option, and hands it back through
    /// the result once its task is done. Made for one use by
    /// AddinModuleController.SyncToOutlookCommandFactory.
    /// </summary>
    internal class SyncToOutlookCommand : IDisposable
    {
        internal class SyncResult
        {
            public Email Email;

            public readonly SyncToOutlookTask CurrentTask = new SyncToOutlookTask();
        }

        internal class SyncToOutlookTask
        {
            public readonly TaskCompletionSource<Email> TaskCompletionSource = new TaskCompletionSource<Email>();
        }

        private readonly IStorage storage;
        private readonly GhostingOptions ghostingOptions;

        public SyncToOutlookCommand(IStorage storage, GhostingOptions ghostingOptions)
        {
            this.storage = storage;
            this.ghostingOptions = ghostingOptions;
        }

        public object Execute(object parameter)
        {
            var syncToOutlookCommandParameter = (SyncToOutlookCommandParameter)parameter;
            var emailInfo = syncToOutlookCommandParameter.EmailInfo;
            var email = emailInfo.Email;
            var result = new SyncResult { Email = email };
            var completionSource = result.CurrentTask.TaskCompletionSource;

            Task.Factory.StartNew(() =>
            {
                // With "apply to all" the e-mail stays as loaded, so the database chosen for the batch
                // is applied here, as the command does for an earlier choice.
                var databaseGuid = emailInfo.CurrentDatabase?.Key.ToString();
                if (databaseGuid != null && email.DatabaseGuid != databaseGuid)
                {
                    email.DatabaseGuid = databaseGuid;
                    storage.CrmStorage.FindEntity(email).Wait();
                }

                email.SavingOption = syncToOutlookCommandParameter.SyncEmailCommandParameter.SavingOption;
                email.SetSyncDirection(SyncDirection.ToCrm);
                // Quick syncing: the e-mail is saved as it is, without reloading it from Outlook.
                storage.SyncEntity(email, new SyncEntityTask(email, ghostingOptions, storage.SyncEntity), false, ghostingOptions).Wait();
            })
            .ContinueWith(t =>
            {
                if (t.IsFaulted)
                    completionSource.SetException(t.Exception.InnerExceptions);
                else
                    completionSource.SetResult(email);
            });

            return result;
        }

        /// <summary>
        /// The command holds no Outlook object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
