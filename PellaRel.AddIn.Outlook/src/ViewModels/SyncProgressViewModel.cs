/*
 * Backs the Syncing Details window. It listens to the sync task queue and keeps one row per task,
 * dropping rows of tasks that finish cleanly so that only failed or issue-bearing tasks stay.
 * Queue events can arrive off the UI thread, so every change to the list is scheduled through
 * GUIContext.ScheduleAction. CurrentTask holds the running task, a placeholder with a Name when
 * issues remain, or null. The remove, restart and dismiss commands cancel or requeue tasks through
 * the same queue.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Addin.Outlook.Context;
    using Addin.Outlook.Storage.Abstract;
    using AddIn.Outlook.Sync;
    using Addin.Outlook.Common;
    using Addin.Outlook.Common.Entities;
    using Addin.Outlook.Common.Sync;
    using Addin.Outlook.Storage.Outlook.Abstract;
    using WPF.Common;
    using AddIn.Outlook.ViewModels.Sync;

    class SyncProgressViewModel : BaseWindowViewModel
    {
        private readonly SyncTaskQueue syncTaskQueue;
        /// <summary>
        /// Typed as object so it can hold either an ISyncTask or the anonymous placeholder that
        /// only has Name.
        /// </summary>
        private object currentTask;

        public override string WindowCaption
        {
            get { return "Syncing Details"; }
        }

        private readonly ObservableCollection<SyncTaskViewModel> tasks = new ObservableCollection<SyncTaskViewModel>();

        public ObservableCollection<SyncTaskViewModel> Tasks
        {
            get { return this.tasks; }
        }

        public object CurrentTask
        {
            get { return currentTask; }
            set
            {
                currentTask = value;
                NotifyPropertyChanged("CurrentTask");
            }
        }

        public bool HasIssues
        {
            get
            {
                // True while any row's task has Failed or CompletedWithIssues status.
                return this.Tasks.Any(t => t.SyncTask.Status == SyncTaskStatus.Failed || t.SyncTask.Status == SyncTaskStatus.CompletedWithIssues);
            }
        }

        public ICommand RemoveTaskCommand
        {
            get { return new RelayCommand<SyncTaskViewModel>(this.RemoveTask); }
        }

        public ICommand RestartTaskCommand
        {
            get { return new RelayCommand<SyncTaskViewModel>(this.RestartTask); }
        }

        public ICommand DismissAllCommand
        {
            get { return new RelayCommand(this.DismissAll); }
        }

        public SyncProgressViewModel(SyncTaskQueue syncTaskQueue, IModelFactory modelFactory)
            : base(modelFactory)
        {
            this.syncTaskQueue = syncTaskQueue;
            this.syncTaskQueue.TaskEnqueue += this.syncTaskQueue_TaskEnqueue;
            this.syncTaskQueue.TaskRun += this.syncTaskQueue_TaskRun;
            this.syncTaskQueue.QueueCleared += this.syncTaskQueue_QueueCleared;
        }

        private void syncTaskQueue_QueueCleared()
        {
            GUIContext.ScheduleAction(() =>
            {
                this.Tasks.Clear();
                NotifyPropertyChanged("HasIssues");
            });
        }

        private void syncTaskQueue_TaskRun(ISyncTask task)
        {
            GUIContext.ScheduleAction(() =>
            {
                // Subscribing only when the task starts means each Finished handler is tied to one
                // run, and it unsubscribes itself.
                task.Finished += this.CurrentTask_Finished;
                this.CurrentTask = task;
            });
        }

        private void CurrentTask_Finished(ISyncTask task)
        {
            GUIContext.ScheduleAction(() =>
            {
                task.Finished -= CurrentTask_Finished;

                // Only cleanly completed tasks lose their rows; failed tasks and tasks with issues
                // stay listed so the user can restart or remove them.
                if (task.Status == SyncTaskStatus.Complited)
                {
                    foreach (var oldTask in this.Tasks
                        .Where(t => t.SyncTask == task)
                        .ToArray())
                    {
                        this.Tasks.Remove(oldTask);
                    }
                }

                this.CurrentTask = this.HasIssues ? new { Name = "There are syncing issues" } : null;
                NotifyPropertyChanged("HasIssues");
            });
        }

        private void syncTaskQueue_TaskEnqueue(ISyncTask task)
        {
            GUIContext.ScheduleAction(() =>
            {
                // let's remove old issues for the new entity task
                if (task is SyncEntityTask)
                {
                    var newTask = task as SyncEntityTask;

                    // Rows of earlier entity tasks with the same Outlook EntryId are dropped, so
                    // one item shows only its newest task; entities without an EntryId never
                    // replace anything.
                    if (newTask.Entity.EntryId != null)
                    {
                        foreach (var oldTask in this.tasks
                            .Where(t => t.SyncTask is SyncEntityTask && (t.SyncTask as SyncEntityTask).Entity != null)
                            .Where(t => (t.SyncTask as SyncEntityTask).Entity.EntryId == newTask.Entity.EntryId)
                            .ToArray())
                        {
                            this.tasks.Remove(oldTask);
                        }
                    }
                }

                this.tasks.Add(new SyncTaskViewModel(task, this.modelFactory));
            });
        }

        private void RemoveTask(SyncTaskViewModel taskViewModel)
        {
            GUIContext.ScheduleAction(() =>
            {
                taskViewModel.SyncTask.Cancel();
                this.Tasks.Remove(taskViewModel);
                // A running task stays in CurrentTask; only the placeholder is cleared, and only
                // once no issues remain.
                if (!this.HasIssues && !(this.CurrentTask is ISyncTask))
                {
                    this.CurrentTask = null;
                }

                NotifyPropertyChanged("HasIssues");
            });
        }

        private void RestartTask(SyncTaskViewModel taskViewModel)
        {
            GUIContext.ScheduleAction(() =>
            {
                // Each issue's chosen suggested contact is resolved into its model before the same
                // task object is queued again.
                foreach (var searchViewModel in taskViewModel.IssueGroups.SelectMany(g => g.Issues))
                {
                    // Resolve contact field
                    searchViewModel.Model.ResolveContactFromSelectedSuggestedContact();
                }

                // we have to remove task before restarting it becasue of action like delete
                // which task in case of issue is failed and if we do not remove the task
                // we will see the old issue again
                this.Tasks.Remove(taskViewModel);
                this.syncTaskQueue.Enqueue(taskViewModel.SyncTask);
            });
        }

        /// <summary>
        /// Runs directly on the calling thread under a wait cursor. It cancels every listed task
        /// and clears the list, and it leaves a running CurrentTask in place.
        /// </summary>
        private void DismissAll()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                foreach (var task in this.Tasks)
                {
                    task.SyncTask.Cancel();
                }

                this.Tasks.Clear();
                if (!(this.CurrentTask is ISyncTask))
                {
                    this.CurrentTask = null;
                }

                NotifyPropertyChanged("HasIssues");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
