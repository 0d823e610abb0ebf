using System;
using System.Collections.Generic;

using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.AddIn.Outlook.Commands.Sync;
using PellaRel.AddIn.Outlook.Sync;

namespace PellaRel.AddIn.Outlook.Abstract
{
    internal abstract partial class SyncEntityCommand
    {
        #region Methods

        /// <summary>
        /// Puts one entity in the sync queue with the given saving option; the queue then syncs
        /// it through the storage. Nothing downstream reads regardingIdAndTypeAreRequired.
        /// </summary>
        internal static void EnqueueSyncEntity(SyncEntityCommand command,
                                               Entity entity,
                                               SavingOption savingOption,
                                               bool regardingIdAndTypeAreRequired)
        {
            entity.SavingOption = savingOption;
            // Every caller sends a selected or new Outlook item to the CRM.
            entity.SetSyncDirection(SyncDirection.ToCrm);
            command.EnqueueSyncEntity(entity, command.CreateGhostingOptions(), command.OnCompleted);
        }

        /// <summary>
        /// Runs in the loading task: loads the entities of type T to sync (merged from the CRM and
        /// Outlook) and queues one task per entity. The loading task counts as completed again
        /// once all of them have completed.
        /// </summary>
        protected void SyncEntitiesAction<T>(SyncLoadingTask syncLoadingTask) where T : Entity
        {
            var ghostingOptions = CreateGhostingOptions();
            IList<Entity> entities = Controller.Storage.GetEntitiesToSync<T>(syncLoadingTask.DatabaseGuid, ghostingOptions).Result;
            if (entities == null) return;

            var completer = new SyncLoadingTaskCompleter(syncLoadingTask, entities.Count);
            foreach (var entity in entities)
            {
                EnqueueSyncEntity(entity, ghostingOptions, completer.ChildTaskCompleted);
            }
        }

        protected void EnqueueSyncEntity(Entity entity, GhostingOptions ghostingOptions, Action<ISyncTask> onCompleted, bool skipDataLoading = false)
        {
            var syncEntityTask = new SyncEntityTask(entity, ghostingOptions, Controller.Storage.SyncEntity);
            syncEntityTask.Completed = onCompleted;
            syncEntityTask.SkipDataLoading = skipDataLoading;
            EnqueueSyncTask(syncEntityTask);
        }

        #endregion
    }
}
