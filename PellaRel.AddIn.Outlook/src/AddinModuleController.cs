/*
 * Coordinates the Outlook add-in. Ninject injects its storage, mailbox scanner, settings provider,
 * analytics, CTI client and sync queue through the constructor, which then builds the sync and UI
 * commands that event sinks and view models call. StartupInit must run after construction: it
 * initializes storage, subscribes to settings changes and starts the calendar auto-sync timer.
 * Dispose undoes that, saves settings and disposes storage last. Explorer selection changes and
 * newly opened inspectors both load data through LoadContactDataCommand. Its callback writes the
 * loaded entity into the view models only when the parameter reports the call as actual. A timer
 * runs SyncCalendarCommand on a settings-driven interval, skipping ticks while a mailbox scan
 * runs.
 */
using log4net.Appender;
using Microsoft.Office.Interop.Outlook;
using Ninject;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Analytics;
using PellaRel.AddIn.Outlook.Cache;
using PellaRel.AddIn.Outlook.Commands;
using PellaRel.AddIn.Outlook.Commands.Parameters;
using PellaRel.AddIn.Outlook.Commands.Sync;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.AddIn.Outlook.Compatibility;
using PellaRel.AddIn.Outlook.CTI;
using PellaRel.AddIn.Outlook.Forms;
using PellaRel.AddIn.Outlook.Helpers;
using PellaRel.AddIn.Outlook.Sync;
using PellaRel.AddIn.Outlook.ViewModels;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Helpers;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Context.Abstract;
using PellaRel.Addin.Outlook.GUI.Views;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Smartbar;
using PellaRel.WPF.Common;
using Action = System.Action;
using Application = System.Windows.Forms.Application;
using Exception = System.Exception;
using Timer = System.Timers.Timer;

namespace PellaRel.AddIn.Outlook
{
    public class AddinModuleController : IDisposable
    {
        internal readonly IModelFactory ModelFactory;
        private readonly SyncTaskQueue syncTaskQueue;
        private readonly SyncProgressViewModel syncProgress;


        public IViewModelCache ViewModelCache { get; private set; }

        public IStorage Storage { get; private set; }

        internal readonly IMailBoxScanner MailBoxScanner;

        private readonly ScanProgressViewModel scanProgress;
        public ISettingsProvider SettingsProvider { get; private set; }
        public ICrmAnalytics CrmAnalytics { get; private set; }

        /// <summary>
        /// Индикатор синхронизации событий календаря.
        /// </summary>
        public Boolean IsCalendarSyncEnabled
        {
            // Calendar sync counts as enabled only for a positive CrmEventAge, so zero or a
            // negative value turns it off.
            get { return SettingsProvider.GetSettings().CrmEventAge > 0; }
        }

        /// <summary>
        /// Индикатор автоматической синхронизации событий календаря.
        /// </summary>
        public Boolean IsCalendarAutoSyncEnabled
        {
            // This is the same value SetupCalendarAutoSyncTimer reads as minutes, so a positive
            // interval here means the timer runs.
            get { return SettingsProvider.GetSettings().AutoSyncCalendarInterval > 0; }
        }
        public Boolean IsShowSideBarAtStartup
        {
            get { return SettingsProvider.GetSettings().ShowSideBarAtStartup; }
            // The setter assigns on the object returned by GetSettings, and Dispose later passes
            // GetSettings() to SaveSettings.
            set { SettingsProvider.GetSettings().ShowSideBarAtStartup = value; }
        }
        /// <summary>
        /// Raised from SettingsProvider_SettingsChanged before the calendar timer is reconfigured.
        /// </summary>
        public event Action SettingsChacnged;

        public ContactGridViewModel ContactGridViewModel { get; set; }

        public ICTIClient CTIClient { get; private set; }

        /// <summary>
        /// ShowOptionsCommandParameterResolver reads this property each time it runs, so a factory
        /// assigned after construction still reaches the options command.
        /// </summary>
        public Func<IFolderEvents> FolderEvents { get; set; }

