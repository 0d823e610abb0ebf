/*
 * Base class for sync tasks that tracks each task's status, issues and error text, and reports
 * changes through PropertyChanged. A subclass's Run clears the issues and marks the task Running,
 * then hands its work task to ProcessResult. ProcessResult waits for that work, then picks the
 * final status from the issue count and raises Finished and then Completed through
 * GUIContext.ScheduleAction. If the work throws, the task is marked Failed and the error text is
 * recorded. Cancel marks the task Cancelled and signals cts.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.AddIn.Outlook.Sync {
    public abstract class SyncTask : ISyncTask, INotifyPropertyChanged {
        #region Fields
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The collection is read-only and is cleared on each Run rather than replaced, so anything
        /// holding this instance keeps seeing the current issues.
        /// </summary>
        private readonly ObservableCollection<SyncIssue> issues = new ObservableCollection<SyncIssue>();
        protected readonly CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Volatile, so reads on other threads see the latest write.
        /// </summary>
        private volatile SyncTaskStatus status = SyncTaskStatus.Waiting;
        private string errorMessage = null;

        #endregion Fields


        #region Properties

        public abstract string Name {
            get;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public Action<ISyncTask> Completed { get; set; }
        public event Action<ISyncTask> Finished;
        public bool SkipDataLoading { get; set; }

        public SyncTaskStatus Status {
            get {
                return status;
            }
            private set {
                status = value;
                // These three outcomes set SkipDataLoading to true, and nothing here sets it back
                // to false, so it stays true through later runs.
                if (status == SyncTaskStatus.Failed || status == SyncTaskStatus.CompletedWithIssues || status == SyncTaskStatus.Cancelled) {
                    SkipDataLoading = true;
                }
                NotifyPropertyChanged("Status");
            }
        }

        public string ErrorMessage {
            get {
                return errorMessage;
            }
            set {
                errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        public ObservableCollection<SyncIssue> Issues {
            get {
                return issues;
            }
        }

        #endregion  Properties

        #region Methods

        public virtual void Run() {
            log.Debug("Running sync task...");
            Issues.Clear();
            // This writes the field, not the property, so no Status change is raised and
            // SkipDataLoading is left as it is.
            status = SyncTaskStatus.Running;

        }

        protected void ProcessResult(Task task) {
            try {
                // This blocks until the task ends; a faulted task throws an AggregateException,
                // which the catch below handles.
                task.Wait();

                GUIContext.ScheduleAction(() => {
                    // For example, no issues gives Complited, while two issues give
                    // CompletedWithIssues and two debug lines.
                    if (Issues.Count == 0) {
                        Status = SyncTaskStatus.Complited;
                    } else {
                        Status = SyncTaskStatus.CompletedWithIssues;
                        foreach (SyncIssue i in Issues) {
                            log.Debug(string.Format("SyncIssue ({0}): {1}", i.Entity.SourceName, i.Title));
                        }
                    }
                    log.Debug("Sync task is finished.");
                    Finished?.Invoke(this);
                    Completed?.Invoke(this);
                });

            } catch (Exception e) {
                // On this path Finished and Completed are not raised.
                Status = SyncTaskStatus.Failed;
                ProcessError(e);
            }
        }

        /// <summary>
        /// Completes the task from outside its own run, when its work was done elsewhere: the
        /// status, Finished and Completed follow as after a run that ended without an error.
        /// </summary>
        public void CompleteTask() {
            ProcessResult(Task.FromResult(0));
        }

        protected virtual void ProcessError(Exception ex) {
            ErrorMessage = ExceptionHelper.ProcessAggregationException(ex);
            log.Error(string.Format("Sync task is finished with errors:\r\n{0}", ErrorMessage));
        }

        public void Cancel() {
            Status = SyncTaskStatus.Cancelled;
            ErrorMessage = "Cancelled";
            cts.Cancel();
        }

        protected void NotifyPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Methods
    }
}
