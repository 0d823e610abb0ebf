// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): explorer and
// inspector windows, the selection and the navigation pane. The host opens windows with
// Explorers.Add / Inspectors.Add (or item.Display()), selects items with AddToSelection and
// raises Activate/Close through the methods of the same name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Explorers : OlCollection<Explorer>
    {
        internal Explorers(Application application) : base(application)
        {
        }

        internal Explorer Active { get; set; }

        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        /// <summary>Opens an explorer on the folder, makes it the active one and raises NewExplorer.</summary>
        public Explorer Add(object Folder, object DisplayMode = null)
        {
            // Outlook's Explorers.Add creates the window hidden until Explorer.Display is called,
            // but this stub counts it as open and active at once and ignores DisplayMode.
            var explorer = new Explorer((Application)Parent, (MAPIFolder)Folder);
            List.Add(explorer);
            Active = explorer;
            NewExplorer?.Invoke(explorer);
            return explorer;
        }

        internal void Remove(Explorer explorer)
        {
            List.Remove(explorer);
            if (Active == explorer)
                Active = List.LastOrDefault();
        }
    }

    public class Explorer
    {
        private MAPIFolder currentFolder;

        internal Explorer(Application application, MAPIFolder folder)
        {
            Application = application;
            currentFolder = folder;
            Selection = new Selection(this);
            NavigationPane = new NavigationPane(this);
        }

        public Application Application { get; }
        public object Parent => Application;
        public NameSpace Session => Application.Session;
        public Selection Selection { get; }
        public NavigationPane NavigationPane { get; }

        /// <summary>Switching the folder empties the selection and raises FolderSwitch and SelectionChange.</summary>
        public MAPIFolder CurrentFolder
        {
            get { return currentFolder; }
            set
            {
                if (currentFolder == value)
                    return;
                currentFolder = value;
                FolderSwitch?.Invoke();
                ClearSelection();
            }
        }

        public void SelectFolder(MAPIFolder Folder) => CurrentFolder = Folder;

        public void AddToSelection(object Item)
        {
            if (Selection.List.Contains(Item))
                return;
            Selection.List.Add(Item);
            SelectionChange?.Invoke();
        }

        public void RemoveFromSelection(object Item)
        {
            if (Selection.List.Remove(Item))
                SelectionChange?.Invoke();
        }

        public void ClearSelection()
        {
            if (Selection.Count == 0)
                return;
            Selection.List.Clear();
            SelectionChange?.Invoke();
        }

        public void Activate()
        {
            var explorers = Application.Explorers;
            if (explorers.Active != this)
                explorers.Active?.Deactivate?.Invoke();
            explorers.Active = this;
            Application.Inspectors.Active = null;
            ActivateEvent?.Invoke();
        }

        public void Close()
        {
            Application.Explorers.Remove(this);
            CloseEvent?.Invoke();
        }

        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        public event ExplorerEvents_10_DeactivateEventHandler Deactivate;

        // Activate and Close are methods here, so their events take these names.
        public event ExplorerEvents_10_ActivateEventHandler ActivateEvent;
        public event ExplorerEvents_10_CloseEventHandler CloseEvent;
    }

    public class Selection : OlCollection<object>
    {
        internal Selection(Explorer explorer) : base(explorer)
        {
        }
    }

    public class Inspectors : OlCollection<Inspector>
    {
        internal Inspectors(Application application) : base(application)
        {
        }

        internal Inspector Active { get; set; }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        /// <summary>Opens an inspector on the item, makes it the active window and raises NewInspector.</summary>
        public Inspector Add(object Item)
        {
            var inspector = new Inspector((Application)Parent, Item);
            Open(inspector);
            return inspector;
        }

        internal void Open(Inspector inspector)
        {
            if (List.Contains(inspector))
                return;
            List.Add(inspector);
            Active = inspector;
            NewInspector?.Invoke(inspector);
        }

        internal void Remove(Inspector inspector)
        {
            List.Remove(inspector);
            if (Active == inspector)
                Active = List.LastOrDefault();
        }
    }

    public class Inspector
    {
        internal Inspector(Application application, object item)
        {
            Application = application;
            CurrentItem = item;
            // A contact's inspector edits its body with Word (stubs/Word).
            if (item is ContactItem) WordEditor = new Microsoft.Office.Interop.Word.Document(((ContactItem)item).Body);
            // In Outlook, EditorType is read-only and all item kinds are edited with Word. This
            // stub lets EditorType be set, gives mail an HTML or text editor depending on
            // HTMLBody, and makes a Word document only for contacts.
            EditorType = item is ContactItem ? OlEditorType.olEditorWord
                : item is MailItem && !string.IsNullOrEmpty(((MailItem)item).HTMLBody) ? OlEditorType.olEditorHTML : OlEditorType.olEditorText;
        }

        public Application Application { get; }
        public object Parent => Application;
        public NameSpace Session => Application.Session;
        public object CurrentItem { get; }
        public OlEditorType EditorType { get; set; }

        /// <summary>The Word document of a Word editor (a contact's); null for other items.</summary>
        public object WordEditor { get; set; }

        /// <summary>
        /// Outlook shows a modal window when Modal is true, but this stub ignores Modal and only
        /// registers the inspector.
        /// </summary>
        public void Display(object Modal = null) => Application.Inspectors.Open(this);

        public void Activate()
        {
            Display();
            var inspectors = Application.Inspectors;
            if (inspectors.Active != this)
                inspectors.Active?.Deactivate?.Invoke();
            inspectors.Active = this;
            ActivateEvent?.Invoke();
        }

        /// <summary>Closes the window; olSave saves the item first.</summary>
        public void Close(OlInspectorClose SaveMode)
        {
            // Outlook asks the user on olPromptForSave, but here any mode other than olSave closes
            // the window without saving or asking.
            if (SaveMode == OlInspectorClose.olSave)
                (CurrentItem as MailboxItem)?.Save();
            Application.Inspectors.Remove(this);
            CloseEvent?.Invoke();
        }

        public event InspectorEvents_10_DeactivateEventHandler Deactivate;
        public event InspectorEvents_10_ActivateEventHandler ActivateEvent;
        public event InspectorEvents_10_CloseEventHandler CloseEvent;
    }

    //-------------------------------------------------------------------------
    // Navigation pane: one group per module, listing the store's folders of the module's kind

    public class NavigationPane
    {
        internal NavigationPane(Explorer explorer)
        {
            Parent = explorer;
            Modules = new NavigationModules(this, explorer);
        }

        public object Parent { get; }
        public NavigationModules Modules { get; }
    }

    public class NavigationModules : OlCollection<NavigationModule>
    {
        internal NavigationModules(NavigationPane pane, Explorer explorer) : base(pane)
        {
            List.Add(new MailModule(explorer));
            List.Add(new CalendarModule(explorer));
            List.Add(new ContactsModule(explorer));
        }

        public NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType)
        {
            // This stub has only the mail, calendar and contacts modules, so other kinds such as
            // tasks or notes give null, unlike Outlook, which has a module for each.
            return List.FirstOrDefault(m => m.NavigationModuleType == ModuleType);
        }
    }

    public class NavigationModule
    {
        private readonly Explorer explorer;
        private readonly OlItemType itemType;
        private readonly string groupName;

        internal NavigationModule(Explorer explorer, OlNavigationModuleType type, string name, OlItemType itemType, string groupName)
        {
            this.explorer = explorer;
            this.itemType = itemType;
            this.groupName = groupName;
            NavigationModuleType = type;
            Name = name;
        }

        public OlNavigationModuleType NavigationModuleType { get; }
        public string Name { get; }

        /// <summary>The groups, built anew on each read from the folders of the module's item type.</summary>
        public NavigationGroups NavigationGroups
        {
            // The groups are rebuilt on every read, so a Name or Position set on a group is gone
            // by the next read, unlike Outlook, which keeps such changes.
            get
            {
                var groups = new NavigationGroups(this);
                var group = new NavigationGroup(groups, groupName, OlGroupType.olMyFoldersGroup, 1);
                foreach (var store in explorer.Session.StoreList)
                    foreach (var folder in store.AllFolders().Where(f => f.DefaultItemType == itemType && f.Parent is MAPIFolder))
                        group.NavigationFolders.List.Add(new NavigationFolder(group.NavigationFolders, folder));
                groups.List.Add(group);
                return groups;
            }
        }
    }

    public class MailModule : NavigationModule
    {
        internal MailModule(Explorer explorer)
            : base(explorer, OlNavigationModuleType.olModuleMail, "Mail", OlItemType.olMailItem, "Favorites")
        {
        }
    }

    public class CalendarModule : NavigationModule
    {
        internal CalendarModule(Explorer explorer)
            : base(explorer, OlNavigationModuleType.olModuleCalendar, "Calendar", OlItemType.olAppointmentItem, "My Calendars")
        {
        }
    }

    public class ContactsModule : NavigationModule
    {
        internal ContactsModule(Explorer explorer)
            : base(explorer, OlNavigationModuleType.olModuleContacts, "Contacts", OlItemType.olContactItem, "My Contacts")
        {
        }
    }

    public class NavigationGroups : OlCollection<NavigationGroup>
    {
        internal NavigationGroups(NavigationModule module) : base(module)
        {
        }
    }

    public class NavigationGroup
    {
        internal NavigationGroup(NavigationGroups parent, string name, OlGroupType groupType, int position)
        {
            Parent = parent;
            Name = name;
            GroupType = groupType;
            Position = position;
            NavigationFolders = new NavigationFolders(this);
        }

        public object Parent { get; }
        public string Name { get; set; }
        public OlGroupType GroupType { get; }
        public OlObjectClass Class => OlObjectClass.olNavigationGroup;
        public int Position { get; set; }
        public NavigationFolders NavigationFolders { get; }
    }

    public class NavigationFolders : OlCollection<NavigationFolder>
    {
        internal NavigationFolders(NavigationGroup group) : base(group)
        {
        }
    }

    public class NavigationFolder
    {
        internal NavigationFolder(NavigationFolders parent, MAPIFolder folder)
        {
            Parent = parent;
            Folder = folder;
        }

        public object Parent { get; }
        public MAPIFolder Folder { get; }
    }
}