        /// <summary>
        /// Runs once per AppDomain before the type is first used. It fills SoftwareInfo from the
        /// executing assembly's name and sets the default visibility of the listed side panels to
        /// Collapsed.
        /// </summary>
        static AddinModuleController()
        {
            var assembly = Assembly.GetExecutingAssembly();
            if (assembly != null)
            {
                var name = assembly.GetName();
                SoftwareInfo.Name = name.Name;
                SoftwareInfo.Version = name.Version.ToString();
            }
            //скрываем боковые панели
            DefaultFallbackValues.ShowRoles = Visibility.Collapsed;
            DefaultFallbackValues.ShowSummary = Visibility.Collapsed;
            DefaultFallbackValues.ShowActivities = Visibility.Collapsed;
            DefaultFallbackValues.ShowInfluence = Visibility.Collapsed;
            DefaultFallbackValues.ShowSalesSummary = Visibility.Collapsed;
            DefaultFallbackValues.ShowSupport = Visibility.Collapsed;
        }

        /// <summary>
        /// Ninject uses this constructor, and the singleton binding in AddinNinjectModule means one
        /// controller is shared by every consumer.
        /// </summary>
        [Inject]
        public AddinModuleController(SyncTaskQueue syncTaskQueue,
            IStorage storage,
            IMailBoxScanner mailBoxScanner,
            IModelFactory modelFactory,
            ICTIClient ctiClient,
            IViewModelCache viewModelCache,
            ISettingsProvider settingsProvider,
            ICrmAnalytics crmAnalytics)
        {
            // The lambda reads Storage when it is called, not now, so the grid sees whatever
            // Storage holds at that moment.
            ContactGridViewModel = new ContactGridViewModel(() => Storage);

            this.syncTaskQueue = syncTaskQueue;

            Storage = storage; // Storage and CacheStorage must be initialized first since most of the other members require it.
            // The handler uses Storage.CacheStorage, which is why Storage is assigned just before
            // this subscription.
            ServiceInstructions.OnChanged += ServiceInstructions_OnChanged;


            ModelFactory = modelFactory;
            MailBoxScanner = mailBoxScanner;
            CTIClient = ctiClient;

            ViewModelCache = viewModelCache;


            SettingsProvider = settingsProvider;

            CrmAnalytics = crmAnalytics;

            // One SyncProgressViewModel is shared by every explorer and inspector view model
            // registered later.
            syncProgress = new SyncProgressViewModel(syncTaskQueue, modelFactory);


            // Each finished scan restarts the analytics upload and download, as StartupInit also
            // does.
            mailBoxScanner.ScanFinished += mailBoxScanner_ScanFinished;
            scanProgress = new ScanProgressViewModel(mailBoxScanner);

            // The interval is not set here. The timer only starts in SetupCalendarAutoSyncTimer,
            // called from StartupInit, and the Elapsed handler stops and restarts it itself.
            calendarAutoSyncTimer.Elapsed += calendarAutoSyncTimer_Elapsed;
            calendarAutoSyncTimer.AutoReset = true;

            AddinLog.InfoFormat("\r\n{0}\r\nMachine Name = {1}\r\nOS = {2}\r\n{3} Version = {4}", Assembly.GetExecutingAssembly().GetName().FullName, Environment.MachineName, Environment.OSVersion, Application.ProductName, Application.ProductVersion);

            // Makes WPF elements format bound values with the current culture instead of the
            // default language. WPF allows this metadata override only once per type, and the
            // singleton binding keeps the constructor to a single run.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // Настраиваем обработку Application.DoEvents

            AddinContext.OnDoEvents += AddinContext_OnDoEvents;

            ConfigureThreadPool();
            CreateCommands();

            AddinLog.Trace("Created.");
        }

        /// <summary>
        /// На событие запуска.
        /// </summary>
        /// <param name="hostApplication">Outlook.</param>
        public void StartupInit(Microsoft.Office.Interop.Outlook.Application hostApplication)
        {
            // Инициализируем хранилище
            Storage.Init();
            // Storage is initialized before the subscription and before the timer setup, which can
            // lead to calendar syncs that use it.
            SettingsProvider.SettingsChanged += SettingsProvider_SettingsChanged;


            CrmAnalytics.StartUploadDownload();
            // Starts the timer only if AutoSyncCalendarInterval is positive.
            SetupCalendarAutoSyncTimer();

            // Увязываем основную форму с настройкой первоначальной видимости
            AddinForm.DefaultIsVisible = IsShowSideBarAtStartup;
        }

