/*
 * Backs the Options window. It edits a copy of the stored settings, so nothing changes until Ok
 * merges the copy back into the provider's settings and saves them. The constructor fills in
 * defaults and derives the two calendar check boxes from stored numbers, and Ok turns unchecked
 * boxes back into zero values. The connection test checks the URL prefix, then asks the data
 * service client to authorize with the entered credentials. Folder commands open a chooser dialog
 * and keep its selection only when the dialog returns true.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using Addin.Outlook.Common;
    using Addin.Outlook.Common.Abstract;
    using Addin.Outlook.Context;
    using Addin.Outlook.GUI.Views;
    using Addin.Outlook.Storage.Crm.Abstract;
    using Common;
    using log4net;
    using Ninject;
    using WPF.Common;
    using Settings = Addin.Outlook.Common.Settings;

    public class OptionsViewModel: BaseWindowViewModel
    {
        private readonly IDataServiceClient dataServiceClient;
        private readonly ISettingsProvider settingsProvider;
        /// <summary>
        /// The working copy that the dialog binds to; the provider's own instance is touched only
        /// in Ok.
        /// </summary>
        private readonly Settings settings;
        
        private string[] calendarFolders;
        
        public override string WindowCaption
        {
            get { return "Options"; }
        }

        public Settings Settings
        {
            get { return this.settings; }
        }

        public string [] ContactFolders
        {
            get
            {
                // Rebuilt on every read. In multi-database mode it lists the default database's
                // folders except the one whose path is "Root", and it reads DefaultDatabase.Value,
                // so that mode needs a default database to be set; otherwise it uses the Outlook
                // contact folder list.
                return this.settings.MultiDbSelector.MultiDbMode
                    ? new ContactsProvider(settings.MultiDbSelector.DefaultDatabase.Value.Key).GetAllFoldersFullNames().Where(i => i.Path != "Root").Select(i => i.Path).ToArray()
                    : AddinContext.GetContactFolderList().ToArray();
            }
        }

        public string [] CalendarFolders
        {
            get
            {
                // Filled on first read and cached for the life of the window, unlike the contact
                // and email lists, which are fetched again each time.
                return calendarFolders ?? (calendarFolders = AddinContext.GetCalendarFolderList().ToArray());
            }
        }

        public string[] EmailFolders
        {
            get { return AddinContext.GetEmailFolderList().ToArray(); }
        }

        public bool SyncCalendar { get; set; }

        public bool AutoSyncCalendar { get; set; }

        public string Password
        {
            // The stored value is encrypted. An empty stored value reads as an empty string
            // without decrypting, and the setter encrypts whatever it gets.
            get { return string.IsNullOrEmpty(settings.CrmPassword) ? string.Empty : Utils.DecryptString(settings.CrmPassword); }
            set
            {
                settings.CrmPassword = Utils.EncryptString(value);
            }
        }
        
        public bool ShouldTestBeforeOK { get; set; }

        public ICommand TestCommand
        {
            get
            {
                // Each read creates a new command; CheckSettings decides whether Test is enabled.
                return new RelayCommand(this.TestSettings, CanTestSettings);
            }
        }

        public ICommand ChooseFoldersCommand
        {
            get { return new RelayCommand(this.ChooseFolders); }
        }

        public ICommand ChooseEmailFoldersCommand
        {
            get { return new RelayCommand(this.ChooseEmailFolders); }
        }

        public ICommand FillMultiDbSelectorCommand
        {
            get
            {
                return new RelayCommand(this.FillMultiDbSelector);
            }
        }

        [Inject]
        public OptionsViewModel(IDataServiceClient dataServiceClient, ISettingsProvider settingsProvider)
        {
            this.dataServiceClient = dataServiceClient;
            this.settingsProvider = settingsProvider;
            var settings = settingsProvider.GetSettings();
            this.settings = settings.Copy();

            // Reading the property here fills the calendar folder cache before the defaults below
            // use it.
            var calendarFolderCount = CalendarFolders.Length;

            SetDefaultSettings();
        }

        protected override bool CanOK(Window window)
        {
            // OK stays disabled until the base check passes and the URL, user, calendar folder and
            // contact folder are all filled in.
            if (!base.CanOK(window))
                return false;

            return CheckSettings();
        }

        protected override bool Ok(Window window)
        {
            try
            {
                // With ShouldTestBeforeOK set, a failed test or any exception keeps the window
                // open and saves nothing.
                if (ShouldTestBeforeOK)
                {
                    if (!this.TestSettingsWithResult())
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            // The provider's settings are updated in place from the edited copy, so the zero
            // values below override what the copy held.
            var settings = settingsProvider.GetSettings();
            settings.Update(this.settings);
            
            // SetDefaultSettings turned a stored 0 into 1 for display, so an unchecked box has to
            // write 0 back here to keep calendar sync off.
            if (!SyncCalendar)
            {
                settings.CrmEventAge = 0;
            }
            if (!AutoSyncCalendar)
            {
                settings.AutoSyncCalendarInterval = 0;
            }
            settingsProvider.SaveSettings(settings);
            
            return base.Ok(window);
        }

        private bool CanTestSettings()
        {
            return CheckSettings();
        }

        private void TestSettings()
        {
            TestSettingsWithResult();
        }

        private bool TestSettingsWithResult()
        {
            var result = true;

            try
            {
                // A message box appears on both outcomes; any exception counts as failure, and its
                // message is shown to the user.
                log.Debug("Test settings...");

                TestConnection(this.settings.CurrentDatabaseGuid);

                log.Debug("Test settings - OK");
                MessageBox.Show("Test Connection Successful", "Validation Successfully", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch(Exception ex)
            {
                log.Debug("Test settings - FAILED");
                MessageBox.Show(ex.Message, "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                result = false;
            }

            return result;
        }

        private void FillMultiDbSelector()
        {
            // Records how far the method got, so the failure log names the last step that
            // completed before the exception is rethrown.
            var step = 0;

            try
            {
                log.Debug("Fill multi db selector...");
                step = 1;

                this.Settings.MultiDbSelector.NotifyAboutChangesInDatabasesCollection();

                TestConnection(this.Settings.CurrentDatabaseGuid);
                step = 2;

                Guid? defaultDatabaseGuid = null;

                // The stored default is swapped for the entry in Databases that has the same key,
                // so the selection points into the refreshed collection; if no key matches,
                // FirstOrDefault supplies the default value.
                if (this.Settings.MultiDbSelector.DefaultDatabase.HasValue)
                {
                    defaultDatabaseGuid = this.Settings.MultiDbSelector.DefaultDatabase.Value.Key;
                    step = 3;
                }
                
                step = 4;

                if (defaultDatabaseGuid.HasValue)
                {
                    this.Settings.MultiDbSelector.DefaultDatabase = this.Settings.MultiDbSelector.Databases
                        .Where(d => d.Key == defaultDatabaseGuid.Value)
                        .FirstOrDefault();

                    step = 5;
                }

                this.Settings.MultiDbSelector.NotifyAboutChangesInDatabasesCollection();
                
                step = 6;

                log.Debug("Fill multi db selector - OK");
            }
            catch(Exception ex)
            {
                log.Error(ex);
                log.Debug(string.Format("Fill multi db selector - FAILED. Step: {0}", step));
                throw;
            }
        }

        private void TestConnection(string databaseGuid)
        {
            // An empty URL fails before any network call, and the thrown message is what the test
            // dialog shows.
            if(string.IsNullOrEmpty(this.settings.CrmServerUrl))
            {
                throw new Exception("'Connect to' has to be filled by non-empty URI");
            }

            var hasHttpPrefix = this.settings.CrmServerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            var hasHttpsPrefix = this.settings.CrmServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            if(!hasHttpPrefix || !hasHttpsPrefix)
            {
                if (this.settings.CrmServerUrl.IndexOf(".azurewebsites.", StringComparison.OrdinalIgnoreCase) != -1 ||
                    this.settings.CrmServerUrl.IndexOf(".examplecrm.", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    if (!hasHttpsPrefix)
                    {
                        throw new Exception("'Connect to' has to be started from 'https://' only");
                    }
                }
                else
                {
                    if (!hasHttpPrefix && !hasHttpsPrefix)
                    {
                        throw new Exception("'Connect to' has to be started from 'http[s]://' only");    
                    }
                }
            }
            // The edited copy is saved through the provider before the authorize call.
            settingsProvider.SaveSettings(settings);
            
            this.dataServiceClient.TestAuthorize(databaseGuid, settings.CrmUser, settings.CrmPassword);

            // After a successful authorize call, the token for the tested database is reset.
            this.dataServiceClient.ResetToken(databaseGuid);
        }

        private void ChooseFolders()
        {
            var folderChooserWindow = new DirectoryChooserWindow();

            // Calendar and contact folder lists are offered, and the email list is null;
            // ChooseEmailFolders does the reverse.
            var folderChooseViewModel = new FolderChooserViewModel(this.Settings.FoldersToSync, CalendarFolders, ContactFolders, null);

            folderChooserWindow.DataContext = folderChooseViewModel;

            var res = folderChooserWindow.ShowDialog();

            // ShowDialog returns a nullable bool, so a null or false result leaves the settings
            // unchanged.
            if (res.HasValue && res.Value)
            {
                this.Settings.FoldersToSync = folderChooseViewModel.SelectedFolders;
            }
        }

        private void ChooseEmailFolders()
        {
            var folderChooserWindow = new DirectoryChooserWindow();
            
            var folderChooseViewModel = new FolderChooserViewModel(this.Settings.EmailFoldersForAutoSync, null, null, EmailFolders);
            folderChooserWindow.DataContext = folderChooseViewModel;

            var res = folderChooserWindow.ShowDialog();
            if (res.HasValue && res.Value)
            {
                this.Settings.EmailFoldersForAutoSync = folderChooseViewModel.SelectedFolders;
            }
        }

        private void SetDefaultSettings()
        {
            // An empty calendar or contact folder takes the first listed folder; with an empty
            // list, it stays empty and CheckSettings keeps OK disabled.
            if(string.IsNullOrEmpty(Settings.CrmCalendarFolder) && CalendarFolders.Length > 0)
            {
                Settings.CrmCalendarFolder = CalendarFolders[0];
            }
            if(string.IsNullOrEmpty(Settings.CrmContactFolder) && ContactFolders.Length > 0)
            {
                Settings.CrmContactFolder = ContactFolders[0];
            }
            // A stored CrmEventAge of 0 means calendar sync is off. The box starts unchecked and
            // the age shows as 1, and Ok writes 0 back if the box is still unchecked.
            SyncCalendar = Settings.CrmEventAge > 0;
            if (Settings.CrmEventAge == 0)
            {
                Settings.CrmEventAge = 1;
            }
            AutoSyncCalendar = Settings.AutoSyncCalendarInterval > 0;
            // A zero interval becomes 5 outside the web version and stays 0 in it;
            // AutoSyncCalendar was already derived from the stored value.
            if (Settings.AutoSyncCalendarInterval == 0)
            {
                if(!Settings.IsWebVersion) Settings.AutoSyncCalendarInterval = 5;
                if (Settings.IsWebVersion) Settings.AutoSyncCalendarInterval = 0;
            }
        }

        private bool CheckSettings()
        {
            return !(String.IsNullOrEmpty(Settings.CrmServerUrl)
                    || String.IsNullOrEmpty(Settings.CrmUser)
                    || String.IsNullOrEmpty(Settings.CrmCalendarFolder)
                    || String.IsNullOrEmpty(Settings.CrmContactFolder));
        }
    }
}
