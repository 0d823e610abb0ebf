using System;
using System.Reflection;
using System.Windows.Input;
using PellaRel.Addin.Outlook.Common;
using PellaRel.WPF.Common;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    class AboutViewModel: BaseWindowViewModel
    {
        private readonly Assembly _assembly;
        #region Commands

        private ICommand showOptionsCommand;

        #endregion

        public override string WindowCaption
        {
            get { return GlobalConstants.TitleApplication; }
        }

        #region Attributes

        public string Title
        {
            get { return GetAttribute<AssemblyTitleAttribute>().Title; }
        }

        public string Version
        {
            // This is the file version attribute, not the assembly version that the controller
            // stores in SoftwareInfo.
            get { return GetAttribute<AssemblyFileVersionAttribute>().Version; }
        }

        public string Product
        {
            get { return GetAttribute<AssemblyProductAttribute>().Product; }
        }

        public string Copyright
        {
            get { return GetAttribute<AssemblyCopyrightAttribute>().Copyright; }
        }

        #endregion

        private string lastError = String.Empty;
        private Action closeWindow;

        public string LastError
        {
            get { return lastError; }
            set
            {
                lastError = value;
                NotifyPropertyChanged("LastError");
            }
        }

        public ICommand ResolveLastErrorCommand
        {
            // A new RelayCommand is created on every read of the property.
            get { return new RelayCommand<String>(ResolveLastError); }
        }


        public AboutViewModel(ICommand showOptionsCommand, string lastError, Action closeWindow)
        {
            this._assembly = Assembly.GetExecutingAssembly();
            this.showOptionsCommand = showOptionsCommand;
            // Goes through the setter so the initial value also raises the property-changed
            // notification.
            LastError = lastError;
            this.closeWindow = closeWindow;
        }

        private T GetAttribute<T>()
        {
            // Takes the first attribute of type T. An assembly without that attribute gets an
            // empty array, and indexing it throws IndexOutOfRangeException.
            return (T)_assembly.GetCustomAttributes(typeof(T), false)[0];
        }

        private void ResolveLastError(string error)
        {
            // The window closes before the error is handled, so the options dialog opened below
            // does not sit on top of it.
            if (closeWindow != null)
                closeWindow();
            GUIContext.RunUrlInDownloadAndUseMessage(error);
            // Clearing the error raises a change notification, so a bound view shows it as
            // resolved.
            LastError = string.Empty;
            //Отображение окна настроек
            showOptionsCommand.Execute(null);
        }
    }
}
