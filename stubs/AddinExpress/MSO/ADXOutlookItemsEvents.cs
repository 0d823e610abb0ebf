// Stand-in for the Add-in Express framework (AddinExpress.MSO): events of the items in one Outlook folder.
// The add-in derives from it and overrides the handlers; ConnectTo hooks a folder of the Outlook
// stand-in, so that an item added to, changed in or removed from that folder reaches the handlers.
using System;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public class ADXCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ADXOutlookItemsEvents
    {
        MAPIFolder folder;

        public ADXOutlookItemsEvents(ADXAddinModule module)
        {
        }

        /// <summary>Hooks the events of the given folder (a MAPIFolder) and of its items, dropping any earlier folder.</summary>
        public void ConnectTo(object folder)
        {
            RemoveConnection();
            this.folder = (MAPIFolder)folder;
            this.folder.Items.ItemAdd += OnItemAdd;
            this.folder.Items.ItemChange += OnItemChange;
            this.folder.Items.ItemRemove += OnItemRemove;
            this.folder.BeforeFolderMove += OnBeforeFolderMove;
            this.folder.BeforeItemMove += OnBeforeItemMove;
        }

        public void RemoveConnection()
        {
            if (folder == null)
                return;
            folder.Items.ItemAdd -= OnItemAdd;
            folder.Items.ItemChange -= OnItemChange;
            folder.Items.ItemRemove -= OnItemRemove;
            folder.BeforeFolderMove -= OnBeforeFolderMove;
            folder.BeforeItemMove -= OnBeforeItemMove;
            folder = null;
        }

        void OnItemAdd(object item) => ItemAdd(item, folder);

        void OnItemChange(object item) => ItemChange(item, folder);

        void OnItemRemove() => ItemRemove(folder);

        void OnBeforeFolderMove(MAPIFolder moveTo, ref bool cancel)
        {
            var e = new ADXCancelEventArgs();
            BeforeFolderMove(moveTo, folder, e);
            cancel = e.Cancel;
        }

        void OnBeforeItemMove(object item, MAPIFolder moveTo, ref bool cancel)
        {
            var e = new ADXCancelEventArgs();
            BeforeItemMove(item, moveTo, folder, e);
            cancel = e.Cancel;
        }

        public virtual void ItemAdd(object item, object sourceFolder)
        {
        }

        public virtual void ItemChange(object item, object sourceFolder)
        {
        }

        public virtual void ItemRemove(object sourceFolder)
        {
        }

        public virtual void BeforeFolderMove(object moveTo, object sourceFolder, ADXCancelEventArgs e)
        {
        }

        public virtual void BeforeItemMove(object item, object moveTo, object sourceFolder, ADXCancelEventArgs e)
        {
        }
    }
}
