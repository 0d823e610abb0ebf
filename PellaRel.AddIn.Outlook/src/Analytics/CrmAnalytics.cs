/*
 * Exchanges data between the local cache and the CRM on a one-shot timer. Each firing first
 * uploads up to 50 cached contacts of the current database that are not flagged uploaded. It then
 * downloads up to 10 changed analytics records into the matching cached contacts. Both passes run
 * synchronously on the timer thread, one item at a time, and stop at the next item once
 * cancellation is requested. After a firing, a pass that filled its batch has restarted the timer
 * at one minute; otherwise the handler restarts it at five minutes, unless cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using log4net;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using Ninject;
using Timers = System.Timers;
using System.Threading.Tasks;

namespace PellaRel.AddIn.Outlook.Analytics
{
    class CrmAnalytics : ICrmAnalytics, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Upload batch size; a pass that gets exactly this many contacts assumes more are waiting.
        /// </summary>
        private const int CONTACT_COUNT_TO_UPLOAD = 50;
        /// <summary>
        /// Download batch size, used the same way for changed CRM records.
        /// </summary>
        private const int CONTACT_COUNT_TO_DOWNLOAD = 10;
        private const int UPLOAD_DOWNLOAD_INTERVAL = 300000; // интервал между началом следующей процедуры Upload/Download.
        private const int UPLOAD_DOWNLOAD_SHORT_INTERVAL = 60000; // интервал между окончанием загрузки партии и началом следующей процедуры Upload/Download.

        #region State

        /// <summary>
        /// Set by CancelUploadDownload and read before each pass and each item, so a running pass
        /// stops at the next item boundary rather than in the middle of a call.
        /// </summary>
        private bool isCancelled;

        #endregion

        #region Dependencies

        /// <summary>
        /// Ninject property injection; these dependencies are first used when the timer fires, so
        /// they must be set before then.
        /// </summary>
        [Inject]
        public ICacheStorage CacheStorage { get; set; }
        
        [Inject]
        public ICrmStorage CrmStorage { get; set; }

        [Inject]
        public ISettingsProvider SettingsProvider { get; set; }

        #endregion

        #region Upload/Download

        private Timers.Timer uploadDownloadTimer = new Timers.Timer();
        private readonly AutoResetEvent uploadDownloadDelay = new AutoResetEvent(false);

        #endregion

        /// <summary>
        /// AutoReset is false, so each Start yields one Elapsed call and the handler alone decides
        /// when the next one happens.
        /// </summary>
        public CrmAnalytics()
        {
            uploadDownloadTimer.Interval = UPLOAD_DOWNLOAD_INTERVAL; 
            uploadDownloadTimer.Elapsed += uploadDownloadTimer_Elapsed;
            uploadDownloadTimer.AutoReset = false;
        }

        /// <summary>
        /// Starts the timer at the last Interval set. That is five minutes at first, but it may be
        /// the one-minute interval left by an earlier full batch.
        /// </summary>
        public void StartUploadDownload()  
        {
            isCancelled = false;
            uploadDownloadDelay.Reset();

            uploadDownloadTimer.Start();
        }

        /// <summary>
        /// Stop prevents the next firing; a firing already in progress sees the flag and ends at
        /// the next item.
        /// </summary>
        public void CancelUploadDownload()
        {
            isCancelled = true;
            uploadDownloadDelay.Set();

            uploadDownloadTimer.Stop();
        }

        public void Dispose()
        {
            CancelUploadDownload();

            uploadDownloadTimer.Dispose();
            uploadDownloadTimer = null;
        }

        /// <summary>
        /// One upload pass and one download pass for the current database. A pass that got a full
        /// batch has restarted the timer at the short interval; otherwise it starts again at the
        /// normal one, unless the work was cancelled.
        /// </summary>
        private void uploadDownloadTimer_Elapsed(object sender, Timers.ElapsedEventArgs e)
        {
            try
            {
                var databaseGuid = SettingsProvider.GetSettings().CurrentDatabaseGuid;

                if (!isCancelled)
                    UploadData(databaseGuid);

                if (!isCancelled)
                    DownloadData(databaseGuid);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the rescheduling below still runs.
                ExceptionHelper.ProcessAggregationException(ex);
            }

            // With AutoReset off, the timer is disabled when it fires. Enabled is therefore true
            // here only if a full batch restarted it at the short interval, and that restart is
            // kept rather than overwritten.
            if (!isCancelled && !uploadDownloadTimer.Enabled)
            {
                uploadDownloadTimer.Interval = UPLOAD_DOWNLOAD_INTERVAL;
                uploadDownloadTimer.Start();
            }
        }

        private bool UploadData(string databaseGuid)
        {
            // Asks the cache for at most 50 contacts of this database that are not flagged
            // uploaded.
            var contactsToUpload = CacheStorage.GetCachedEntities<Contact>(databaseGuid, c => c.DatabaseGuid == databaseGuid && !c.IsUploaded, CONTACT_COUNT_TO_UPLOAD);

            foreach (var contact in contactsToUpload)
            {
                if (isCancelled)
                    break;

                // Each upload is waited for before the next starts. The contact is written back to
                // the cache only when the upload ran to completion and returned true; failed or
                // refused contacts are not written back.
                CrmStorage.UploadContact(contact)
                    .ContinueWith(t =>
                    {
                        if (t.Status != TaskStatus.RanToCompletion)
                            ExceptionHelper.ProcessAggregationException(t.Exception);

                        if (t.Status == TaskStatus.RanToCompletion && t.Result)
                            CacheStorage.InsertOrUpdateEntity(contact, true);
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Wait();
            }

            // For example, 50 contacts found restarts the timer in 60 s; 49 leaves it stopped, so
            // the handler restarts it in 300 s.
            var somethingFound = contactsToUpload.Count == CONTACT_COUNT_TO_UPLOAD;

            if (somethingFound)
            {
                // если был получен полный список, следует повторить процедуру через небольшое время
                uploadDownloadTimer.Interval = UPLOAD_DOWNLOAD_SHORT_INTERVAL;
                uploadDownloadTimer.Start();
            }

            return somethingFound;
        }

        /// <summary>
        /// Takes back the records changed in the CRM: what a record says (its status, the CRM
        /// contact or employee and the company) goes to the cached contact with its e-mail
        /// addresses, and the record is marked unchanged, so that it is not taken again.
        /// </summary>
        private void DownloadData(string databaseGuid)
        {
            // Result blocks until the CRM answers; a failed request throws AggregateException,
            // which ends the pass in the handler's catch.
            var changes = CrmStorage.GetAnalyticsChanges(databaseGuid, CONTACT_COUNT_TO_DOWNLOAD).Result;

            foreach (var entity in changes)
            {
                if (isCancelled)
                    break;

                entity.DatabaseGuid = databaseGuid;
                // The ghost carries only the database and e-mail addresses and serves as the
                // lookup key. When no cached Contact matches, only the CRM flag below is cleared.
                var contact = CacheStorage.LoadCachedEntity(CreateContactGhostFromCrmEntity(entity), false) as Contact;

                if (contact != null)
                {
                    contact.Status = entity.Get<CrmEntity>("Status")?.Name;
                    // The Contact's Id wins over the Employee's, and with neither the cached CrmId
                    // is kept. Status, by contrast, becomes null when the record has none.
                    contact.CrmId = (entity.Get<CrmEntity>("Contact") ?? entity.Get<CrmEntity>("Employee"))?.Id ?? contact.CrmId;
                    contact.Company = entity.Get<CrmEntity>("Company") ?? contact.Company;
                    CacheStorage.InsertOrUpdateEntity(contact, true);
                }

                // The saved entity holds just the Id, the database and IsChanged = 0, not the
                // whole downloaded record.
                var taken = new CrmEntity { Id = entity.Id, DatabaseGuid = databaseGuid };
                taken.Set("IsChanged", 0);
                // Waits so each record is cleared before the next one; a failed save throws and
                // ends the pass.
                CrmStorage.SaveCrmEntity(taken).Wait();
            }

            // A full batch means more changes may be waiting.
            if (changes.Count == CONTACT_COUNT_TO_DOWNLOAD)
            {
                uploadDownloadTimer.Interval = UPLOAD_DOWNLOAD_SHORT_INTERVAL;
                uploadDownloadTimer.Start();
            }
        }

        /// <summary>
        /// Builds an unsaved Contact holding only the database and the record's e-mail addresses.
        /// Each element is read through dynamic binding, so it must expose an Email member at run
        /// time.
        /// </summary>
        private Contact CreateContactGhostFromCrmEntity(CrmEntity entity)
        {
            var contact = new Contact();
            contact.DatabaseGuid = entity.DatabaseGuid;

            var emailAddresses = entity.Get<IList<object>>("EmailAddresses");
            foreach (dynamic emailAddress in emailAddresses)
                contact.AddEmailAddressEntry(emailAddress.Email);

            return contact;
        }
    }
}
