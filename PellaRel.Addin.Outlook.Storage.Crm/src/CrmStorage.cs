/*
 * Implements the CRM storage service: each public operation wraps its CRM calls in a task built by
 * RunTask, and a static dispatcher starts those tasks one at a time. A top-level task is pushed
 * onto a shared TasksStack. The dispatcher loop pops it, takes the single-slot semaphore and
 * starts it, and the task's continuation releases the semaphore for the next one. A call made from
 * inside a running task body skips the queue and starts at once, because runningThreads shows its
 * thread is already inside a body. Dispose ends pushing so the dispatcher loop can stop.
 */
using log4net;
using Ninject;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Ninject.Activation;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers;
using PellaRel.Addin.Outlook.Storage.Crm.Models;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Crm {
    internal class CrmStorage : ICrmStorage {
        #region Constants

        /// <summary>
        /// Source name of the per-user scan status records written by UpdateScanProgress and read
        /// by GetScanProgress.
        /// </summary>
        private const string SN_OUTLOOK_SCAN_STATUS = "OutlookScanStatus";

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Held for the whole body of each task from the generic RunTask, so two such bodies never
        /// run their CRM calls at the same time.
        /// </summary>
        private static object tasksLocker = new object();

        private readonly IEntityWrapperFactory entityWrapperFactory;

        /// <summary>
        /// Set to null by Dispose, after which every member that reads it throws a
        /// NullReferenceException.
        /// </summary>
        private IDataServiceClient dataServiceClient;

        [Inject]
        public ISettingsProvider SettingsProvider { get; set; }

        public string LastError {
            get { return dataServiceClient.LastError; }
            // Assigning any value, even a non-empty one, resets the client's error to
            // String.Empty.
            set { dataServiceClient.LastError = String.Empty; }
        }

        public CrmPermissions Permissions { get { return dataServiceClient.Permissions; } }

        public ActivitySecurityLevels SecurityLevels { get { return securityLevels; } }

        public ServiceInstructions ServiceInstructions { get { return serviceInstructions; } }

        public bool UseUTC { get { return dataServiceClient.UseUTC; } }

        public OutlookDefaultsOptions OutlookDefaultsOptions {
            get {
                // Created from the client on first read and reused afterwards.
                if (outlookDefaultsOptions == null) {
                    outlookDefaultsOptions = new OutlookDefaultsOptions(dataServiceClient);
                }
                return outlookDefaultsOptions;
            }
        }

        private static TaskScheduler crmTaskScheduler;
        private static Task crmTaskDispatcher;
        /// <summary>
        /// Holds top-level tasks waiting for the dispatcher; RunTask pushes them unstarted and only
        /// the dispatcher loop starts them.
        /// </summary>
        private static TasksStack pendingTasksCollection = new TasksStack();
        /// <summary>
        /// Managed thread ids currently executing a RunTask body; RunTask checks it to tell a
        /// nested call from a top-level one.
        /// </summary>
        private static Dictionary<int, object> runningThreads = new Dictionary<int, object>();
        /// <summary>
        /// Single slot, so at most one top-level task runs at a time: the dispatcher takes it
        /// before starting a task and that task's continuation gives it back.
        /// </summary>
        private static Semaphore pendingTasksSemaphore;

        /// <summary>
        /// Starts the dispatcher loop once per process on the default scheduler; it keeps running
        /// until the task queue has been completed.
        /// </summary>
        static CrmStorage() {
            crmTaskScheduler = TaskScheduler.Default;

            pendingTasksSemaphore = new Semaphore(1, 1);

            crmTaskDispatcher = Task.Factory.StartNew(
                taskDispatcherLoop,
                CancellationToken.None,
                TaskCreationOptions.None,
                TaskScheduler.Default);
        }

        private ActivitySecurityLevels securityLevels = new ActivitySecurityLevels();

        private ServiceInstructions serviceInstructions = new ServiceInstructions();

        private OutlookDefaultsOptions outlookDefaultsOptions;

        [Inject]
        public CrmStorage(IEntityWrapperFactory entityWrapperFactory, IDataServiceClient dataServiceClient) {
            this.entityWrapperFactory = entityWrapperFactory;

            this.dataServiceClient = dataServiceClient;
        }

        /// <summary>
        /// Returns the guid to keep using. This is the given one when the client already holds an
        /// authorization and a user id; otherwise it is the guid returned by a fresh Authorize,
        /// which also receives the shared securityLevels and serviceInstructions objects.
        /// </summary>
        public string Authorize(string databaseGuid) {
            var dataBaseGuid = databaseGuid;

            if (!dataServiceClient.IsAuthorized(databaseGuid) || dataServiceClient.UserId == null) {
                dataBaseGuid = dataServiceClient.Authorize(databaseGuid, securityLevels, serviceInstructions);
            }

            return dataBaseGuid;
        }

        /// <summary>
        /// Stops new pushes to the task queue so the dispatcher loop can exit, then releases the
        /// client; the loop checks completion only after popping a task and taking the semaphore.
        /// </summary>
        public void Dispose() {
            pendingTasksCollection.CompletePushing();

            dataServiceClient.Dispose();
            dataServiceClient = null;
        }

        public Task<SearchResult> FindEntity(
            Entity entity,
            IEnumerable<string> databasesGuids = null) {
            return RunTask( () => {
                var wrapper = entityWrapperFactory.CreateWrapper(entity);
                var success = wrapper.Find(databasesGuids);

                // Reapplies entity.DatabaseGuid through Entity.RecursivelySetNewDatabaseGuid after
                // the wrapper has run; GetEntityData and GetEntityDataToSync end the same way.
                Entity.RecursivelySetNewDatabaseGuid(entity, entity.DatabaseGuid, true);

                return new SearchResult(success, wrapper.Issues);
            });
        }

        public Task<bool> GetEntityData(Entity entity, bool extended = false) {
            return RunTask( () => {
                var res = entityWrapperFactory.CreateWrapper(entity)
                    .GetData(extended);

                Entity.RecursivelySetNewDatabaseGuid(entity, entity.DatabaseGuid, true);

                return res;
            });
        }

        public Task GetEntityDataToSync(Entity entity) {
            var task = RunTask( () => {
                entityWrapperFactory.CreateWrapper(entity).GetDataToSync();
                
                Entity.RecursivelySetNewDatabaseGuid(entity, entity.DatabaseGuid, true);
            });
            
            return task;
        }

        /// <summary>
        /// Resolves to true after a delete or a successful wrapper save. It resolves to false when
        /// no wrapper is created, the save reports failure or the try block throws.
        /// </summary>
        public Task<bool> SaveEntity(Entity entity, ICacheStorage cacheStorage) {
            return RunTask( () => {
                var wrapper = entityWrapperFactory.CreateWrapper(entity);
                try {
                    if (wrapper != null) {
                        // An entity flagged IsDeleted = 1 is removed in CRM instead of saved and
                        // counts as success.
                        if (entity.Get<long>("IsDeleted") == 1) {
                            wrapper.Delete();

                            return true;
                        }

                        return wrapper.SaveData();
                    }

                    return false;
                }
                catch (Exception ex) {
                    // When the error text says the resource is gone, the entity's CrmId and
                    // RawData are cleared and force-written to the cache, detaching it from that
                    // CRM record; the result is still false.
                    if (ex.Message.Contains("The resource you are looking for has been removed, had its name changed, or is temporarily unavailable")) {
                        entity.CrmId = null;
                        entity.RawData = null;

                        cacheStorage.InsertOrUpdateEntity(entity, forceUpdate: true);
                    }

                    return false;
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread without going through the task queue, so it is not
        /// serialized with the queued CRM calls.
        /// </summary>
        public void UpdateSyncInfo(Entity entity) {
            entityWrapperFactory.CreateWrapper(entity).UpdateOutlookSyncInfo();
        }

        public Task SaveCrmEntity(CrmEntity crmEntity) {
            return RunTask( () => {
                var parameters = JsonConvert.DeserializeObject<IDictionary<string, object>>(crmEntity.RawData);
                
                // With a non-empty Id the RawData fields are patched onto that record; otherwise
                // they are posted as a new SourceName record. Either way crmEntity.Id takes the
                // value the client returns.
                if (!String.IsNullOrEmpty(crmEntity.Id)) {
                    crmEntity.Id = dataServiceClient.PatchData(crmEntity.DatabaseGuid, crmEntity.Id, parameters);
                } else {
                    crmEntity.Id = dataServiceClient.PostData(crmEntity.DatabaseGuid, crmEntity.SourceName, parameters);
                }
            });
        }

        public Task<IList<Entity>> GetEntitiesToSync<T>(string databaseGuid)
            where T : Entity {
            return RunTask( () => {
                var lastSyncDate = SettingsProvider.GetSettings().LastSyncDate;

                IList<Entity> entities = null;
                // Only Contact and Meeting are supported; any other T throws inside the task body,
                // so the returned task faults instead of the call itself throwing.
                if (typeof(T) == typeof(Contact)) {
                    entities = LoadContactsToSync(databaseGuid);
                } else if (typeof(T) == typeof(Meeting)) {
                    entities = LoadMeetingsToSync(databaseGuid);
                } else {
                    throw new ArgumentException(String.Format("Failed to load sync data for '{0}'.", typeof(T).Name), "T");
                }

                foreach (var entity in entities) {
                    // ModifiedDate is treated as UTC and converted to local time.
                    entity.ModifiedDate = entity.ModifiedDate.ConvertAnyDateTimeToLocal(DateTimeKind.Utc);

                    // Prefixes the server URL to CrmId and, when present, to SyncId, so both hold
                    // the server URL followed by the returned id.
                    entity.CrmId = String.Format("{0}{1}", dataServiceClient.ServerUrl, entity.CrmId);

                    var syncId = entity.Get<String>("SyncId");
                    if (syncId != null) {
                        entity.Set("SyncId", String.Format("{0}{1}", dataServiceClient.ServerUrl, syncId));
                    }

                    // Stamps the requested databaseGuid on each loaded entity via
                    // Entity.RecursivelySetNewDatabaseGuid.
                    Entity.RecursivelySetNewDatabaseGuid(entity, databaseGuid, true);
                }

                return entities;
            });
        }
        
        /// <summary>
        /// Re-authorizes first, then upserts the contact as an OutlookContact row keyed by CacheId
        /// (the contact's Id) and the current user. Any exception is logged and yields false, and
        /// IsUploaded is set only on success.
        /// </summary>
        public Task<bool> UploadContact(Contact contact) {
            return RunTask( () => {
                try {
                    contact.DatabaseGuid = Authorize(contact.DatabaseGuid);

                    var result = JsonConvert.DeserializeObject<List<IDictionary<string, string>>>(dataServiceClient.GetData(
                        contact.DatabaseGuid,
                        null,
                        "OutlookContact",
                        String.Format("$select=id&$filter=CacheId eq {0} and SysUser eq '{1}'", contact.Id, dataServiceClient.UserUri)
                    )).FirstOrDefault();

                    // An existing row gets only its contact dates and email counters patched
                    // through its $uri; names, company and addresses are written only when the row
                    // is first created.
                    if (result != null) {
                        var contactFields = new Dictionary<string, object> { 
                            { "FirstContactDate", contact.FirstContactDate },
                            { "LastContactDate", contact.LastContactDate },
                            { "SentEmailCount", contact.SentEmailCount },
                            { "ReceivedEmailCount", contact.ReceivedEmailCount }
                        };

                        dataServiceClient.PatchData(contact.DatabaseGuid, result["$uri"], contactFields);

                        contact.IsUploaded = true;

                        return true;
                    } else {
                        var contactFields = new Dictionary<string, object> { 
                            { "FirstName", contact.FirstName }, 
                            { "LastName", contact.LastName }, 
                            { "CompanyName", contact.CompanyName },
                            { "FirstContactDate", contact.FirstContactDate },
                            { "LastContactDate", contact.LastContactDate },
                            { "SentEmailCount", contact.SentEmailCount },
                            { "ReceivedEmailCount", contact.ReceivedEmailCount },
                            { "CacheId", contact.Id },
                            { "SysUser", dataServiceClient.UserUri }
                        };

                        var addresses = new List<Dictionary<string, object>>();
                        foreach (var emailEntry in contact.EmailAddressesEntries) {
                            addresses.Add(new Dictionary<string, object> { 
                                { "Email", emailEntry.Email },
                                { "Domain", emailEntry.Domain }
                            });
                        }
                        contactFields.Add("EmailAddresses", addresses);

                        dataServiceClient.PostData(contact.DatabaseGuid, "OutlookContact", contactFields);

                        contact.IsUploaded = true;

                        return true;
                    }
                } catch (Exception e) {
                    log.Error("Failed to upload outlook contact.", e);

                    return false;
                }
            });
        }

        /// <summary>
        /// Re-authorizes, then reads up to count OutlookContact rows of the current user with
        /// IsChanged = 1, expanding EmailAddresses and passing Status, Company, Contact and
        /// Employee in $describe.
        /// </summary>
        public Task<IList<CrmEntity>> GetAnalyticsChanges(string databaseGuid, int count) {
            return RunTask( () => {
                databaseGuid = Authorize(databaseGuid);

                return (IList<CrmEntity>)JsonConvert.DeserializeObject<List<CrmEntity>>(dataServiceClient.GetData(
                    databaseGuid,
                    null,
                    "OutlookContact",
                    String.Format("$top={0}&$select=Status,Contact,Employee,Company,EmailAddresses/Email&$describe=Status,Company,Contact,Employee&$expand=EmailAddresses&$filter=SysUser eq '{1}' and IsChanged eq 1", count, dataServiceClient.UserUri)
                ));
            });
        }

        #region SyncInProcess

        /// <summary>
        /// Keeps one scan-status row per user: the first row matching the current user is patched,
        /// or a new row is posted when none exists. Date is local DateTime.Now, not UTC.
        /// </summary>
        public Task UpdateScanProgress(string databaseGuid, int progress) {
            return RunTask( () => {
                var filter = String.Format("$select=id&$filter=SysUser eq '{0}'", dataServiceClient.UserUri);
                var result = dataServiceClient.GetData<CrmEntity>(
                    databaseGuid,
                    null,
                    SN_OUTLOOK_SCAN_STATUS,
                    filter
                );

                var fields = new Dictionary<string, object> { 
                    { "Progress", progress },
                    { "Date", DateTime.Now },
                    { "SysUser", dataServiceClient.UserUri }
                };

                if (result.Count == 0) {
                    dataServiceClient.PostData(databaseGuid, SN_OUTLOOK_SCAN_STATUS, fields);
                } else {
                    dataServiceClient.PatchData(databaseGuid, result[0].Id, fields);
                }
            });
        }

        /// <summary>
        /// Returns every unlocked SysUser with a Progress value copied from that user's first
        /// scan-status row, or -1 when the user has none; it issues one extra request per user.
        /// </summary>
        public Task<IList<CrmEntity>> GetScanProgress(string databaseGuid) {
            return RunTask( () => {
                var statuses = new List<CrmEntity>();
                var users = dataServiceClient.GetData<CrmEntity>(databaseGuid, null, "SysUser", "$select=SysUserName&$filter=IsLocked eq 0");

                foreach (var user in users) {
                    var filter = String.Format("$filter=SysUser eq '{0}'", user.Id); 
                    var scanStatus = dataServiceClient.GetData<CrmEntity>(databaseGuid, null, SN_OUTLOOK_SCAN_STATUS, filter);

                    if (scanStatus.Count > 0) {
                        user.Set("Progress", scanStatus[0].Get("Progress"));
                    } else {
                        user.Set("Progress", -1);
                    }

                    statuses.Add(user);
                }
        
                return (IList<CrmEntity>)statuses;
            });
        }

        #endregion

        #region Tasks Helpers

        /// <summary>
        /// Runs for the process lifetime on one thread: pops the next queued task, waits in 500 ms
        /// slices for the semaphore, then starts the task. It leaves the loop when the queue has
        /// been completed, checked only after the semaphore is taken.
        /// </summary>
        private static void taskDispatcherLoop() {
            while (true) {
                var task = pendingTasksCollection.Pop();

                do {
                } while (!pendingTasksSemaphore.WaitOne(500, false));

                if (pendingTasksCollection.IsCompleted) {
                    break;
                }

                task.Start(crmTaskScheduler);
            }
        }

        #endregion

        #region Private methods

        #region Entity flow

        /// <summary>
        /// Copies the value of each listed property name from crmEntity to entity.
        /// </summary>
        private void CopyProperties(Entity entity, CrmEntity crmEntity, params string[] properties) {
            foreach (var prop in properties) {
                entity.Set(prop, crmEntity.Get(prop));
            }
        }

        /// <summary>
        /// Calls the Person source action getContactsToSyncToOutlook for the current user name.
        /// Each non-empty Email1, Email2 and Email3 value is added as an email address entry; null
        /// or empty fields are skipped.
        /// </summary>
        private IList<Entity> LoadContactsToSync(string databaseGuid) {
            var contacts = dataServiceClient.ExecuteActionForSource<List<Contact>>(
                databaseGuid,
                null,
                "Person",
                "getContactsToSyncToOutlook",
                new Dictionary<string, string> {
                    { "username", dataServiceClient.UserName }
                });

            foreach (var contact in contacts) {
                Action<string> AddEmail = (emailField) => {
                    var email = contact.Get<string>(emailField);
                    if (!String.IsNullOrEmpty(email)) {
                        contact.AddEmailAddressEntry(email);
                    }
                };

                AddEmail("Email1");
                AddEmail("Email2");
                AddEmail("Email3");
            }

            return contacts.Cast<Entity>().ToList();
        }

        /// <summary>
        /// Calls the Meeting action getMeetingsToSyncToOutlook with the user name and the
        /// CrmEventAge setting as monthsBack, then localizes the times of meetings that have a
        /// subject. Meetings with an empty subject keep their times as received.
        /// </summary>
        private IList<Entity> LoadMeetingsToSync(string databaseGuid) {
            var meetings = dataServiceClient.ExecuteActionForSource<List<Meeting>>(
                databaseGuid,
                null,
                "Meeting",
                "getMeetingsToSyncToOutlook",
                new Dictionary<string, string> {
                    { "username", dataServiceClient.UserName },
                    { "monthsBack", PellaRel.Common.Utils.ToString(SettingsProvider.GetSettings().CrmEventAge) }
                });

            foreach (var meeting in meetings) {
                if (!PellaRel.Common.Utils.IsEmpty(meeting.Subject)) {
                    // In the web version the meeting's own time zone is replaced by the machine's
                    // local one before converting.
                    if (Common.Settings.IsWebVersion) {
                        meeting.TimeZone = TimeZoneInfo.Local.Id;
                    }

                    meeting.DateStart = meeting.DateStart.ConvertAnyDateTimeToLocal(DateTimeKind.Unspecified, meeting.TimeZone);

                    meeting.DateEnd = meeting.DateEnd.ConvertAnyDateTimeToLocal(DateTimeKind.Unspecified, meeting.TimeZone);

                    // OccurrenceStartTime is converted only for recurring meetings; IsRecurring
                    // null or false leaves it untouched.
                    if (meeting.IsRecurring == true) {
                        meeting.OccurrenceStartTime = meeting.OccurrenceStartTime.ConvertAnyDateTimeToLocal(DateTimeKind.Unspecified, meeting.TimeZone);
                    }
                }
            }

            return meetings.Cast<Entity>().ToList();
        }

        #endregion

        #region Tasks Helpers

        /// <summary>
        /// Wraps func in an unstarted long-running task whose body registers its thread in
        /// runningThreads and holds tasksLocker while func runs. A top-level call queues the task
        /// for the dispatcher and returns a continuation that releases the semaphore and passes
        /// failures to ExceptionHelper before yielding the result. A call from inside a running
        /// body starts the task at once and returns it directly.
        /// </summary>
        private static Task<T> RunTask<T>(Func<T> func) {
            var task = new Task<T>( () => {
                lock (runningThreads) { runningThreads.Add(Thread.CurrentThread.ManagedThreadId, null); }
                try {
                    lock (tasksLocker) {
                        return func();
                    }
                } finally {
                    lock (runningThreads) { runningThreads.Remove(Thread.CurrentThread.ManagedThreadId); }
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning);

            Task<T> task2 = null;
            bool isNested;
            // A call from inside a running body bypasses the queue, because a queued task would
            // wait for the semaphore, which stays held until the outer task completes.
            lock (runningThreads) { isNested = runningThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId); }
            if (!isNested) {
                // ContinueWith runs whatever the task's outcome, so the semaphore is released
                // after success, failure or cancellation.
                task2 = task.ContinueWith(t => {
                    pendingTasksSemaphore.Release();
                    if (t.Status != TaskStatus.RanToCompletion) {
                        ExceptionHelper.RethrowAggregateException(t.Exception);
                    }
                    return t.Result;
                });

                pendingTasksCollection.Push(task);
            } else {
                task2 = task;
                task.Start(crmTaskScheduler);
            }

            return task2;
        }

        /// <summary>
        /// Same flow as the generic RunTask for bodies without a result, except that tasksLocker is
        /// not taken around action.
        /// </summary>
        private static Task RunTask(Action action) {
            var task = new Task(() => {
                lock (runningThreads) { runningThreads.Add(Thread.CurrentThread.ManagedThreadId, null); }
                try {
                    action();
                } finally {
                    lock (runningThreads) { runningThreads.Remove(Thread.CurrentThread.ManagedThreadId); }
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning);

            Task task2 = null;
            bool isNested;
            lock (runningThreads) { isNested = runningThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId); }
            if (!isNested) {
                task2 = task.ContinueWith(t => {
                    pendingTasksSemaphore.Release();
                    if (t.Status != TaskStatus.RanToCompletion) {
                        ExceptionHelper.RethrowAggregateException(t.Exception);
                    }
                });

                pendingTasksCollection.Push(task);
            } else {
                task2 = task;
                task.Start(crmTaskScheduler);
            }

            return task2;
        }

        #endregion

        #endregion
    }
}
