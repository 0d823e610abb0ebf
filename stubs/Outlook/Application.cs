// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the application,
// an in-memory Outlook with one session. Load builds it from a mailbox data file; the host
// raises Startup, Quit and NewMailEx through the Raise... methods and ReceiveMail.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private TimeZones timeZones;

        /// <summary>An empty Outlook: a session with no store and no explorer.</summary>
        public Application()
        {
            Session = new NameSpace(this);
            Explorers = new Explorers(this);
            Inspectors = new Inspectors(this);
        }

        /// <summary>An Outlook holding the mailbox of the given data file, with one explorer on the Inbox.</summary>
        public static Application Load(string path)
        {
            return MailboxLoader.Load(path);
        }

        public string Version { get; set; } = "16.0.0.0";
        public NameSpace Session { get; }
        public Explorers Explorers { get; }
        public Inspectors Inspectors { get; }
        public TimeZones TimeZones => timeZones ?? (timeZones = new TimeZones());

        public NameSpace GetNamespace(string Type)
        {
            if (!string.Equals(Type, "MAPI", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only the MAPI namespace exists.", nameof(Type));
            return Session;
        }

        public Explorer ActiveExplorer() => Explorers.Active;

        public Inspector ActiveInspector() => Inspectors.Active;

        /// <summary>A new unsaved item; Save puts it in the default folder of its kind (mails go to Drafts).</summary>
        public object CreateItem(OlItemType ItemType)
        {
            var folder = Session.GetDefaultFolder(ItemType == OlItemType.olContactItem ? OlDefaultFolders.olFolderContacts
                : ItemType == OlItemType.olAppointmentItem ? OlDefaultFolders.olFolderCalendar : OlDefaultFolders.olFolderDrafts);
            return folder.Items.Add(ItemType);
        }

        /// <summary>
        /// Runs the search at once over the quoted, comma-separated folder paths of Scope and
        /// raises AdvancedSearchComplete before returning. Filter is a DASL condition (the "@SQL="
        /// prefix is optional); null or empty matches every item.
        /// </summary>
        public Search AdvancedSearch(string Scope, object Filter = null, object SearchSubFolders = null, object Tag = null)
        {
            var folders = ParseScope(Scope);
            var filter = Filter as string ?? string.Empty;
            var condition = DaslFilter.Parse(filter);
            var subFolders = SearchSubFolders is bool && (bool)SearchSubFolders;
            var search = new Search(this, Scope, filter, subFolders, Tag as string ?? string.Empty);
            foreach (var folder in folders)
                search.Collect(folder, condition);
            AdvancedSearchComplete?.Invoke(search);
            return search;
        }

        private List<MAPIFolder> ParseScope(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentException("The search scope is empty.", nameof(scope));
            var result = new List<MAPIFolder>();
            foreach (var part in scope.Split(','))
            {
                var path = part.Trim().Trim('\'');
                var folder = Session.FindFolderByPath(path);
                if (folder == null)
                    throw new System.Runtime.InteropServices.COMException("The folder '" + path + "' of the search scope was not found.");
                result.Add(folder);
            }
            return result;
        }

        //---------------------------------------------------------------------
        // Events and the host's way to raise them

        public event ApplicationEvents_11_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;
        public event ApplicationEvents_11_AdvancedSearchStoppedEventHandler AdvancedSearchStopped;
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        public event ApplicationEvents_11_StartupEventHandler Startup;
        public event ApplicationEvents_11_QuitEventHandler Quit;

        public void RaiseStartup() => Startup?.Invoke();

        public void RaiseQuit() => Quit?.Invoke();

        public void RaiseNewMailEx(string EntryIDCollection) => NewMailEx?.Invoke(EntryIDCollection);

        /// <summary>Reports a search as stopped (AdvancedSearchStopped).</summary>
        public void RaiseAdvancedSearchStopped(Search SearchObject) => AdvancedSearchStopped?.Invoke(SearchObject);

        /// <summary>Delivers mails into the Inbox as received now and raises NewMailEx with their entry ids.</summary>
        public void ReceiveMail(params MailItem[] mails)
        {
            var inbox = Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            foreach (var mail in mails)
            {
                if (mail.ReceivedTime.Year > 3000)
                    mail.ReceivedTime = DateTime.Now;
                mail.Sent = true;
                if (mail.SentOn.Year > 3000)
                    mail.SentOn = mail.ReceivedTime;
                mail.UnRead = true;
                mail.SaveInto(inbox);
            }
            RaiseNewMailEx(string.Join(",", mails.Select(m => m.EntryID)));
        }

        /// <summary>ItemSend, as MailItem.Send raises it; returns false when a handler cancelled.</summary>
        internal bool RaiseItemSend(object item)
        {
            var cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return !cancel;
        }
    }
}
