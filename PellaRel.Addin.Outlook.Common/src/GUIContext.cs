/*
 * Marshals work onto the add-in's main (UI) thread and helps with long-running UI operations.
 * ScheduleAction and ScheduleFunc compare the calling thread with MainThreadId: on the main thread
 * they run the delegate directly, otherwise they queue it on MainThreadScheduler and block until
 * it finishes. Both values must therefore be set from the main thread at startup.
 * ExecuteAndWaitInWindowContext uses ScheduleAction to re-enable a window after a background task,
 * and RunUrlInDownloadAndUseMessage opens a link found in an error text.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.Addin.Outlook.Common
{
    public static class GUIContext
    {
        public const string USERNAME_OR_PASSWORD_IS_INCORRECT = "The username or password is incorrect";

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static TaskScheduler mainThreadScheduler;

        public static TaskScheduler MainThreadScheduler
        {
            // Until a scheduler is assigned, work falls back to the thread-pool default scheduler,
            // so marshalled calls do not reach the UI thread.
            get { return mainThreadScheduler == null ? TaskScheduler.Default : mainThreadScheduler; }
            set { mainThreadScheduler = value; }
        }

        public static int MainThreadId { get; set; }

        public static void ScheduleAction(Action action)
        {
            try
            {
                if (Thread.CurrentThread.ManagedThreadId != MainThreadId)
                {
                    Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, MainThreadScheduler).Wait();
                }
                else
                {
                    action();
                }
            }
            catch (Exception exc)
            {
                // Called for its logging of each inner exception; the rethrown exception is a
                // plain Exception carrying only exc.Message.
                ExceptionHelper.ProcessAggregationException(exc);
                throw new Exception(exc.Message);
            }
        }

        public static T ScheduleFunc<T>(Func<T> func)
        {
            T result = default(T);

            try
            {
                if (Thread.CurrentThread.ManagedThreadId != MainThreadId)
                {
                    result = Task.Factory.StartNew<T>(() => func(), CancellationToken.None,
                                                      TaskCreationOptions.None, MainThreadScheduler).Result;
                }
                else
                {
                    result = func();
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.ProcessAggregationException(exc);
                throw new Exception(exc.Message);
            }

            return result;
        }

        /// <summary>
        /// It is supposed that this method must be called if there is a task which executes
        /// a pretty time-consuming operation over the network and so on.
        /// </summary>
        /// <param name="afterExecution">This action will be executed in GUI/UI(Main) thread.</param>
        public static void ExecuteAndWaitInWindowContext(Task task, dynamic window, Action afterExecution)
        {
            // The window is disabled immediately and this method returns once the continuation is
            // registered; the window stays disabled until the task ends.
            window.IsEnabled = false;

            task.ContinueWith((t) =>
            {
                // A faulted task is only logged here; afterExecution still runs for faulted,
                // cancelled and successful tasks.
                if (t.Status == TaskStatus.Faulted)
                {
                    ExceptionHelper.ProcessAggregationException(t.Exception);
                }

                // The continuation runs on the thread pool, so the window update and
                // afterExecution are marshalled back to the main thread.
                ScheduleAction(() =>
                {
                    window.IsEnabled = true;
                    afterExecution();
                });
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        public static void RunUrlInDownloadAndUseMessage(string exceptionText)
        {
            try
            {
                // expression can be like this:
                // "...Download & use: https://...
                System.Text.RegularExpressions.Regex expr = new System.Text.RegularExpressions.Regex("Download & use[^:]*: ([^ ]+)");
                System.Text.RegularExpressions.Match match = expr.Match(exceptionText);
                // Group 1 is the text after the first colon following 'Download & use', up to the
                // next space. Only an absolute http or https URI is opened, via the shell's
                // default handler, and any failure is ignored.
                if (match.Success)
                {
                    Uri uri;
                    if (Uri.TryCreate(match.Groups[1].Value, UriKind.Absolute, out uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(uri.AbsoluteUri);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
