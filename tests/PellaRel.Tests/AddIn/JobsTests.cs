using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Ninject;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Storage;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache;
using PellaRel.Addin.Outlook.Storage.Crm;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.AddIn.Outlook;
using PellaRel.AddIn.Outlook.Analytics;
using PellaRel.AddIn.Outlook.Commands.Sync;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.AddIn.Outlook.Helpers;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.Tests.Crm;
using Xunit;

namespace PellaRel.Tests.AddIn
{
    /// <summary>
    /// The add-in's kernel as its module joins it (the add-in's own modules and settings provider), over the
    /// sample mailbox and the data service stand-in. Under Mono the controller and the commands cannot load
    /// (they name WPF types), so the jobs run here from the sync queue, the scanner and the storages down.
    /// </summary>
    public sealed class JobsFixture : IDisposable
    {
        public const string Database = DataServiceFixture.Database;

        public readonly DataServiceFixture Service = new DataServiceFixture();
        public readonly IKernel Kernel;
        public readonly Application App;

        public JobsFixture()
        {
            try
            {
                Kernel = CreateKernel(out App);
            }
            catch
            {
                Service.Dispose();
                throw;
            }
        }

        private IKernel CreateKernel(out Application app)
        {
            var crm = Service.CreateKernel().Get<ISettingsProvider>().GetSettings();
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Path.GetTempPath(), "PellaRel.Tests.Jobs" + Guid.NewGuid().ToString("N")));
            var kernel = new StandardKernel(new AddinNinjectModule(), new CacheStorageModule(), new OutlookStorageModule(), new CrmStorageModule(), new StorageModule());
            var settings = kernel.Get<ISettingsProvider>().GetSettings();
            settings.CrmServerUrl = crm.CrmServerUrl;
            settings.CrmUser = crm.CrmUser;
            settings.CrmPassword = crm.CrmPassword;
            settings.MultiDbSelector.Databases.Add(new Guid(Database), "Example CRM");
            settings.MultiDbSelector.DefaultDatabase = settings.MultiDbSelector.Databases.First();
            // The Options window's choice of the folders to sync.
            settings.CrmContactFolder = @"\\john.smith@example.com\Contacts";
            settings.CrmCalendarFolder = @"\\john.smith@example.com\Calendar";
            settings.FoldersToSync = new List<string> { settings.CrmContactFolder + "-olContactItem", settings.CrmCalendarFolder + "-olAppointmentItem" };

