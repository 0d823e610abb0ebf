/*
 * Starts a contact sync. After base.Execute, it enqueues a loading task for Contact entities of
 * the currently selected database, with a short description text and OnCompleted as the callback
 * that runs when loading finishes.
 */
using AddinExpress.Forms;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Outlook;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
    internal class SyncContactsCommand : SyncEntityCommand
    {
        public SyncContactsCommand(SyncTaskQueue syncTaskQueue, AddinModuleController controller)
            : base(syncTaskQueue, controller)
        {
        }

        public override void Execute(object parameter)
        {
            base.Execute(parameter);

            EnqueueSyncLoadingTask<Contact>(Controller.SettingsProvider.GetSettings().CurrentDatabaseGuid, "Load contacts to sync", OnCompleted);
        }
   }
}
