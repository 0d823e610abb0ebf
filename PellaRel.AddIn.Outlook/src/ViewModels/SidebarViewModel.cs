/*
 * Shared base for the explorer and inspector sidebars. It holds bindable state (database name,
 * last error, and the sync and scan progress child models), each setter raising its own change
 * notice. Its commands place calls through the CTI client for the current database and send the
 * user to the options window to deal with the last error. Errors from the CTI client are logged
 * instead of being thrown to the view.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using Addin.Outlook.Context;
    using Addin.Outlook.GUI.Views;
    using AddIn.Outlook.Abstract;
    using Common;
    using Addin.Outlook.Common.Abstract;
    using Addin.Outlook.Common.Entities;
    using log4net;
    using Ninject;
    using Addin.Outlook.Storage.Outlook.Abstract;
    using WPF.Common;

    internal class SidebarViewModel : BaseViewModel
    {
        private string databaseName = String.Empty;
        private string lastError = String.Empty;
        private readonly ICTIClient ctiClient;
        private ISettingsProvider settingsProvider;
        private ICommand showOptionsCommand;

        public string DatabaseName
        {
            get { return databaseName; }
            set
            {
                databaseName = value;
                NotifyPropertyChanged("DatabaseName");
            }
        }

        public string LastError
        {
            get { return lastError; }
            set
            {
                lastError = value;
                NotifyPropertyChanged("LastError");
            }
        }

        private SyncProgressViewModel syncProgress;
        public SyncProgressViewModel SyncProgress
        {
            get { return syncProgress; }
            set
            {
                syncProgress = value;
                NotifyPropertyChanged("SyncProgress");
            }
        }

        private ScanProgressViewModel scanProgress;
        public ScanProgressViewModel ScanProgress
        {
            get { return scanProgress; }
            set
            {
                scanProgress = value;
                NotifyPropertyChanged("ScanProgress");
            }
        }

        public ICommand MakeCallCommand
        {
            get
            {
                // A new command is built on each read; CanMakeCall asks the CTI client whether
                // calling is allowed for the current database.
                return new RelayCommand<string>(this.MakeCall, this.CanMakeCall);
            }
        }

        public ICommand ResolveLastErrorCommand
        {
            get
            {
                return new RelayCommand<string>(this.ResolveLastError);
            }
        }

        public SidebarViewModel(ISettingsProvider settingsProvider, ICommand showOptionsCommand, ICTIClient ctiClient)
        {
            this.ctiClient = ctiClient;
            this.settingsProvider = settingsProvider;
            this.showOptionsCommand = showOptionsCommand;
        }

        private void ResolveLastError(string error)
        {
            // The error text is cleared before the options window opens; the command parameter is
            // ignored.
            LastError = String.Empty;
            this.showOptionsCommand.Execute(null);
        }

        private void MakeCall(string number)
        {            
            try
            {
                // The database GUID is read from the settings on each call, so a changed current
                // database takes effect without rebuilding this model.
                this.ctiClient.MakeCall(settingsProvider.GetSettings().CurrentDatabaseGuid, number);
            }
            catch(Exception ex)
            {
                log.Error("Failed to make a call", ex);
                MessageBox.Show(ex.Message, "Make Call Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        private bool CanMakeCall(string phoneNumber)
        {
            // Any exception while asking the CTI client turns the call command off instead of
            // breaking the binding.
            try
            {
                return this.ctiClient.CanMakeCall(settingsProvider.GetSettings().CurrentDatabaseGuid);
            }
            catch(Exception ex)
            {
                log.Error("Failed to load CTI options", ex);
                return false;
            }
        }
    }
}