        /// <summary>
        /// Caching the view model lets UpdateExplorerViewModels find it on later selection changes.
        /// </summary>
        public BaseViewModel RegisterViewModelForExplorer()
        {
            var viewModel = new ExplorerViewModel(SettingsProvider, ShowOptionsCommand, CTIClient)
            {
                SyncProgress = syncProgress,
                ScanProgress = scanProgress
            };
            ViewModelCache.AddViewModel(viewModel);
            return viewModel;
        }

        /// <summary>
        /// Builds and caches an inspector view model, then loads contact data for the inspector's
        /// current item. The callback adds the SmartBar permissions to a non-null entity and sets
        /// it on the view model. Any exception is logged, and whatever view model exists is still
        /// returned, which is null if construction itself failed.
        /// </summary>
        public BaseViewModel RegisterViewModelForInspector(Inspector inspector)
        {
            InspectorViewModel viewModel = null;
            try
            {
                viewModel = new InspectorViewModel(SettingsProvider, ShowOptionsCommand, CTIClient)
                {
                    SyncProgress = syncProgress,
                    ScanProgress = scanProgress
                };

                ViewModelCache.AddViewModel(viewModel);

                object outlookItem = inspector.CurrentItem;
                LoadContactDataCommandParameter param = null;
                try
                {
                    param = new LoadContactDataCommandParameter(outlookItem, (p, e) =>
                    {
                        if (p.IsActualCall())
                        {
                            if (e != null)
                                e.Set("SmartBarPermissions", Storage.CrmStorage.Permissions.SmartBar);

                            viewModel.Entity = e;
                        }
                    }, true)
                    {
                        DisableCallsCounterChecker = true
                    };
                    LoadContactDataCommand.Execute(param);
                }
                finally
                {
                    // The COM item is released only when the parameter's flag asks for it;
                    // otherwise it stays alive after this method.
                    if (param.WeHaveToReleasePassedOutlookItem)
                    {
                        Marshalling.ReleaseOutlookObject(outlookItem);
                    }
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
            return viewModel;
        }

        /// <summary>
        /// Returns true for any item that is not a MailItem and for mail that is not yet sent,
        /// false for sent mail. Any exception is logged and leaves false.
        /// </summary>
        public bool IsReadOnlyInspector(Inspector inspector)
        {
            var result = false;
            try
            {
                object outlookItem = inspector.CurrentItem;
                var mailItem = outlookItem as MailItem;
                try
                {
                    if (mailItem != null)
                    {
                        result = !mailItem.Sent;
                    }
                    else
                    {
                        result = true;
                    }
                }
                finally
                {
                    // The current item is released in every case, including when the type check or
                    // Sent throws.
                    Marshalling.ReleaseOutlookObject(outlookItem);
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
            return result;
        }

        public void OnExplorerSelectionChange()
        {
            // With no cached view models nobody would show the result, so the COM calls are
            // skipped.
            if (ViewModelCache.Count == 0)
                return;
            AddinLog.Trace(nameof(OnExplorerSelectionChange));
            var currentExplorer = AddinContext.App.ActiveExplorer();
            try
            {
                object selected = null;
                Selection curSelection = null;
                try
                {
                    curSelection = currentExplorer.Selection;

                    if (curSelection.Count > 0)
                    {
                        // Outlook collections are 1-based, so index 1 is the first selected item
                        // and only that one is loaded.
                        selected = curSelection[1];
                    }
                }
                catch (Exception ex)
                {
                    // A failure reading the selection is logged and treated as an empty selection.
                    // The finally block still releases the Selection object.
                    AddinLog.Error("Failed to get Explorer selection.", ex);
                }
                finally
                {
                    Marshalling.ReleaseOutlookObject(curSelection);
                }

                if (selected != null)
                {

                    var param = new LoadContactDataCommandParameter(selected, UpdateExplorerViewModelsForLoadContactDataCommand, true);
                    try
                    {
                        LoadContactDataCommand.Execute(param);
                    }
                    finally
                    {
                        if (param.WeHaveToReleasePassedOutlookItem)
                        {
                            Marshalling.ReleaseOutlookObject(selected);
                        }
                    }
                }
            }
            finally
            {
                // The explorer is released after everything else, including when loading throws.
                Marshalling.ReleaseOutlookObject(currentExplorer);
            }
        }

        private void UpdateExplorerViewModelsForLoadContactDataCommand(LoadContactDataCommandParameter param, Entity entity)
        {
            // Results are forwarded only while IsActualCall reports true for this parameter.
            if (param.IsActualCall())
                UpdateExplorerViewModels(entity);
        }

        public void Scan()
        {
            // Saved with the other settings when the add-in closes.
            SettingsProvider.GetSettings().IsScanPerformed = true;
            // The date mode is chosen when GetDateTimeMode is called, from CrmStorage.UseUTC at
            // that time, not when Scan runs.
            MailBoxScanner.Scan(new GhostingOptions { GetDateTimeMode = () => Storage.CrmStorage.UseUTC ? DateTimeMode.UTC : DateTimeMode.Local });
        }

        public void ShowFirstRunView()
        {
            // The first-run dialog appears only until a scan has been started once.
            if (SettingsProvider.GetSettings().IsScanPerformed)
                return;

            var view = new FirstRunView();
            view.DataContext = new FirstRunViewModel(Scan);
            view.ShowDialog();
        }

        /// <summary>
        /// Обработка действий синвронизации перед отправкой писем
        /// </summary>
        /// <param name="outlookItem"></param>
        public void SyncBeforeSend(object outlookItem)
        {
            var mailItem = outlookItem as MailItem;
            if (mailItem == null)
                return;

            // Reads the CRMSynchBeforeSend property for this EntryID and removes it, defaulting to
            // false. A second send of the same item therefore sees false unless the property is
            // set again.
            var propSyncBeforeSend = ExtendedOutlookItemProperties.Properties.GetAndRemove(mailItem.EntryID, "CRMSynchBeforeSend", false);

            // The email is synced with a saved copy, timestamped with the local time of sending.
            SyncEmailCommand.Execute(new SyncEmailCommandParameter(mailItem, SavingOption.SaveCopy, DateTime.Now, true, propSyncBeforeSend));
        }

        /// <summary>
        /// Обработка действий синвронизации при получении писем
        /// </summary>
        /// <param name="entryIDs"></param>
        public void SyncIncomingEmails(String[] entryIDs)
        {
            // The whole EntryID array goes into the first argument, unlike the folder ItemAdd
            // handler, which passes a single ID in the third.
            AutoSyncEmailsCommandParameter parameter = new AutoSyncEmailsCommandParameter(entryIDs, null, null);
            this.AutoSyncEmailsCommand.Execute(parameter);
        }

        public void ShowAbout()
        {
            var view = new AboutView();
            // The dialog gets the last global error set by UpdateExplorerViewModels and a delegate
            // that closes this same view.
            view.DataContext = new AboutViewModel(ShowOptionsCommand, ExplorerViewModel.LastGlobalError, () => view.Close());
            view.ShowDialog();
        }

        public void Dispose()
        {
            // Steps run in order: stop the timer, unsubscribe so saving settings does not re-run
            // timer setup, store the sidebar visibility, save settings, dispose the timer, stop
            // the dispatcher loop, and dispose storage last. An exception before the inner try
            // skips every later step and is only logged.
            try
            {
                // останавливаем таймер
                calendarAutoSyncTimer.Stop();
                SettingsProvider.SettingsChanged -= SettingsProvider_SettingsChanged;

                // Сохраняем настройку первоначальной видимости приложения.
                if (IsShowSideBarAtStartup != AddinForm.DefaultIsVisible)
                    IsShowSideBarAtStartup = AddinForm.DefaultIsVisible;

                //Запись в настройки изменений, сделанных в режиме редактирования
                SettingsProvider.SaveSettings(SettingsProvider.GetSettings());

                try
                {
                    // Disposal has its own catch so that a failure here still lets the dispatcher
                    // loop stop and storage be disposed.
                    calendarAutoSyncTimer.Dispose();
                    calendarAutoSyncTimer = null;
                }
                catch (Exception ex)
                {
                    AddinLog.Error(ex);
                }

                SyncLoadingTask.StopDispatcherLoop();

                Storage.Dispose();
                Storage = null;
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }


        private void ServiceInstructions_OnChanged(ServiceInstructions serviceInstructions)
        {
            // Service instructions are applied to the cache storage each time the static OnChanged
            // event fires.
            new ServiceInstructionsExecutor(serviceInstructions).Execute(Storage.CacheStorage);
        }

        void SettingsProvider_SettingsChanged()
        {
            // Subscribers hear about the change first; the timer is then re-read from the new
            // settings.
            if (SettingsChacnged != null)
                SettingsChacnged();

            SetupCalendarAutoSyncTimer();
        }

        /// <summary>
        /// Обработка события по завершении сканирования ящика.
        /// </summary>
        private void mailBoxScanner_ScanFinished()
        {
            // Triggered by ScanFinished, subscribed in the constructor.
            CrmAnalytics.StartUploadDownload();
        }

        private Timer calendarAutoSyncTimer = new Timer();

        /// <summary>
        /// Stops the timer first, so the next tick comes a full interval after this run ends. A
        /// tick is skipped while a scan runs; the return still passes through finally, which
        /// restarts the timer. Every exception is swallowed, including cancellation, so a failed
        /// sync never stops the schedule.
        /// </summary>
        private void calendarAutoSyncTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            calendarAutoSyncTimer.Stop();

            try
            {
                if (MailBoxScanner.IsScanning)
                    return;

                // WaitOne(400) returns false on timeout, so the loop checks cancellation every 400
                // ms until storage signals no merge is running. Once the disposal token is
                // cancelled, the OperationCanceledException ends the wait and the empty catch
                // absorbs it.
                while (!Storage.AreEntitiesNotMerging.WaitOne(400))
                    Storage.CancellationTokenBeforeDisposing.ThrowIfCancellationRequested();

                SyncCalendarCommand.Execute();
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // A failing Start is swallowed as well, so the handler never throws back into
                    // the timer.
                    calendarAutoSyncTimer.Start();
                }
                catch
                {
                }
            }
        }

        #region CommandSecion
        internal BaseCommand SyncEmailCommand { get; private set; }
        internal BaseCommand SyncContactsCommand { get; private set; }
        internal BaseCommand SyncCalendarCommand { get; private set; }
        internal BaseCommand SyncRangeOfEntitiesCommand { get; private set; }
        internal BaseCommand AutoSyncEmailsCommand { get; private set; }
        internal BaseCommand LoadContactDataCommand { get; private set; }

        internal BaseCommand ShowOptionsCommand { get; private set; }
        internal BaseCommand SyncWithBannerCommand { get; private set; }

        /// <summary>
        /// Each call builds a new command bound to whatever Storage holds at that moment.
        /// </summary>
        internal SyncToOutlookCommand SyncToOutlookCommandFactory(GhostingOptions ghostingOptions)
        {
            return new SyncToOutlookCommand(Storage, ghostingOptions);
        }

        /// <summary>
        /// Called from the constructor after every dependency is assigned, because each command
        /// receives this controller. The sync commands also share the single SyncTaskQueue, so
        /// their work is queued together.
        /// </summary>
        private void CreateCommands()
        {
            SyncEmailCommand = new SyncEmailCommand(syncTaskQueue, this);
            SyncContactsCommand = new SyncContactsCommand(syncTaskQueue, this);
            SyncCalendarCommand = new SyncCalendarCommand(syncTaskQueue, this);
            SyncRangeOfEntitiesCommand = new SyncRangeOfEntitiesCommand(syncTaskQueue, this);
            AutoSyncEmailsCommand = new AutoSyncEmailsCommand(syncTaskQueue, this);
            LoadContactDataCommand = new LoadContactDataCommand(this);
            SyncWithBannerCommand = new SyncWithBannerCommand(this);

            ShowOptionsCommand = new ShowOptionsCommand(this);
            // The resolver wraps the current FolderEvents factory in a ShowOptionsCommandParameter
            // each time it is invoked.
            ShowOptionsCommand.ParameterResolver = ShowOptionsCommandParameterResolver;
        }

        private object ShowOptionsCommandParameterResolver()
        {
            return new ShowOptionsCommandParameter(FolderEvents);
        }
        #endregion

        #region configured ThreadPool settings

        public static void ConfigureThreadPool()
        {
            ConfigureThreadPool(20);
        }

        private static void ConfigureThreadPool(int estimatedWorkerThreads)
        {
            int setMaxWorkerThreads, setMaxPortThreads;
            ThreadPool.GetMaxThreads(out setMaxWorkerThreads, out setMaxPortThreads);

            int currenttMinWorkerThreads, currentMinPortThreads;
            ThreadPool.GetMinThreads(out currenttMinWorkerThreads, out currentMinPortThreads);
        }
        #endregion

        private void AddinContext_OnDoEvents()
        {
            // Pumps the Windows Forms message queue whenever AddinContext raises OnDoEvents.
            Application.DoEvents();
        }

        /// <summary>
        /// Adds SmartBar permissions to a non-null entity, then picks the error text: the CRM
        /// storage error if non-empty, else the Outlook storage error, else empty. The text and
        /// database name go to the static LastGlobalError and to every cached explorer view model.
        /// ToList takes a snapshot so the cache can change during the loop. Errors are logged and
        /// swallowed.
        /// </summary>
        private void UpdateExplorerViewModels(Entity entity)
        {
            try
            {
                if (entity != null)
                    entity.Set("SmartBarPermissions", Storage.CrmStorage.Permissions.SmartBar);

                var rawLastError = string.Empty;
                if (!string.IsNullOrEmpty(Storage.CrmStorage.LastError))
                    rawLastError = Storage.CrmStorage.LastError;
                if (string.IsNullOrEmpty(rawLastError) && !string.IsNullOrEmpty(Storage.OutlookStorage.LastError))
                    rawLastError = Storage.OutlookStorage.LastError;
                var databaseName = GetDatabaseNameForEntity(entity);
                ExplorerViewModel.LastGlobalError = rawLastError;
                foreach (ExplorerViewModel explorerViewModel in ViewModelCache.GetViewModels<ExplorerViewModel>().ToList())
                {
                    explorerViewModel.LastError = rawLastError;
                    explorerViewModel.DatabaseName = databaseName;
                    explorerViewModel.Entity = entity;
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error(ex);
            }
        }

        /// <summary>
        /// Returns the display name of the entity's database, or empty. It prefers CrmId with
        /// DatabaseGuid and falls back to the non-default matched pair. For example, an entity with
        /// no CrmId but a matched CrmId uses NonDefaultDatabaseMatchedDatabaseGuid as the key. If
        /// neither pair is complete, the lookup is skipped.
        /// </summary>
        private string GetDatabaseNameForEntity(Entity entity)
        {
            var res = string.Empty;

            // An entity without a DatabaseGuid returns empty even when a matched pair exists.
            if (entity == null || string.IsNullOrEmpty(entity.DatabaseGuid))
                return res;

            var databaseGuid = string.Empty;
            var crmId = string.Empty;

            if (!string.IsNullOrEmpty(entity.CrmId))
            {
                databaseGuid = entity.DatabaseGuid;
                crmId = entity.CrmId;
            }
            else if (!string.IsNullOrEmpty(entity.NonDefaultDatabaseMatchedCrmId))
            {
                databaseGuid = entity.NonDefaultDatabaseMatchedDatabaseGuid;
                crmId = entity.NonDefaultDatabaseMatchedCrmId;
            }

            if (!string.IsNullOrEmpty(databaseGuid) && !string.IsNullOrEmpty(crmId))
            {
                try
                {

                    var databases = SettingsProvider.GetSettings().MultiDbSelector.Databases;
                    if (databases.Count > 0)
                    {
                        // Guid.Parse throws FormatException on a malformed string; the catch logs
                        // it and the result stays empty.
                        var guid = Guid.Parse(databaseGuid);
                        res = databases.ContainsKey(guid) ? databases[guid] : string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Error(ex);
                }
            }
            return res;
        }

        private void SetupCalendarAutoSyncTimer()
        {
            var interval = SettingsProvider.GetSettings().AutoSyncCalendarInterval;
            if (interval > 0)
            {
                // Interval is in minutes and the timer wants milliseconds, so 5 becomes 5 × 60 ×
                // 1000 = 300000.
                calendarAutoSyncTimer.Interval = interval * 60 * 1000;
                calendarAutoSyncTimer.Start();
            }
            else
            {
                // Zero or a negative interval stops the timer, matching IsCalendarAutoSyncEnabled.
                calendarAutoSyncTimer.Stop();
            }
        }
    }
}
