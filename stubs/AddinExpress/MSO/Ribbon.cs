// Stand-in for the Add-in Express framework (AddinExpress.MSO): the ribbon components (tabs, groups,
// buttons, menus, separators, drop-downs, items, check boxes, context menus). Properties keep what the
// designer code sets; the host lists them from the module's container and clicks a button through
// ADXRibbonButton.RaiseOnClick.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    [Flags]
    public enum ADXRibbons
    {
        msrOutlookExplorer = 1,
        msrOutlookMailRead = 2,
        msrOutlookContact = 4,
        msrOutlookAppointment = 8
    }

    /// <summary>What a ribbon callback receives: the window or selection the control was used in.</summary>
    public interface IRibbonControl
    {
        object Context { get; }
    }

    class RibbonControlContext : IRibbonControl
    {
        public RibbonControlContext(object context)
        {
            Context = context;
        }

        public object Context { get; private set; }
    }

    public abstract class ADXRibbonControl : Component
    {
        protected ADXRibbonControl(IContainer container)
        {
            container?.Add(this);
        }

        public string Id { get; set; }

        public string Caption { get; set; }

        /// <summary>The host windows whose ribbon shows the control.</summary>
        public ADXRibbons Ribbons { get; set; }

        public bool Visible { get; set; } = true;

        public Color ImageTransparentColor { get; set; }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container)
        {
        }

        /// <summary>The built-in tab this tab adds its groups to; empty for a tab of its own.</summary>
        public string IdMso { get; set; }

        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container)
        {
        }

        public ImageList ImageList { get; set; }

        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonMenu : ADXRibbonControl
    {
        public ADXRibbonMenu(IContainer container) : base(container)
        {
        }

        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonContextMenu : ADXRibbonControl
    {
        public ADXRibbonContextMenu(IContainer container) : base(container)
        {
        }

        /// <summary>The host's context menus this menu's controls are added to.</summary>
        public List<string> ContextMenuNames { get; } = new List<string>();

        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container)
        {
        }

        public bool Enabled { get; set; } = true;

        /// <summary>Index into ImageList.</summary>
        public int Image { get; set; } = -1;

        public ImageList ImageList { get; set; }

        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>The host's click: context is the explorer, inspector or selection the button was used in.</summary>
        public void RaiseOnClick(object context, bool pressed = false)
        {
            OnClick?.Invoke(this, new RibbonControlContext(context), pressed);
        }
    }

    public class ADXRibbonCheckBox : ADXRibbonControl
    {
        public ADXRibbonCheckBox(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonMenuSeparator : ADXRibbonControl
    {
        public ADXRibbonMenuSeparator(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonDropDown : ADXRibbonControl
    {
        public ADXRibbonDropDown(IContainer container) : base(container)
        {
        }

        public List<ADXRibbonItem> Items { get; } = new List<ADXRibbonItem>();
    }

    public class ADXRibbonItem : ADXRibbonControl
    {
        public ADXRibbonItem(IContainer container) : base(container)
        {
        }
    }
}
