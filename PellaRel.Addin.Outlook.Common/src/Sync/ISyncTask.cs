using System;
using System.Collections.ObjectModel;

namespace PellaRel.Addin.Outlook.Common.Sync
{
    /// <summary>
    /// A unit of work of the sync queue.
    /// </summary>
    public interface ISyncTask
    {
        string Name { get; }

        SyncTaskStatus Status { get; }

        string ErrorMessage { get; set; }

        ObservableCollection<SyncIssue> Issues { get; }

        /// <summary>
        /// Called once the task and the loading that hangs on it are done.
        /// </summary>
        Action<ISyncTask> Completed { get; set; }

        event Action<ISyncTask> Finished;

        bool SkipDataLoading { get; set; }

        void Run();

        void Cancel();

        /// <summary>
        /// Marks the task done from outside, for work that finished elsewhere.
        /// </summary>
        void CompleteTask();
    }
}
