// Stand-in for the Add-in Express framework (AddinExpress.MSO): the Outlook application events component.
// The host program raises each event through its Raise method, passing the Outlook objects
// (explorer, inspector, item) the event is about.
using System;
using System.ComponentModel;

namespace AddinExpress.MSO
{
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);

    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);

    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public delegate void ADXOlNewMailEx_EventHandler(object sender, string entryIDCollection);

    public delegate void ADXOlExplorerInlineResponseEx_EventHandler(object sender, object itemObject, object sourceObject);

    public delegate void ADXOlExplorerInlineResponseCloseEx_EventHandler(object sender, object sourceObject);

    /// <summary>
    /// This stub's arguments carry only the item, unlike Add-in Express, whose ItemSend arguments
    /// also have a Cancel property that a handler sets to stop the send; a handler here cannot
    /// cancel the send.
    /// </summary>
    public class ADXOlItemSendEventArgs : EventArgs
    {
        public ADXOlItemSendEventArgs(object item)
        {
            Item = item;
        }

        /// <summary>The item being sent.</summary>
        public object Item { get; private set; }
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container)
        {
            container?.Add(this);
        }

        public event ADXOlItemSend_EventHandler ItemSend;
        public event EventHandler Startup;
        public event EventHandler Quit;
        public event ADXOlInspector_EventHandler NewInspector;
        public event ADXOlInspector_EventHandler InspectorActivate;
        public event ADXOlInspector_EventHandler InspectorDeactivate;
        public event ADXOlInspector_EventHandler InspectorClose;
        public event ADXOlExplorer_EventHandler NewExplorer;
        public event ADXOlExplorer_EventHandler ExplorerActivate;
        public event ADXOlExplorer_EventHandler ExplorerClose;
        public event ADXOlExplorer_EventHandler ExplorerDeactivate;
        public event ADXOlExplorer_EventHandler ExplorerSelectionChange;
        /// <summary>entryIDCollection: the new items' entry ids, comma-separated.</summary>
        public event ADXOlNewMailEx_EventHandler NewMailEx;
        public event ADXOlExplorerInlineResponseEx_EventHandler ExplorerInlineResponseEx;
        public event ADXOlExplorerInlineResponseCloseEx_EventHandler ExplorerInlineResponseCloseEx;

        public void RaiseItemSend(object item) => ItemSend?.Invoke(this, new ADXOlItemSendEventArgs(item));

        public void RaiseStartup() => Startup?.Invoke(this, EventArgs.Empty);

        public void RaiseQuit() => Quit?.Invoke(this, EventArgs.Empty);

        public void RaiseNewInspector(object inspector, string folderName) => NewInspector?.Invoke(this, inspector, folderName);

        public void RaiseInspectorActivate(object inspector, string folderName) => InspectorActivate?.Invoke(this, inspector, folderName);

        public void RaiseInspectorDeactivate(object inspector, string folderName) => InspectorDeactivate?.Invoke(this, inspector, folderName);

        public void RaiseInspectorClose(object inspector, string folderName) => InspectorClose?.Invoke(this, inspector, folderName);

        public void RaiseNewExplorer(object explorer) => NewExplorer?.Invoke(this, explorer);

        public void RaiseExplorerActivate(object explorer) => ExplorerActivate?.Invoke(this, explorer);

        public void RaiseExplorerClose(object explorer) => ExplorerClose?.Invoke(this, explorer);

        public void RaiseExplorerDeactivate(object explorer) => ExplorerDeactivate?.Invoke(this, explorer);

        public void RaiseExplorerSelectionChange(object explorer) => ExplorerSelectionChange?.Invoke(this, explorer);

        public void RaiseNewMailEx(string entryIDCollection) => NewMailEx?.Invoke(this, entryIDCollection);

        public void RaiseExplorerInlineResponseEx(object itemObject, object sourceObject) => ExplorerInlineResponseEx?.Invoke(this, itemObject, sourceObject);

        public void RaiseExplorerInlineResponseCloseEx(object sourceObject) => ExplorerInlineResponseCloseEx?.Invoke(this, sourceObject);
    }
}