            app = Application.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleMailbox.xml"));
            AddinContext.Register(app);
            kernel.Get<IStorage>().Init();
            // The state after start-up, where the first selection's contact lookup has logged in.
            kernel.Get<IStorage>().CrmStorage.Authorize(Database);
            return kernel;
        }

        // The storages stay: disposing one stops the CRM storage's dispatcher for the whole process.
        public void Dispose()
        {
            AddinContext.Unregistry();
            Service.Dispose();
        }
    }

    public class JobsTests : IClassFixture<JobsFixture>
    {
        private const string Database = JobsFixture.Database;
        private const string StoreId = "000000001BC5EDB4799FD8EEC67C66122F47EB73";

        private readonly JobsFixture fixture;
        private readonly IStorage storage;
        private readonly SyncTaskQueue queue;
        private readonly IDataServiceClient client;
        private readonly GhostingOptions options = new GhostingOptions { GetDateTimeMode = () => DateTimeMode.UTC };

        public JobsTests(JobsFixture fixture)
        {
            this.fixture = fixture;
            storage = fixture.Kernel.Get<IStorage>();
            queue = fixture.Kernel.Get<SyncTaskQueue>();
            client = fixture.Kernel.Get<IDataServiceClient>();
        }

        /// <summary>
        /// Quick sync, sync attachments, support ticket and task (SyncRangeOfEntitiesCommand.SyncItem): the
        /// mail is cached as a ghost with the button's saving option and synced from the queue.
        /// </summary>
        [Theory]
        [InlineData("0000000C", SavingOption.Contact, "MessageEmail", "Subject eq 'Example Ltd renewal 2027'")]
        [InlineData("0000000A", SavingOption.ReplaceEmailBody, "Document", "Name eq 'schedule.txt'")]
        [InlineData("0000000D", SavingOption.MarkSupportTicketToUpdate, "SupportTicket", "SupportTicketName eq 'RE: Quote for Example Ltd'")]
        [InlineData("0000000D", SavingOption.MarkTaskToCreate, "Task", "TaskName eq 'RE: Quote for Example Ltd'")]
        public void SyncSelectedEmail_PutsWhatTheButtonNamesInTheCrm(string id, SavingOption option, string source, string filter)
        {
            var mail = fixture.App.Session.GetItemFromID(StoreId + id);
            var email = storage.CreateEntityFromOutlookItemAndCache(Database, storage.CrmStorage.Authorize, mail, false, options).Result;
            // What SyncEntityCommand.EnqueueSyncEntity hands the queue: the option and the way to the CRM.
            email.SavingOption = option;
            email.SetSyncDirection(SyncDirection.ToCrm);

            Run(new SyncEntityTask(email, options, storage.SyncEntity));

            Assert.NotEmpty(client.GetData<CrmEntity>(Database, null, source, "$filter=" + filter));
        }

        /// <summary>
        /// Sync e-mail with its dialog (SyncEmailCommand): the dialog's sender, related record and security level
        /// are applied to the e-mail, which is queued as SyncEmail queues it, and reach the CRM.
        /// </summary>
        [Fact]
        public void SyncEmailDialog_PutsTheChosenValuesInTheCrm()
        {
            var info = EmailInfoOf(fixture.App.Session.GetItemFromID(StoreId + "0000000A"));
            var email = info.Email;
            info.From.SelectCrmEntity(client.CreateObjectLink("Person", "3").AbsoluteUri);
            info.Related.Add(new CrmEntity { Id = client.CreateObjectLink("Opportunity", "1").AbsoluteUri, DatabaseGuid = Database });
            info.SecurityLevel = info.SecurityLevels.Single(l => l.Name == "Private");

            info.ApplyChanges((database, domain, company) => CompanyDomainAssignOption.DontLink);
            email.LetFullUpdate = true;
            email.SavingOption = SavingOption.SaveEntityToCRM;
            email.SetSyncDirection(SyncDirection.ToCrm);
            Run(new SyncEntityTask(email, options, storage.SyncEntity) { SkipDataLoading = true });

            var message = client.GetData<CrmEntity>(Database, null, "MessageEmail", "$filter=Subject eq 'Delivery schedule'").Single();
            Assert.Equal(client.CreateObjectLink("Person", "3").AbsoluteUri, message.Get<string>("SenderObject"), ignoreCase: true);
            Assert.Equal(info.SecurityLevel.ID, message.Get<string>("SecurityLevel"), ignoreCase: true);
            Assert.NotEmpty(client.GetData<CrmEntity>(Database, null, "MessageRecipient", string.Format("$filter=Message eq '{0}' and RecipientObject eq '{1}'",
                message.Id, client.CreateObjectLink("Opportunity", "1"))));
        }

        /// <summary>
        /// Sync e-mail for several selected e-mails (SyncEmailCommand's batch mode): SyncToOutlookCommand saves the
        /// quick-synced e-mail with the button's saving option in the database chosen for all, and the e-mail is found
        /// again, by its entity, under the cache id that the command attaches to the Outlook item.
        /// </summary>
        [Fact]
        public void SyncEmailBatch_SavesEachEmailWithTheButtonsOption()
        {
            var mail = fixture.App.Session.GetItemFromID(StoreId + "0000000C");
            var info = EmailInfoOf(mail);
            info.CurrentDatabase = fixture.Kernel.Get<ISettingsProvider>().GetSettings().MultiDbSelector.Databases.First();
            info.ApplyChanges((database, domain, company) => CompanyDomainAssignOption.DontLink);
            var parameter = SyncToOutlookCommandParameter.FromJson(new SyncEmailCommandParameter(mail, SavingOption.MarkSupportTicketToUpdate).ToJson());
            parameter.EmailInfo = info;

            var result = (SyncToOutlookCommand.SyncResult)new SyncToOutlookCommand(storage, options).Execute(parameter);

            Assert.True(result.CurrentTask.TaskCompletionSource.Task.Wait(30000));
            Assert.NotEmpty(client.GetData<CrmEntity>(Database, null, "SupportTicket", "$filter=SupportTicketName eq 'Example Ltd renewal 2027'"));
            Assert.Equal(result.Email.Id, storage.CreateEntityFromOutlookItemAndCacheSync(Database, null, result.Email, true, options).Id);
        }

        /// <summary>
        /// Sync contacts and calendar (SyncEntityCommand.SyncEntitiesAction): a loading task merges the CRM's
        /// and Outlook's entities and queues one sync task each; Bob Brown is in both, the weekly meeting only in Outlook.
        /// </summary>
        [Fact]
        public void SyncContactsAndCalendar_LinksTheContactsAndSendsOutlooksMeetingsToTheCrm()
        {
            var children = new List<SyncEntityTask>();
            Action<SyncLoadingTask> load<T>() where T : Entity => task =>
            {
                foreach (var entity in storage.GetEntitiesToSync<T>(task.DatabaseGuid, options).Result)
                {
                    children.Add(new SyncEntityTask(entity, options, storage.SyncEntity));
                    queue.Enqueue(children.Last());
                }
            };

            Run(new SyncLoadingTask(Database, "Load contacts to sync", load<Contact>()));
            Run(new SyncLoadingTask(Database, "Load meetings to sync", load<Meeting>()));
            children.ToList().ForEach(Wait);

            Assert.NotEmpty(client.GetData<CrmEntity>(Database, null, "OutlookSync", "$filter=Object eq '" + client.CreateObjectLink("Person", "4") + "'"));
            Assert.NotEmpty(client.GetData<CrmEntity>(Database, null, "Meeting", "$filter=Subject eq 'Weekly team sync'"));
        }

        /// <summary>Scan mailbox (AddinModuleController.Scan): every mail is cached and counted for its contacts.</summary>
        [Fact]
        public void ScanMailbox_CountsTheMailsOfEachContact()
        {
            var scanner = fixture.Kernel.Get<IMailBoxScanner>();
            var finished = new ManualResetEventSlim();
            scanner.ScanFinished += finished.Set;

            scanner.Scan(options);

            Assert.True(finished.Wait(30000));
            var jane = storage.GetContactStatistics().Result.Rows.Cast<System.Data.DataRow>().Single(r => (string)r["PrimaryEmail"] == "jane.doe@example.com");
            Assert.Equal(1, Convert.ToInt32(jane["ReceivedEmailCount"]));
            Assert.Equal(1, Convert.ToInt32(jane["SentEmailCount"]));
        }

        /// <summary>
        /// Mailbox analytics (CrmAnalytics' timer, started after a scan): a pass uploads the scanned counts as the
        /// user's OutlookContact records, a pass after the next scan updates them, and a record changed in the CRM
        /// comes back to the cached contact once.
        /// </summary>
        [Fact]
        public void MailboxAnalytics_UploadsTheScanAndTakesBackTheCrmsChanges()
        {
            var scanner = fixture.Kernel.Get<IMailBoxScanner>();
            var finished = new AutoResetEvent(false);
            scanner.ScanFinished += () => finished.Set();
            var analytics = fixture.Kernel.Get<ICrmAnalytics>();
            var pass = analytics.GetType().GetMethod("uploadDownloadTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<CrmEntity> jane = () => client.GetData<CrmEntity>(Database, null, "OutlookContact", "$expand=EmailAddresses")
                .Single(c => c.Get<List<object>>("EmailAddresses").Any(a => ((dynamic)a).Email == "jane.doe@example.com"));

            for (var i = 0; i < 2; i++)
            {
                scanner.Scan(options);
                Assert.True(finished.WaitOne(30000));
                pass.Invoke(analytics, new object[] { null, null });
            }
            client.PatchData(Database, jane().Id, new Dictionary<string, object>
                { { "Status", client.CreateObjectLink("OutlookContactStatus", "2").AbsoluteUri }, { "Contact", client.CreateObjectLink("Person", "3").AbsoluteUri }, { "IsChanged", 1 } });
            pass.Invoke(analytics, new object[] { null, null });

            Assert.Equal(1L, jane().Get<long>("SentEmailCount"));
            Assert.Equal(1L, jane().Get<long>("ReceivedEmailCount"));
            Assert.Equal(0L, jane().Get<long>("IsChanged"));
            var row = storage.GetContactStatistics().Result.Rows.Cast<System.Data.DataRow>().Single(r => (string)r["PrimaryEmail"] == "jane.doe@example.com");
            Assert.Equal("Customer", row["Status"]);
        }

        /// <summary>
        /// Service instructions from the CRM's login reply (AddinModuleController.ServiceInstructions_OnChanged):
        /// "clear cache" empties the local cache once; the same instructions again change nothing.
        /// </summary>
        [Fact]
        public void ServiceInstructions_ClearTheCacheOncePerHash()
        {
            var instructions = new ServiceInstructions { Hash = Guid.NewGuid().ToString(), ClearCache = true };
            Func<int> cached = () =>
            {
                storage.CreateEntityFromOutlookItemAndCache(Database, storage.CrmStorage.Authorize, fixture.App.Session.GetItemFromID(StoreId + "00000009"), false, options).Wait();
                return storage.GetContactStatistics().Result.Rows.Count;
            };

            Assert.NotEqual(0, cached());
            new ServiceInstructionsExecutor(instructions).Execute(storage.CacheStorage);
            Assert.Equal(0, storage.GetContactStatistics().Result.Rows.Count);
            Assert.NotEqual(0, cached());
            new ServiceInstructionsExecutor(instructions).Execute(storage.CacheStorage);
            Assert.NotEqual(0, storage.GetContactStatistics().Result.Rows.Count);
        }

        /// <summary>A sync whose action fails as it starts does not stop the queue: the next task still runs.</summary>
        [Fact]
        public void SyncQueue_RunsOnAfterATaskThrows()
        {
            queue.Enqueue(new SyncEntityTask(null, options, (entity, task, loadData, ghosting) => { throw new InvalidOperationException("broken"); }));

            Run(new SyncLoadingTask(Database, "after", task => { }));
        }

        /// <summary>The e-mail's model for the sync dialog, as SyncEmailCommand builds it before the dialog.</summary>
        private IEmailInfo EmailInfoOf(object mail)
        {
            var email = (Email)storage.CreateEntityFromOutlookItemAndCache(Database, storage.CrmStorage.Authorize, mail, true, options).Result;
            storage.CrmStorage.FindEntity(email).Wait();
            return fixture.Kernel.Get<IModelFactory>().GetEmailInfoModel(email);
        }

        private void Run(SyncTask task)
        {
            queue.Enqueue(task);
            Wait(task);
        }

        private static void Wait(SyncTask task)
        {
            SpinWait.SpinUntil(() => task.Status != SyncTaskStatus.Waiting && task.Status != SyncTaskStatus.Running, 30000);
            Assert.True(task.Status == SyncTaskStatus.Complited, task.Name + ": " + task.Status + " " + task.ErrorMessage);
        }
    }
}
