/*
 * Base for commands that push entity sync work onto a shared SyncTaskQueue. Execute copies the
 * one-way contact setting into a static flag on Contact, stops with an exception if the add-in is
 * in a fatal error state, then logs the start through the base class. EnqueueSyncLoadingTask wraps
 * SyncEntitiesAction<T> in a SyncLoadingTask, attaches the completion callback and queues it.
 * OnCompleted fits that callback's shape and refreshes the explorer selection once a task
 * finishes.
 */
using System;

using Microsoft.Office.Interop.Outlook;

using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Crm;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.AddIn.Outlook.ViewModels.Options;

namespace PellaRel.AddIn.Outlook.Abstract
{
    internal abstract partial class SyncEntityCommand : BaseCommand
    {
        #region Fields

        private SyncTaskQueue syncTaskQueue;

        #endregion

        #region Constructors

        public SyncEntityCommand(SyncTaskQueue syncTaskQueue,
                                 AddinModuleController controller)
            : base(controller)
        {
            this.syncTaskQueue = syncTaskQueue;
        }

        #endregion

        #region Public Methods and Operators

        public override void Execute(object parameter)
        {
            // A static flag, so the latest command's settings apply to all Contact handling
            // process-wide.
            Contact.ShouldBeInvolvedInOneWaySyncOnly = Controller.SettingsProvider.GetSettings().UseOneWayContactSync;

            // Checked before base.Execute, so a fatal state throws before the command is logged as
            // started.
            AddinContext.ThrowExceptionIfFatalError();
            base.Execute(parameter);
        }

        #endregion

        #region Methods

        protected void OnCompleted(ISyncTask syncTask)
        {
            Controller.OnExplorerSelectionChange();
        }

        protected void EnqueueSyncLoadingTask<T>(string databaseGuid,
                                                 string name,
                                                 Action<ISyncTask> onCompleted) where T : Entity
        {
            // Rechecked here because tasks can be queued outside Execute.
            AddinContext.ThrowExceptionIfFatalError();

            // The action runs when the queue processes the task, not now.
            SyncLoadingTask syncLoadingTask = new SyncLoadingTask(databaseGuid, name, new Action<SyncLoadingTask>(SyncEntitiesAction<T>));
            // Set before enqueueing so the callback is attached before the queue can run the task.
            syncLoadingTask.Completed = onCompleted;
            EnqueueSyncTask(syncLoadingTask);
        }

        private void EnqueueSyncTask(ISyncTask syncTask)
        {
            syncTaskQueue.Enqueue(syncTask);
        }

        #endregion
    }
}
