// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the MAPI session
// with its stores, accounts, current user and address book, and item lookup by entry id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class NameSpace
    {
        internal readonly List<Store> StoreList = new List<Store>();
        private readonly Dictionary<string, AddressEntry> addressBook = new Dictionary<string, AddressEntry>(StringComparer.OrdinalIgnoreCase);

        internal NameSpace(Application application)
        {
            Application = application;
            Folders = new Folders(this);
            Accounts = new Accounts(this);
        }

        public Application Application { get; }
        public object Parent => Application;

        /// <summary>The mailbox owner; set by the mailbox file or the host.</summary>
        public Recipient CurrentUser { get; set; }

        /// <summary>The root folders of the stores, reachable by index or by store name.</summary>
        public Folders Folders { get; }
        public Accounts Accounts { get; }
        public Store DefaultStore => StoreList.FirstOrDefault();

        /// <summary>Adds a store (named by Store) with the default folders: Inbox, Outbox, Sent Items, Drafts, Deleted Items, Calendar, Contacts.</summary>
        public Store AddStore(object Store)
        {
            // The argument is taken only as the store's display name, and no data file is opened
            // or created. This differs from Outlook, where AddStore takes the path of a Personal
            // Folders (.pst) file and returns nothing; here the new store is returned.
            var store = new Store(this, (string)Store);
            StoreList.Add(store);
            Folders.List.Add(store.Root);
            return store;
        }

        public Recipient CreateRecipient(string RecipientName)
        {
            return new Recipient(this, null, RecipientName, (int)OlMailRecipientType.olTo);
        }

        /// <summary>The item with this entry id (case ignored); throws when there is none, as Outlook does.</summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            var storeId = EntryIDStore as string;
            foreach (var store in StoreList)
            {
                if (!string.IsNullOrEmpty(storeId) && !string.Equals(store.StoreID, storeId, StringComparison.OrdinalIgnoreCase))
                    continue;
                MailboxItem item;
                if (EntryIDItem != null && store.Index.TryGetValue(EntryIDItem, out item))
                    return item;
            }
            throw new COMException("The message interface has returned an unknown error. The item '" + EntryIDItem + "' could not be found.");
        }

        public AddressEntry GetAddressEntryFromID(string ID)
        {
            AddressEntry entry;
            if (ID == null || !addressBook.TryGetValue(ID, out entry))
                throw new COMException("The address entry '" + ID + "' could not be found.");
            return entry;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            if (DefaultStore == null)
                throw new COMException("There is no store in the profile.");
            return DefaultStore.GetDefaultFolder(FolderType);
        }

        //---------------------------------------------------------------------

        /// <summary>A folder by its path "\\Store\Folder\Sub" (the leading backslashes are optional).</summary>
        internal MAPIFolder FindFolderByPath(string path)
        {
            var parts = path.TrimStart('\\').Split('\\');
            MAPIFolder folder = StoreList.Select(s => s.Root).FirstOrDefault(r => string.Equals(r.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            for (var i = 1; folder != null && i < parts.Length; i++)
                folder = folder.Folders.FindByName(parts[i]);
            return folder;
        }

        /// <summary>The address book entry for an address, created on first use. Type "EX" entries carry an Exchange user.</summary>
        internal AddressEntry GetAddressEntry(string name, string address, string type = "SMTP", string smtpAddress = null)
        {
            var id = AddressEntry.MakeId(type, address);
            AddressEntry entry;
            if (!addressBook.TryGetValue(id, out entry))
            {
                entry = new AddressEntry(this, id, name, address, type, smtpAddress ?? address);
                addressBook.Add(id, entry);
            }
            else if (string.IsNullOrEmpty(entry.Name) && !string.IsNullOrEmpty(name))
                entry.Name = name;
            return entry;
        }

        /// <summary>
        /// Resolves a recipient text: "Name &lt;address&gt;", "Name (address)", an address or
        /// an Exchange DN, or a name or address known to the address book or the contacts.
        /// Returns null when the text names nobody.
        /// </summary>
        internal AddressEntry Resolve(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();
            string name = null, address = text;
            var open = text.LastIndexOfAny(new[] { '<', '(' });
            if (open > 0 && (text.EndsWith(">") || text.EndsWith(")")))
            {
                name = text.Substring(0, open).Trim().Trim('"', '\'');
                address = text.Substring(open + 1, text.Length - open - 2).Trim();
            }
            var known = addressBook.Values.FirstOrDefault(e =>
                string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.SmtpAddress, address, StringComparison.OrdinalIgnoreCase));
            if (known != null)
                return known;
            if (address.StartsWith("/o=", StringComparison.OrdinalIgnoreCase))
                return GetAddressEntry(name ?? address.Substring(address.LastIndexOf('=') + 1), address, "EX");
            if (address.Contains("@"))
                return GetAddressEntry(name ?? address, address);
            known = addressBook.Values.FirstOrDefault(e => string.Equals(e.Name, text, StringComparison.OrdinalIgnoreCase));
            if (known != null)
                return known;
            var contact = StoreList.SelectMany(s => s.Index.Values).OfType<ContactItem>()
                .FirstOrDefault(c => string.Equals(c.FullName, text, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(c.Email1Address));
            return contact == null ? null : GetAddressEntry(contact.FullName, contact.Email1Address);
        }
    }

    public class Folders : OlCollection<MAPIFolder>
    {
        internal Folders(object parent) : base(parent)
        {
        }

        internal override MAPIFolder FindByName(string name)
        {
            return List.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a subfolder; Type is an OlDefaultFolders value giving the item kind (the parent's kind when omitted).</summary>
        public MAPIFolder Add(string Name, object Type = null)
        {
            var parent = Parent as MAPIFolder;
            if (parent == null)
                throw new COMException("Use NameSpace.AddStore to add a store.");
            if (FindByName(Name) != null)
                throw new COMException("A folder named '" + Name + "' already exists.");
            var itemType = Type == null || Type == System.Type.Missing ? parent.DefaultItemType
                : Store.ItemTypeOf((OlDefaultFolders)Convert.ToInt32(Type));
            var folder = new Folder(parent.Store, parent, Name, itemType);
            List.Add(folder);
            return folder;
        }
    }

    public class Store
    {
        internal readonly Dictionary<string, MailboxItem> Index = new Dictionary<string, MailboxItem>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> defaultFolders = new Dictionary<OlDefaultFolders, MAPIFolder>();
        private readonly string key;
        private int lastId;

        internal Store(NameSpace session, string displayName)
        {
            Session = session;
            DisplayName = displayName;
            // Ids are stable for a store name: "00000000" + 16 bytes from the name (+ a counter for entries).
            using (var md5 = System.Security.Cryptography.MD5.Create())
                key = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(displayName))).Replace("-", "");
            StoreID = "00000000" + key;
            Root = new Folder(this, null, displayName, OlItemType.olMailItem);
            AddDefault(OlDefaultFolders.olFolderDeletedItems, "Deleted Items");
            AddDefault(OlDefaultFolders.olFolderInbox, "Inbox");
            AddDefault(OlDefaultFolders.olFolderOutbox, "Outbox");
            AddDefault(OlDefaultFolders.olFolderSentMail, "Sent Items");
            AddDefault(OlDefaultFolders.olFolderDrafts, "Drafts");
            AddDefault(OlDefaultFolders.olFolderCalendar, "Calendar");
            AddDefault(OlDefaultFolders.olFolderContacts, "Contacts");
        }

        public NameSpace Session { get; }
        public string DisplayName { get; }
        public string StoreID { get; }

        public MAPIFolder GetRootFolder() => Root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            MAPIFolder folder;
            // Only the seven folders made in the constructor can be found, so any other kind, such
            // as olFolderTasks or olFolderNotes, throws here. An Outlook mailbox store also has
            // those folders.
            if (!defaultFolders.TryGetValue(FolderType, out folder))
                throw new COMException("The store has no default folder " + FolderType + ".");
            return folder;
        }

        //---------------------------------------------------------------------

        internal Folder Root { get; }

        internal string NewEntryId() => StoreID + (++lastId).ToString("X8");

        internal IEnumerable<MAPIFolder> AllFolders()
        {
            var pending = new Stack<MAPIFolder>();
            pending.Push(Root);
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                yield return folder;
                for (var i = folder.Folders.List.Count - 1; i >= 0; i--)
                    pending.Push(folder.Folders.List[i]);
            }
        }

        internal static OlItemType ItemTypeOf(OlDefaultFolders folderType)
        {
            return folderType == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem
                : folderType == OlDefaultFolders.olFolderContacts ? OlItemType.olContactItem : OlItemType.olMailItem;
        }

        private void AddDefault(OlDefaultFolders type, string name)
        {
            var folder = new Folder(this, Root, name, ItemTypeOf(type));
            Root.Folders.List.Add(folder);
            defaultFolders.Add(type, folder);
        }
    }

    //-------------------------------------------------------------------------
    // Accounts

    public class Accounts : OlCollection<Account>
    {
        internal Accounts(NameSpace session) : base(session)
        {
        }

        /// <summary>Adds an account to the profile (what the mailbox file declares).</summary>
        public Account Add(string DisplayName, string SmtpAddress, OlAccountType AccountType)
        {
            var account = new Account((NameSpace)Parent, DisplayName, SmtpAddress, AccountType);
            List.Add(account);
            return account;
        }
    }

    public class Account
    {
        internal Account(NameSpace session, string displayName, string smtpAddress, OlAccountType accountType)
        {
            Session = session;
            DisplayName = displayName;
            SmtpAddress = smtpAddress;
            AccountType = accountType;
        }

        public NameSpace Session { get; }
        public string DisplayName { get; }
        public string SmtpAddress { get; }
        public OlAccountType AccountType { get; }
    }
}
