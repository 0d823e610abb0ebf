/*
 * Sidebar model for the Outlook explorer window. It adds only a static LastGlobalError string,
 * which every instance shares, on top of the common sidebar state and commands.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System.Windows.Input;
    using Addin.Outlook.Context;
    using AddIn.Outlook.Abstract;
    using Common;
    using Addin.Outlook.Common.Abstract;
    using Addin.Outlook.Common.Entities;
    using log4net;
    using Ninject;
    using Addin.Outlook.Storage.Outlook.Abstract;

    class ExplorerViewModel : SidebarViewModel
    {
        public static string LastGlobalError { get; set; }

        public ExplorerViewModel(ISettingsProvider settingsProvider, ICommand openSettingsCommand, ICTIClient ctiClient)
            :base(settingsProvider, openSettingsCommand, ctiClient)
        {

        }
    }
}
