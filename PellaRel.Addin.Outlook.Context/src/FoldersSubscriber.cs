/*
 * Connects folder event listeners to the mail folders that the settings choose for auto sync.
 * Every other mail folder's COM object is released as soon as it has been checked. Subscribe
 * always starts with Unsubscribe, so calling it again after a settings change replaces the whole
 * set of connections rather than adding to it. The list of connections is the only state the class
 * keeps, and only Unsubscribe empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context.Abstract;

namespace PellaRel.Addin.Outlook.Context
{
    /// <summary>
    /// Connects folder events to the e-mail folders chosen for auto sync. Each Subscribe drops
    /// the previous connections first.
    /// </summary>
    public class FoldersSubscriber
    {
        private readonly List<IFolderEvents> connections = new List<IFolderEvents>();

        public void Subscribe(Settings settings, Func<IFolderEvents> folderEventsCreator)
        {
            Unsubscribe();

            // When auto sync is off or there is no folder list, nothing is connected. The earlier
            // connections are still gone, because Unsubscribe has already run.
            if (!settings.AutoSyncEmailFolders || settings.EmailFoldersForAutoSync == null)
            {
                return;
            }

            foreach (var folder in OutlookFolderHelper.GetMAPIFolderList(AddinContext.App, null, OlNavigationModuleType.olModuleMail))
            {
                // Paths are compared ignoring case, so a chosen path "\\Mailbox\Inbox" also
                // matches a folder whose path reads "\\mailbox\inbox".
                if (settings.EmailFoldersForAutoSync.Contains(folder.Item1.Path, StringComparer.OrdinalIgnoreCase))
                {
                    // The folder stays referenced while its events are connected.
                    var folderEvents = folderEventsCreator();
                    folderEvents.ConnectTo(folder.Item2);
                    connections.Add(folderEvents);
                }
                else
                {
                    // A folder that is not chosen gets no listener to hold it, so its COM object
                    // is released right away.
                    Marshalling.ReleaseOutlookObject(folder.Item2);
                }
            }
        }

        public void Unsubscribe()
        {
            foreach (var folderEvents in connections)
            {
                folderEvents.RemoveConnection();
            }
            connections.Clear();
        }
    }
}
