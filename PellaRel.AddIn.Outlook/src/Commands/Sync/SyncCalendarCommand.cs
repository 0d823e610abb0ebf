/*
 * Starts a calendar sync. After base.Execute, it enqueues a loading task for Meeting entities of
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
    internal class SyncCalendarCommand : SyncEntityCommand
    {
        public SyncCalendarCommand(SyncTaskQueue syncTaskQueue, AddinModuleController controller)
            : base(syncTaskQueue, controller)
        {
        }

        public override void Execute(object parameter)
        {
            base.Execute(parameter);

            EnqueueSyncLoadingTask<Meeting>(Controller.SettingsProvider.GetSettings().CurrentDatabaseGuid, "Load calendar events to sync", OnCompleted);
        }
   }
}
