/*
 * Scans the mailbox and folds each e-mail into contact statistics in the cache: received and sent
 * counts and first and last contact dates. Scan starts an Outlook search, and its result callback
 * processes every item one at a time on a thread-pool task. Progress is processed items over total
 * items. A one-second timer reports progress to the GUI, posts it to the CRM and reloads the scan
 * status list. The scan ends when the last item's continuation runs, or right after the loop when
 * the search found nothing. Either way, IsScanning is cleared, 100 is posted and ScanFinished is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using log4net;
using Ninject;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Query;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common;

using Timer = System.Timers.Timer;
using PellaRel.Addin.Outlook.Storage.Outlook;
using System.Threading;

namespace PellaRel.AddIn.Outlook.Analytics
{
    internal class MailBoxScanner : IMailBoxScanner, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event Action ProgressChanged;
        public event Action ScanFinished;
        public event Action ScanStatusListChanged;

        /// <summary>
        /// Read once in the constructor; a later change of the current database does not affect
        /// this instance.
        /// </summary>
        private string databaseGuid;

        #region State

        /// <summary>
        /// Volatile because it is set on the caller's thread and cleared from background
        /// continuations.
        /// </summary>
        private volatile bool isScanning;
        public bool IsScanning { get { return isScanning; } }

        [Inject]
        public IStorage Storage { get; set; }

        #endregion

        #region Progress

        /// <summary>
        /// Whole percent, truncated: 2 of 3 processed gives 66.67, returned as 66. With no total
        /// yet it is 0.
        /// </summary>
        public int Progress
        {
            get
            {
                if (allEmailCount == 0)
                    return 0;

                return (int)((double)processedEmailCount / (double)allEmailCount * 100.0);
            }
        }

        /// <summary>
        /// Filled on the GUI context by GetScanProgress; null until the first load completes.
        /// </summary>
        public IList<CrmEntity> ScanStatusList { get; private set; }
        
        private Timer updateProgressTimer = new Timer();
        /// <summary>
        /// Counts progress-timer ticks; Scan does not reset it.
        /// </summary>
        private int updateIntervalElapsedCount;

        private int allEmailCount;
        private int processedEmailCount;

        #endregion

        /// <summary>
        /// The timer ticks every second and, with AutoReset on, keeps ticking until
        /// ProcessSearchItems stops it.
        /// </summary>
        [Inject]
        public MailBoxScanner(ISettingsProvider settingsProvider)
        {
            databaseGuid = settingsProvider.GetSettings().CurrentDatabaseGuid;

            updateProgressTimer.Interval = 1000;
            updateProgressTimer.Elapsed += updateProgressTimer_Elapsed;
            updateProgressTimer.AutoReset = true;
        }

        /// <summary>
        /// Returns without effect while a scan is running. Counts are zeroed and ProgressChanged is
        /// raised before the search starts, so listeners show 0% until ProcessSearchResult sets the
        /// total.
        /// </summary>
        public void Scan(GhostingOptions ghostingOptions)
        {
            if (isScanning)
                return;

            isScanning = true;

            GetScanProgress(async: true);

            allEmailCount = 0;
            processedEmailCount = 0;

            if (ProgressChanged != null)
                ProgressChanged();

            Storage.OutlookStorage.Search<Email>(ProcessSearchResult, null, null, ghostingOptions);
        }

        /// <summary>
        /// Stops and releases the progress timer.
        /// </summary>
        public void Dispose()
        {
            updateProgressTimer.Stop();
            updateProgressTimer.Dispose();
            updateProgressTimer = null;
        }

        private void ProcessSearchResult(IList<SearchItem> searchItems, GhostingOptions ghostingOptions)
        {
            // If the search returns no items, processedEmailCount never equals this count after an
            // increment, so an empty result is finished after the item loop.
            allEmailCount = searchItems.Count;

            // Lets listeners see the new total. The processing started below is waited for, so
            // this callback returns only after every item is handled.
            if (ProgressChanged != null)
                ProgressChanged();

            // run this in background
            Task.Factory.StartNew(() => ProcessSearchItems(searchItems, ghostingOptions), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).Wait();
        }

        private void ProcessSearchItems(IList<SearchItem> searchItems, GhostingOptions ghostingOptions)
        {
            // Statistics and stopwatches are cleared before the timings are logged at the end of
            // the scan.
            Storage.CacheStorage.CleanCachedStatistic();
            Storage.CacheStorage.ResetStopwatches();

            log.Debug("Starting to process search items...");

            updateProgressTimer.Start();


            // Times the whole item loop; the time is logged by whichever continuation finishes the
            // scan.
            var sw = new Stopwatch();
            sw.Start();

            foreach (var searchItem in searchItems)
            {                
                // Builds and caches an Email entity for the item; the continuation runs whether
                // creation succeeded or failed.
                Storage.CreateEntityFromOutlookItemAndCache<Email>(databaseGuid, searchItem.EntryId, searchItem.StoreId, false, ghostingOptions)
                    .ContinueWith(t =>
                    {
                        try
                        {
                            if (t.Status != TaskStatus.RanToCompletion)
                            {
                                t.Exception.ProcessAggregationException();
                            }
                            else
                            {
                                var email = t.Result;

                                try
                                {
                                    // A failure for one e-mail is logged with that e-mail and does
                                    // not stop the loop.
                                    ProcessEmail(email);
                                }
                                catch (Exception e)
                                {
                                    ExceptionHelper.ProcessAggregationException(String.Format("Failed to process '{0}'.", email), e);
                                }
                            }

                            // Counted for failed items too, so the total is always reached and the
                            // scan can finish.
                            Interlocked.Increment(ref processedEmailCount);

                            log.DebugFormat("{0}/{1}", processedEmailCount, allEmailCount);

                            // Each continuation is waited for, so exactly one sees equality: with
                            // 3 items, the third continuation finishes the scan.
                            if (processedEmailCount == allEmailCount)
                            {
                                isScanning = false;

                                sw.Stop();
                                log.DebugFormat("Processing of search items was done in {0} ms.", sw.ElapsedMilliseconds);

                                Storage.CacheStorage.LogStopwatches();

                                updateProgressTimer.Stop();
                                // Posts a final 100 because the timer, now stopped, posts only on
                                // every fifth tick.
                                UpdateScanProgress(100);

                                if (ScanFinished != null)
                                    ScanFinished();
                            }
                        }
                        catch (Exception exception)
                        {
                            // Errors while finishing are logged, so the Wait below returns
                            // normally and the loop goes on.
                            exception.ProcessAggregationException();
                        }
                    }).Wait(); // делаем синхронно, т.к. изменения внутри метода ProcessEmail не потокобезопасны
            }

            // With no items, no continuation ran, so the finishing steps are done here, without
            // the timing log.
            if (searchItems.Count == 0)
            {
                isScanning = false;
                updateProgressTimer.Stop();
                UpdateScanProgress(100);

                if (ScanFinished != null)
                    ScanFinished();
            }
        }

        /// <summary>
        /// Incoming mail counts for its sender and outgoing mail for each To address. Any other
        /// type throws, and the per-email catch in ProcessSearchItems logs it.
        /// </summary>
        private void ProcessEmail(Email email)
        {
            switch (email.Type)
            {
                case EmailType.Incoming:
                    ProcessContact(email.Sender.Contact, email.SentDate, true);
                    break;
                case EmailType.Outgoing:
                    foreach (var emailAddress in email.To)
                        ProcessContact(emailAddress.Contact, email.SentDate, false);
                    break;
                default:
                    throw new Exception(string.Format("Email type '{0}' is not supported", email.Type));
            }
        }

        /// <summary>
        /// isEmailSender true means the contact wrote to this mailbox, so it raises
        /// ReceivedEmailCount; otherwise it raises SentEmailCount.
        /// </summary>
        private void ProcessContact(Contact contact, DateTime? emailSentDate, bool isEmailSender)
        {
            // Обновляем количество полученных и отправленных сообщений
            if (isEmailSender)
                ++contact.ReceivedEmailCount;
            else
                ++contact.SentEmailCount;

            // Обновляем дату первого и последнего взаимодействия
            if (emailSentDate.HasValue)
            {
                var date = emailSentDate.Value;
                // The dates only widen. With first day 5 and last day 10, a mail from day 3 moves
                // the first date to day 3 and leaves the last. A missing send date changes only
                // the counts.
                if (!contact.FirstContactDate.HasValue || contact.FirstContactDate.Value > date)
                    contact.FirstContactDate = date;
                if (!contact.LastContactDate.HasValue || contact.LastContactDate.Value < date)
                    contact.LastContactDate = date;
            }

            // Writes the contact back once for each e-mail it appears in.
            Storage.CacheStorage.InsertOrUpdateEntity(contact);
        }

        /// <summary>
        /// Runs on a timer thread. The work is scheduled onto the GUI context, so the tick counter
        /// and events are handled there.
        /// </summary>
        private void updateProgressTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                GUIContext.ScheduleAction(() =>
                    {
                        if (ProgressChanged != null)
                            ProgressChanged();

                        updateIntervalElapsedCount++;

                        // On every fifth tick, about every five seconds, posts the current
                        // percentage to the CRM.
                        if (updateIntervalElapsedCount % 5 == 0)
                            UpdateScanProgress(Progress);

                        // Reloads statuses on the first tick and every tenth; tick 10 therefore
                        // both posts progress and reloads.
                        if (updateIntervalElapsedCount == 1 || updateIntervalElapsedCount % 10 == 0)
                            GetScanProgress(async: true);
                    });
            }
            catch (Exception exception)
            {
                exception.ProcessAggregationException();
            }
        }

        /// <summary>
        /// Fire and forget: nothing waits for the post, and only a fault is logged.
        /// </summary>
        private void UpdateScanProgress(int progress)
        {
            Storage.CrmStorage.UpdateScanProgress(databaseGuid, progress).ContinueWith(t => ExceptionHelper.ProcessAggregationException("Failed to post scan status.", t.Exception),
                                                                                       TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Requests the scan status list for this database; the result is applied on the GUI
        /// context, where ScanStatusListChanged is raised.
        /// </summary>
        private void GetScanProgress(bool async = true) 
        {
            Storage.CrmStorage.GetScanProgress(databaseGuid)
                .ContinueWith(t => 
                {
                    GUIContext.ScheduleAction(() =>
                    {
                        try
                        {
                            if (t.Status != TaskStatus.RanToCompletion)
                                ExceptionHelper.RethrowAggregateException("Failed to load scan statuses from other users.", t.Exception);

                            ScanStatusList = t.Result;

                            if (ScanStatusListChanged != null)
                                ScanStatusListChanged();
                        }
                        catch (Exception e)
                        {
                            e.ProcessAggregationException();
                        }
                    });
                }, 
                TaskScheduler.Default);
        }
    }
}
