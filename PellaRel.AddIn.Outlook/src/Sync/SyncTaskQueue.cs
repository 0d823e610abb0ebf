using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;

namespace PellaRel.AddIn.Outlook.Sync
{
    /// <summary>
    /// Single consumer queue: one executor task takes and runs sync tasks one by one, in the order
    /// they were enqueued.
    /// </summary>
    public class SyncTaskQueue : IDisposable
    {
        #region Events

        public event Action<ISyncTask> TaskEnqueue;
        public event Action<ISyncTask> TaskRun;
        public event Action QueueCleared;

        #endregion

        /*
         * When the item is queued with Enqueue, Pulse is called to unblock the Wait call
         * in the consuming thread and cause it to recheck the queue.
         * Of course, the lock is there to ensure that the data structure remains in a consistent state.
         */

        #region Fields

        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Task syncTaskExecutor;

        private Queue<ISyncTask> syncTaskQueue = new Queue<ISyncTask>();
        private readonly object syncTaskQueueLocker = new object();

        private CancellationTokenSource cts = new CancellationTokenSource();

        #endregion

        public SyncTaskQueue()
        {
            CreateSyncTaskExecutor();
        }

        public void Enqueue(ISyncTask syncTask)
        {
            lock (syncTaskQueueLocker)
            {
                syncTaskQueue.Enqueue(syncTask);
                // Pulse is called while the lock is held, so the waiting consumer resumes only
                // after Enqueue leaves the lock.
                Monitor.Pulse(syncTaskQueueLocker);

                // The event handler runs inside the lock; a handler that waits on another thread
                // calling Enqueue would deadlock.
                if (TaskEnqueue != null)
                    TaskEnqueue(syncTask);
            }
        }

        public void ClearQueue(bool restart = true)
        {
            // stop all the active async methods in the task first
            cts.Cancel();
            // A new source, so tasks created after clearing are not already canceled.
            cts = new CancellationTokenSource();

            lock (syncTaskQueueLocker)
            {
                // Only creates an executor when the field is null.
                CreateSyncTaskExecutor();
                // Wakes an idle executor so it sees the cancellation.
                Monitor.PulseAll(syncTaskQueueLocker);

                while (syncTaskQueue.Count > 0)
                {
                    var syncTask = syncTaskQueue.Dequeue();
                    // Tasks still in the queue are canceled, not run.
                    syncTask.Cancel();
                }

                Marshalling.FullGCCollect();
            }

            if (QueueCleared != null)
                QueueCleared();

            if (restart)
            {
                try
                {
                    syncTaskExecutor.Wait();
                }
                catch (AggregateException)
                {
                }
                syncTaskExecutor = null;
                CreateSyncTaskExecutor();
            }
        }

        public void Dispose()
        {
            ClearQueue(false);

            syncTaskQueue = null;
            syncTaskExecutor = null;
        }

        private void CreateSyncTaskExecutor()
        {
            if (syncTaskExecutor == null)
            {
                var token = cts.Token;
                syncTaskExecutor = new Task(() => ExecuteTask(token), token, TaskCreationOptions.None);
                syncTaskExecutor.Start(TaskScheduler.Default);
            }
        }

        private void ExecuteTask(CancellationToken token)
        {
            try
            {
                ISyncTask syncTask;

                while (true)
                {
                    lock (syncTaskQueueLocker)
                    {
                        while (syncTaskQueue.Count == 0 && !token.IsCancellationRequested)
                            Monitor.Wait(syncTaskQueueLocker); // ожидаем поступления новых задач в очередь syncTaskQueue

                        if (token.IsCancellationRequested)
                            break;

                        syncTask = syncTaskQueue.Dequeue(); // получаем задачу из очереди
                    }

                    // Tasks canceled while waiting in the queue are skipped.
                    if (syncTask.Status != SyncTaskStatus.Cancelled)
                    {
                        if (TaskRun != null)
                            TaskRun(syncTask);

                        try
                        {
                            syncTask.Run();
                        }
                        catch (Exception e)
                        {
                            log.Error(e);
                        }

                        // While a task runs, cancellation is checked only after it has finished,
                        // so a running task always completes first.
                        if (token.IsCancellationRequested || AddinContext.IsFatalError) // синхронизация завершена, т.к. закрывают AddIn
                            break; // выход из потока
                    }
                }

                // Tasks left in the queue after the loop exits are canceled so none remain
                // pending.
                lock (syncTaskQueueLocker) // finalize
                {
                    while (syncTaskQueue.Count > 0)
                    {
                        syncTask = syncTaskQueue.Dequeue();
                        syncTask.Cancel();
                    }
                }

                AddinContext.ThrowExceptionIfFatalError();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }
    }
}
