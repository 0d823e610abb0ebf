/*
 * Runs sync actions through one shared, static dispatcher so that at most one queued action runs
 * at a time. Run wraps the action in a long-running task. Unless the calling thread is itself
 * running a sync action, the task is pushed to a shared collection. The dispatcher loop then takes
 * it, acquires a single-slot semaphore and starts it, and the task's continuation releases the
 * slot when it ends. A Run from inside a running action starts its task at once, because a queued
 * task could not start until the calling action released the slot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.AddIn.Outlook.Sync
{
    public class SyncLoadingTask : SyncTask
    {
        #region Fields

        private readonly string name;

        private readonly Action<SyncLoadingTask> syncAction;
        private static TaskScheduler taskScheduler;
        private static Task taskDispatcher;

        private static TasksStack pendingTasksCollection;
        /// <summary>
        /// Managed thread ids of threads currently inside a syncAction, used as a set and guarded
        /// by locking the dictionary itself.
        /// </summary>
        private static Dictionary<int, object> runningThreads;

        /// <summary>
        /// Initial and maximum count of 1: the single slot a dispatched task holds from its start
        /// until its continuation runs.
        /// </summary>
        private static Semaphore pendingTasksSemaphore;

        #endregion

        #region Properties

        public override string Name { get { return name; } }
        public string DatabaseGuid { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Starts the dispatcher loop when the type is first used.
        /// </summary>
        static SyncLoadingTask()
        {
            pendingTasksCollection = new TasksStack();
            runningThreads = new Dictionary<int, object>();
            taskScheduler = TaskScheduler.Default;
            pendingTasksSemaphore = new Semaphore(1, 1);

            taskDispatcher = Task.Factory.StartNew(taskDispatcherLoop, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        public SyncLoadingTask(string databaseGuid, string name, Action<SyncLoadingTask> syncAction)
        {
            DatabaseGuid = databaseGuid;
            this.name = name;
            this.syncAction = syncAction;
        }

        #endregion

        #region Public methods

        public override void Run()
        {
            base.Run();

            // The loop clears taskDispatcher when it exits, so the next Run starts a new one.
            if (taskDispatcher == null)
                taskDispatcher = Task.Factory.StartNew(taskDispatcherLoop, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

            var t = new Task(() =>
            {
                // The id is added on the task's own thread and removed in finally, even if the
                // action throws.
                lock (runningThreads)
                    runningThreads.Add(Thread.CurrentThread.ManagedThreadId, null);
                try
                {
                    syncAction(this);
                }
                finally
                {
                    lock (runningThreads)
                        runningThreads.Remove(Thread.CurrentThread.ManagedThreadId);
                }
            }, cts.Token, TaskCreationOptions.LongRunning);

            Task tc = null;

            bool nested;
            lock (runningThreads)
                nested = runningThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId);
            if (!nested)
            {
                // The continuation runs however the task ends, so the slot is always returned; a
                // failure is then rethrown, faulting tc.
                tc = t.ContinueWith(task =>
                {
                    pendingTasksSemaphore.Release();

                    if (task.Status != TaskStatus.RanToCompletion)
                        task.Exception.RethrowAggregateException();
                });

                pendingTasksCollection.Push(t);
            }
            else
            {
                tc = t;
                // Bypasses both the queue and the semaphore.
                t.Start(TaskScheduler.Default);
            }

            ProcessResult(tc);
        }

        public static void StopDispatcherLoop()
        {
            pendingTasksCollection.CompletePushing();
        }

        #endregion

        #region Private methods

        private static void taskDispatcherLoop()
        {
            try
            {
                while (true)
                {
                    // Each task taken here waits for the slot before it is started.
                    var t = pendingTasksCollection.Pop();

                    while (!pendingTasksSemaphore.WaitOne(500, false)) ;

                    // Once pushing is completed, the loop exits, and the task just taken is never
                    // started.
                    if (pendingTasksCollection.IsCompleted)
                        break;

                    var started = false;
                    while (!started)
                    {
                        try
                        {
                            t.Start(taskScheduler);
                            started = true;
                        }
                        catch (InvalidOperationException e)
                        {
                            // Already canceled or scheduled; its continuation releases the semaphore.
                            log.Error(e);
                            started = true;
                        }
                        catch (OutOfMemoryException e)
                        {
                            // Forces a full collection and logs the remaining memory; the while
                            // loop then retries the same task.
                            log.Error(e);

                            // Предполагаем, что сборщик мусора справит нужду и освободит память
                            var tm = GC.GetTotalMemory(true);
                            log.DebugFormat("taskDispatcherLoop. TOTAL MEMORY: {0} Bytes", tm);

                            // The task that failed to start is started again after a pause.
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            finally
            {
                // Runs on any exit, letting Run restart the loop.
                taskDispatcher = null;

                log.Debug("taskDispatcherLoop is finished.");
            }
        }

        #endregion
    }
}
