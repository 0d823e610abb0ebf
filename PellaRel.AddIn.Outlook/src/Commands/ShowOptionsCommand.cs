/*
 * Shows the options dialog bound to the shared OptionsViewModel and, if the user confirms,
 * resubscribes folder events when auto-sync or its folder list changed. Folder lists become
 * underscore-joined strings before and after the dialog so they compare by value. Confirming also
 * clears the last error of both storages.
 */
using System.Windows;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Commands.Parameters;
using PellaRel.AddIn.Outlook.ViewModels;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.GUI.Views;

namespace PellaRel.AddIn.Outlook.Commands
{
    class ShowOptionsCommand : BaseCommand
    {
        public ShowOptionsCommand(AddinModuleController controller) : base(controller)
        {
        }

        public override void Execute(object parameter)
        {
            // A missing parameter is taken from the resolver before the base class sees it.
            if (parameter == null && ParameterResolver != null)
                parameter = ParameterResolver();
            base.Execute(parameter);
            var p = parameter as ShowOptionsCommandParameter;
            var w = new OptionsWindow();
            var viewmodel = AddinModule.GetViewModel<OptionsViewModel>();
            if (Settings.IsWebVersion)
                viewmodel.ShouldTestBeforeOK = true;
            w.DataContext = viewmodel;
            var olds = viewmodel.Settings.AutoSyncEmailFolders;
            // The snapshot must come before ShowDialog, which edits these same settings; folders A
            // and B give "A_B", and null gives an empty string.
            var oldfolders = viewmodel.Settings.EmailFoldersForAutoSync != null ? 
                string.Join("_", viewmodel.Settings.EmailFoldersForAutoSync) : string.Empty;
            if (w.ShowDialog() == true)
            {
                var newsync = viewmodel.Settings.AutoSyncEmailFolders;
                var newfolders = viewmodel.Settings.EmailFoldersForAutoSync != null ? 
                    string.Join("_", viewmodel.Settings.EmailFoldersForAutoSync) : string.Empty;
                // A change to either value triggers resubscription.
                if (olds != newsync || oldfolders != newfolders)
                    AddinContext.SubscribeFolders(Controller.SettingsProvider.GetSettings(), p.FolderEventsCreator);
                Controller.Storage.CrmStorage.LastError = string.Empty;
                Controller.Storage.OutlookStorage.LastError = string.Empty;
            }
        }
    }
}
