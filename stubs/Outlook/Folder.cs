// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): folders and their
// item collections, held in memory. Items raise ItemAdd/ItemChange/ItemRemove when items are
// saved into, changed in or taken out of the folder; the folder raises BeforeItemMove and
// BeforeFolderMove, whose handlers may cancel.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class MAPIFolder : IPropertySource
    {
        private MAPIFolder parentFolder;

        internal MAPIFolder(Store store, MAPIFolder parent, string name, OlItemType defaultItemType)
        {
            Store = store;
            parentFolder = parent;
            Name = name;
            DefaultItemType = defaultItemType;
            EntryID = store.NewEntryId();
            Folders = new Folders(this);
            Items = new Items(this);
        }

        public Application Application => Store.Session.Application;
        public NameSpace Session => Store.Session;
        public OlObjectClass Class => OlObjectClass.olFolder;
        public string Name { get; set; }

        /// <summary>The parent folder; the root folder of a store has the session as its parent.</summary>
        public object Parent => (object)parentFolder ?? Session;
        public Store Store { get; }
        public string StoreID => Store.StoreID;
        public string EntryID { get; }
        public OlItemType DefaultItemType { get; }
        public string FolderPath => parentFolder == null ? @"\\" + Name : parentFolder.FolderPath + @"\" + Name;
        public string FullFolderPath => FolderPath;
        public Folders Folders { get; }
        public Items Items { get; }
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(this);
        public string WebViewURL { get; set; }
        public bool WebViewOn { get; set; }

        /// <summary>Moves the folder under another folder of the same store; BeforeFolderMove may cancel.</summary>
        public void MoveTo(MAPIFolder DestinationFolder)
        {
            if (parentFolder == null || DestinationFolder == this || IsBelow(DestinationFolder, this))
                throw new COMException("The folder cannot be moved there.");
            if (DestinationFolder.Store != Store)
                throw new COMException("Folders move only within their store here.");
            var cancel = false;
            BeforeFolderMove?.Invoke(DestinationFolder, ref cancel);
            if (cancel)
                throw new COMException("The move was cancelled.");
            parentFolder.Folders.List.Remove(this);
            DestinationFolder.Folders.List.Add(this);
            parentFolder = DestinationFolder;
        }

        public event MAPIFolderEvents_12_BeforeFolderMoveEventHandler BeforeFolderMove;
        public event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;

        internal bool RaiseBeforeItemMove(object item, MAPIFolder moveTo)
        {
            var cancel = false;
            BeforeItemMove?.Invoke(item, moveTo, ref cancel);
            return !cancel;
        }

        private static bool IsBelow(MAPIFolder folder, MAPIFolder ancestor)
        {
            for (var f = folder.parentFolder; f != null; f = f.parentFolder)
                if (f == ancestor)
                    return true;
            return false;
        }

        //---------------------------------------------------------------------

        private readonly System.Collections.Generic.Dictionary<string, object> extended = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        object IPropertySource.GetSchemaProperty(string name)
        {
            // A value set through the property accessor (e.g. PR_ACCESS 0 for a folder without access) wins.
            if (extended.ContainsKey(name))
                return extended[name];
            switch (Schema.Key(name))
            {
                case Schema.EntryId: return Schema.HexToBytes(EntryID);
                case Schema.StoreEntryId: return Schema.HexToBytes(StoreID);
                case Schema.DisplayName: return Name;
                // PT_LONG values: full access (read, write, delete, create contents and subfolders), modify level.
                case Schema.Access: return 63;
                case Schema.AccessLevel: return 1;
            }
            return Schema.Extended(extended, name);
        }

        void IPropertySource.SetSchemaProperty(string name, object value) => extended[name] = value;
    }

    public class Folder : MAPIFolder
    {
        internal Folder(Store store, MAPIFolder parent, string name, OlItemType defaultItemType)
            : base(store, parent, name, defaultItemType)
        {
        }
    }

    public class Items : OlCollection<object>
    {
        internal Items(MAPIFolder folder) : base(folder)
        {
        }

        internal MAPIFolder Folder => (MAPIFolder)Parent;

        /// <summary>
        /// A new unsaved item of the folder (Type: an OlItemType, or the folder's default kind);
        /// it gets its entry id and joins the folder on Save.
        /// </summary>
        public object Add(object Type = null)
        {
            var itemType = Type == null || Type == System.Type.Missing ? Folder.DefaultItemType
                : Type is string ? MailboxItem.ItemTypeOf((string)Type) : (OlItemType)Convert.ToInt32(Type);
            var item = MailboxItem.Create(Folder.Application, itemType);
            item.Folder = Folder;
            return item;
        }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        public event ItemsEvents_ItemChangeEventHandler ItemChange;
        public event ItemsEvents_ItemRemoveEventHandler ItemRemove;

        internal void RaiseItemAdd(object item) => ItemAdd?.Invoke(item);
        internal void RaiseItemChange(object item) => ItemChange?.Invoke(item);
        internal void RaiseItemRemove() => ItemRemove?.Invoke();
    }
}
