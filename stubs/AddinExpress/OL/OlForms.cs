// Stand-in for the Add-in Express framework (AddinExpress.OL): Outlook panes. A forms manager holds
// collection items; each item names a form class of the add-in and creates one instance of it per
// explorer or inspector window. The host tells the manager which window shows what kind of items
// (ShowExplorerForms / ShowInspectorForms) and which window closed (CloseForms); the forms are plain
// WinForms windows, and the add-in decides in ADXBeforeFormShow whether to show them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.OL
{
    [Flags]
    public enum ADXOlExplorerItemTypes
    {
        None = 0,
        olExplorerItemMail = 1,
        olExplorerItemContact = 4
    }

    [Flags]
    public enum ADXOlInspectorItemTypes
    {
        olInspectorItemMail = 1,
        olInspectorItemMailInlineResponse = 4
    }

    public enum ADXOlExplorerLayout
    {
        olAllMailFields,
        olFolderFields,
        olMailReadingPaneReplyForward
    }

    public enum ADXOlInspectorLayout
    {
        olInspectorDefault,
        olInspectorTrueForm
    }

    public enum ADXOlInspectorMode
    {
        olInspectorEdit,
        olInspectorInspect
    }

    public enum ADXOlCachingStrategy
    {
        olAlwaysCache,
        olAlwaysCreate
    }

    public enum ADXRegionBorderStyle
    {
        olBorderNone
    }

    public enum ADXOlSplitterBehavior
    {
        olSplitterNone
    }

    public class ADXOlForm : Form
    {
        public delegate void BeforeFormShow_EventHandler();

        /// <summary>Raised when the host is about to show the form for its window.</summary>
        public event BeforeFormShow_EventHandler ADXBeforeFormShow;

        public ADXAddinModule AddinModule { get; internal set; }

        /// <summary>The explorer window the form belongs to, or null.</summary>
        public object ExplorerObj { get; internal set; }

        /// <summary>The inspector window the form belongs to, or null.</summary>
        public object InspectorObj { get; internal set; }

        /// <summary>Whether the form has the focus.</summary>
        public bool Active { get; private set; }

        /// <summary>Hands the focus back to the window's own pane.</summary>
        public void ActivateStandardPane()
        {
            Active = false;
        }

        protected override void OnActivated(EventArgs e)
        {
            Active = true;
            base.OnActivated(e);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            Active = false;
            base.OnDeactivate(e);
        }

        internal void RaiseBeforeFormShow()
        {
            ADXBeforeFormShow?.Invoke();
        }
    }

    public class ADXOlFormsManager : Component
    {
        public ADXOlFormsManager(IContainer container)
        {
            container?.Add(this);
        }

        public List<ADXOlFormsCollectionItem> Items { get; } = new List<ADXOlFormsCollectionItem>();

        /// <summary>The module whose assembly holds the form classes.</summary>
        public void SetOwner(ADXAddinModule owner)
        {
            foreach (var item in Items)
                item.Owner = owner;
        }

        /// <summary>The host's explorer shows a folder holding items of the given types.</summary>
        public void ShowExplorerForms(object explorer, ADXOlExplorerItemTypes folderItemTypes)
        {
            foreach (var item in Items)
                item.ShowFor(explorer, false, (item.ExplorerItemTypes & folderItemTypes) != 0);
        }

        /// <summary>The host opened an inspector for an item of the given type.</summary>
        public void ShowInspectorForms(object inspector, ADXOlInspectorItemTypes itemType)
        {
            foreach (var item in Items)
                item.ShowFor(inspector, true, (item.InspectorItemTypes & itemType) != 0);
        }

        /// <summary>The host closed an explorer or inspector: its forms close with it.</summary>
        public void CloseForms(object explorerOrInspector)
        {
            foreach (var item in Items)
                item.FindForm(explorerOrInspector)?.Close();
        }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        readonly List<ADXOlForm> forms = new List<ADXOlForm>();
        ADXOlForm currentForm;

        internal ADXAddinModule Owner;

        public ADXOlFormsCollectionItem(IContainer container)
        {
            container?.Add(this);
        }

        public bool AlwaysShowHeader { get; set; }
        public ADXOlCachingStrategy Cached { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }
        /// <summary>Full name of the add-in's form class, created once per window.</summary>
        public string FormClassName { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlInspectorMode InspectorMode { get; set; }
        public bool IsHiddenStateAllowed { get; set; }
        public bool IsMinimizedStateAllowed { get; set; }
        public ADXRegionBorderStyle RegionBorder { get; set; }
        public ADXOlSplitterBehavior Splitter { get; set; }
        /// <summary>Folder the pane is bound to; empty for none.</summary>
        public string FolderName { get; set; }

        public int FormInstanceCount
        {
            get { return forms.Count; }
        }

        public ADXOlForm FormInstances(int index)
        {
            return forms[index];
        }

        /// <summary>The form of the window last shown or focused.</summary>
        public ADXOlForm GetCurrentForm()
        {
            return currentForm;
        }

        /// <summary>The form of the given explorer or inspector; created when the item is enabled for that kind of window.</summary>
        public ADXOlForm GetForm(object explorerOrInspector)
        {
            var form = FindForm(explorerOrInspector);
            if (form != null)
                return form;
            bool isInspector = explorerOrInspector is Inspector;
            if (isInspector ? InspectorItemTypes == 0 : ExplorerItemTypes == ADXOlExplorerItemTypes.None)
                return null;
            return CreateForm(explorerOrInspector, isInspector);
        }

        internal ADXOlForm FindForm(object explorerOrInspector)
        {
            return forms.FirstOrDefault(f => f.ExplorerObj == explorerOrInspector || f.InspectorObj == explorerOrInspector);
        }

        internal void ShowFor(object window, bool isInspector, bool enabled)
        {
            var form = FindForm(window);
            if (!enabled)
            {
                form?.Hide();
                return;
            }
            form = form ?? CreateForm(window, isInspector);
            currentForm = form;
            form.RaiseBeforeFormShow();
        }

        ADXOlForm CreateForm(object window, bool isInspector)
        {
            if (Owner == null)
                throw new InvalidOperationException("The forms manager has no owner module");
            var form = FormFactory.Create(FormClassName, Owner);
            form.AddinModule = Owner;
            if (isInspector)
                form.InspectorObj = window;
            else
                form.ExplorerObj = window;
            form.Activated += (s, e) => currentForm = form;
            form.FormClosed += (s, e) => Remove(form);
            form.Disposed += (s, e) => Remove(form);
            forms.Add(form);
            currentForm = form;
            return form;
        }

        void Remove(ADXOlForm form)
        {
            forms.Remove(form);
            if (currentForm == form)
                currentForm = null;
        }
    }
}
