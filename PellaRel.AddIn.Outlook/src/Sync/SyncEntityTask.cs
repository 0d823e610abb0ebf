/*
 * Wraps one entity sync as a queued task: it stores the entity, ghosting options and the delegate
 * that does the work, and Run passes them to that delegate. The Task the delegate returns goes to
 * the base class ProcessResult. The Entity property is what the progress window uses to find and
 * replace older issues for the same Outlook item.
 */
namespace PellaRel.AddIn.Outlook.Sync
{
    using System;
    using System.Threading.Tasks;
    using Addin.Outlook.Common.Entities;
    using Addin.Outlook.Common.Sync;
    using Addin.Outlook.Common.Utils;
    using Addin.Outlook.Storage.Outlook.ItemWrappers;

    public class SyncEntityTask : SyncTask, ISyncEntityTask
    {
        public Entity Entity { get; set; }

        public readonly Func<Entity, ISyncEntityTask, bool, GhostingOptions, Task> SyncAction;

        private GhostingOptions ghostingOptions;

        public override string Name
        {
            get
            {
                // The caption is built from the entity's string form each time it is read, so it
                // follows any later change to Entity.
                return string.Format("Syncing '{0}'...", this.Entity);
            }
        }

        public SyncEntityTask(Entity entity, GhostingOptions ghostingOptions, Func<Entity, ISyncEntityTask, bool, GhostingOptions, Task> syncAction)
        {
            this.Entity = entity;
            this.ghostingOptions = ghostingOptions;
            this.SyncAction = syncAction;
        }

        public override void Run()
        {
            // Base run logic goes first, then the delegate gets the entity, this task as its
            // progress and issue target, and the negated SkipDataLoading flag as its load-data
            // argument.
            base.Run();
            var runTask = this.SyncAction(this.Entity, this, !this.SkipDataLoading, ghostingOptions);
            this.ProcessResult(runTask);
        }
    }
}
