using System;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
    /// <summary>
    /// Batch step of the e-mail sync: creates and caches, in the current database, the e-mail
    /// entity of the Outlook item that the parameter names by its ids, and hands it back through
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

        private readonly AddinModuleController controller;
        private readonly GhostingOptions ghostingOptions;

        public SyncToOutlookCommand(AddinModuleController controller, GhostingOptions ghostingOptions)
        {
            this.controller = controller;
            this.ghostingOptions = ghostingOptions;
        }

        public object Execute(object parameter)
        {
            var syncEmailCommandParameter = ((SyncToOutlookCommandParameter)parameter).SyncEmailCommandParameter;
            var result = new SyncResult();
            var completionSource = result.CurrentTask.TaskCompletionSource;

            if (string.IsNullOrEmpty(syncEmailCommandParameter.EntryId))
            {
                completionSource.SetException(new InvalidOperationException("The parameter names no Outlook item."));
                return result;
            }

            controller.Storage.CreateEntityFromOutlookItemAndCache<Email>(controller.SettingsProvider.GetSettings().CurrentDatabaseGuid,
                syncEmailCommandParameter.EntryId, syncEmailCommandParameter.StoreId, true, ghostingOptions)
                .ContinueWith(t =>
                {
                    if (t.Status != TaskStatus.RanToCompletion)
                    {
                        completionSource.SetException(t.Exception != null ? t.Exception.InnerExceptions[0] : new TaskCanceledException());
                        return;
                    }

                    result.Email = t.Result;
                    completionSource.SetResult(t.Result);
                });

            return result;
        }

        /// <summary>
        /// The command holds no Outlook object; the storage releases the item it opens.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
