namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System.Windows.Input;
    using Addin.Outlook.Context;
    using AddIn.Outlook.Abstract;
    using Common;
    using Common.Abstract;
    using Common.Entities;
    using Common.Guard;
    using GUI.Views;
    using log4net;
    using Ninject;
    using Storage.Outlook.Abstract;
    using WPF.Common;

    /// <summary>
    /// Sidebar for the inspector window. All behaviour comes from SidebarViewModel.
    /// </summary>
    class InspectorViewModel : SidebarViewModel
    {
        public InspectorViewModel(ISettingsProvider settingsProvider, ICommand showOptionsCommand, ICTIClient ctiClient)
            : base(settingsProvider, showOptionsCommand, ctiClient)
        {
        }
    }
}
