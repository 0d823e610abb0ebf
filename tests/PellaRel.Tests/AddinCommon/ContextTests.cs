/*
 * Checks the static AddinContext against an Outlook Application that the test assembles in memory.
 * It covers registration, version parsing, Exchange detection, folder lists by item type,
 * subscription of auto-sync email folders and the fatal-error switch. The context's state outlives
 * each call, so the finally blocks unsubscribe, unregister and reset IsFatalError, leaving it
 * empty for later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Context.Abstract;
using Xunit;
using Exception = System.Exception;

namespace PellaRel.Tests.AddinCommon
{
    /// <summary>
    /// AddinContext is static: tests that register an Outlook share the "AddinContext" collection,
    /// so they never run at the same time.
    /// </summary>
    [Collection("AddinContext")]
    public class ContextTests
    {
        /// <summary>
        /// Records the folder it is connected to, so the test can see which folder SubscribeFolders
        /// picked and whether that connection was removed later.
        /// </summary>
        private class FolderEvents : IFolderEvents
        {
            public MAPIFolder Folder;
            public void ConnectTo(object folder) { Folder = (MAPIFolder)folder; }
            public void RemoveConnection() { Folder = null; }
        }

        [Fact]
        public void AddinContext_RegistersOutlookAndListsItsFoldersAndSubscribesAutoSyncFolders()
        {
            // OutlookVersion comes out as 15, the first segment of this full version string.
            var app = new Application { Version = "15.0.4569.1506" };
            var store = app.Session.AddStore("Mailbox");
            // The Inbox gets two subfolders. Junk is left out of the email list below, while the
            // default Deleted Items and Sent Items folders appear.
            var inbox = store.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            inbox.Folders.Add("Projects");
            inbox.Folders.Add("Junk");
            app.Explorers.Add(inbox);
            // An Exchange account is what makes IsExchangeServerUsed true after registration.
            app.Session.Accounts.Add("Ann", "ann@example.com", OlAccountType.olExchange);

            AddinContext.Register(app);
            try
            {
                Assert.Same(app, AddinContext.App);
                Assert.Equal(15, AddinContext.OutlookVersion);
                Assert.True(AddinContext.IsExchangeServerUsed);
                // Folder paths take the "\\Store\Folder" form. The expected email list is in path
                // order and has no Junk entry.
                Assert.Equal(new[] { @"\\Mailbox\Contacts" }, AddinContext.GetContactFolderList());
                Assert.Equal(new[] { @"\\Mailbox\Calendar" }, AddinContext.GetCalendarFolderList());
                Assert.Equal(new[] { @"\\Mailbox\Deleted Items", @"\\Mailbox\Inbox", @"\\Mailbox\Inbox\Projects", @"\\Mailbox\Sent Items" },
                    AddinContext.GetEmailFolderList());
                Assert.True(AddinContext.IsOutlookMail(inbox.Items.Add(OlItemType.olMailItem)));

                var created = new List<FolderEvents>();
                // With AutoSyncEmailFolders on, the factory is called once, for the one listed
                // folder, and its object is connected to that folder.
                var settings = new Settings { AutoSyncEmailFolders = true, EmailFoldersForAutoSync = new List<string> { @"\\Mailbox\Inbox\Projects" } };
                AddinContext.SubscribeFolders(settings, () => { var e = new FolderEvents(); created.Add(e); return e; });
                Assert.Equal(@"\\Mailbox\Inbox\Projects", created.Single().Folder.FolderPath);
                // Subscribing again with auto-sync off disconnects the earlier object. The
                // throwing factory proves that no new object is requested.
                settings.AutoSyncEmailFolders = false;
                AddinContext.SubscribeFolders(settings, () => { throw new Exception("no folder is chosen"); });
                Assert.Null(created.Single().Folder);
            }
            finally
            {
                AddinContext.UnsubscriberFolders();
                AddinContext.Unregistry();
            }
            // After Unregistry the static state reads as empty again.
            Assert.Null(AddinContext.App);
            Assert.False(AddinContext.IsExchangeServerUsed);

            // A version string of "16" is rejected with ArgumentOutOfRangeException. Unregistry
            // follows to clear whatever the failed call may have set.
            Assert.Throws<ArgumentOutOfRangeException>(() => AddinContext.Register(new Application { Version = "16" }));
            AddinContext.Unregistry();
            // IsFatalError is static as well, so it is set back in finally whether or not the
            // throw check passes.
            AddinContext.IsFatalError = true;
            try
            {
                Assert.Throws<Exception>(() => AddinContext.ThrowExceptionIfFatalError());
            }
            finally
            {
                AddinContext.IsFatalError = false;
            }
        }
    }
}
