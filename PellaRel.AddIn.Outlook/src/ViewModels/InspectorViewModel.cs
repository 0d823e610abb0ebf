/*
 * Sidebar model for Outlook inspector windows. It adds no state of its own and passes its settings
 * provider, options command and CTI client to the shared sidebar base.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System.Windows.Input;
    using Addin.Outlook.Context;
    using AddIn.Outlook.Abstract;
    using Common;
    using Addin.Outlook.Common.Abstract;
    using Addin.Outlook.Common.Entities;
    using Addin.Outlook.GUI.Views;
    using log4net;
    using Ninject;
    using Addin.Outlook.Storage.Outlook.Abstract;
    using WPF.Common;

    class InspectorViewModel : SidebarViewModel
    {
        public InspectorViewModel(ISettingsProvider settingsProvider, ICommand showOptionsCommand, ICTIClient ctiClient)
            : base(settingsProvider, showOptionsCommand, ctiClient)
        {
        }
    }
}
