/*
 * Listens to Outlook item events on a folder and starts an automatic email sync when a mail item
 * is added to it. Added items that are not MailItem are ignored. The other overridden handlers
 * only pass the event on to the base class. The controller is read from the module once, in the
 * constructor, and every sync goes through its AutoSyncEmailsCommand.
 */
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using System;
using PellaRel.AddIn.Outlook.Commands.Parameters;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context.Abstract;

namespace PellaRel.AddIn.Outlook
{
    public class AddinAutoSyncFoldersEvents : ADXOutlookItemsEvents, IFolderEvents
    {
        private readonly AddinModuleController controller;

        public AddinAutoSyncFoldersEvents(AddinModule module)
            : base(module)
        {
            controller = module.Controller;
        }

        public override void ItemAdd(Object item, object sourceFolder)
        {
            base.ItemAdd(item, sourceFolder);

            MailItem mailItem = item as MailItem;
            if (mailItem == null)
                return;

            // The single item is passed by its EntryID in the third argument with the first two
            // left null. SyncIncomingEmails in the controller instead passes an array of entry IDs
            // as the first argument.
            AutoSyncEmailsCommandParameter parameter = new AutoSyncEmailsCommandParameter(null, null, mailItem.EntryID);
            this.controller.AutoSyncEmailsCommand.Execute(parameter);
        }

        public override void ItemChange(Object item, object sourceFolder)
        {
            base.ItemChange(item, sourceFolder);
        }

        public override void ItemRemove(object sourceFolder)
        {
            base.ItemRemove(sourceFolder);
        }

        public override void BeforeFolderMove(Object moveTo, object sourceFolder, ADXCancelEventArgs e)
        {
            base.BeforeFolderMove(moveTo, sourceFolder, e);
        }

        public override void BeforeItemMove(Object item, Object moveTo, object sourceFolder, ADXCancelEventArgs e)
        {
            base.BeforeItemMove(item, moveTo, sourceFolder, e);
        }
    }
}
