// Stand-in for the Add-in Express framework (AddinExpress.MSO): the command bars of hosts without a
// ribbon (explorer toolbar, main menu, context menu) with their buttons and popups. Properties keep what
// the designer code sets; the host lists them from the module's container and clicks a button through
// ADXCommandBarButton.RaiseClick.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXClick_EventHandler(object sender);

    /// <summary>
    /// This stub lists only the icon-and-caption style; the Add-in Express enum also has other
    /// styles, such as icon only or caption only, so designer code that sets one of those does not
    /// compile against the stub.
    /// </summary>
    public enum ADXMsoButtonStyle
    {
        adxMsoButtonIconAndCaption
    }

    /// <summary>
    /// This stub has only mail, appointment and contact; the Add-in Express enum also covers
    /// Outlook's other item kinds, such as tasks.
    /// </summary>
    [Flags]
    public enum ADXOlExplorerItemTypes
    {
        olExplorerItemMail = 1,
        olExplorerItemAppointment = 2,
        olExplorerItemContact = 4
    }

    [Flags]
    public enum ADXOlInspectorItemTypes
    {
        olInspectorItemMail = 1,
        olInspectorItemContact = 2,
        olInspectorItemMailInlineResponse = 4
    }

    public class ADXBaseControlCollection : List<ADXCommandBarControl>
    {
    }

    public class ADXCommandBar : Component
    {
        public ADXCommandBar(IContainer container)
        {
            container?.Add(this);
        }

        public string CommandBarName { get; set; }

        public string CommandBarTag { get; set; }

        public string Description { get; set; }

        public ADXBaseControlCollection Controls { get; } = new ADXBaseControlCollection();

        public bool Temporary { get; set; }

        public int UpdateCounter { get; set; }

        /// <summary>Whether the bar's controls are also shown on a ribbon host.</summary>
        public bool UseForRibbon { get; set; }

        public ADXOfficeHostApp SupportedApps { get; set; }
    }

    public class ADXOlExplorerCommandBar : ADXCommandBar
    {
        public ADXOlExplorerCommandBar(IContainer container) : base(container)
        {
        }

        public ADXOlExplorerItemTypes ItemTypes { get; set; }
    }

    public class ADXOlExplorerMainMenu : ADXCommandBar
    {
        public ADXOlExplorerMainMenu(IContainer container) : base(container)
        {
        }
    }

    public class ADXContextMenu : ADXCommandBar
    {
        public ADXContextMenu(IContainer container) : base(container)
        {
        }

        public ADXOfficeHostApp SupportedApp { get; set; }
    }

    public abstract class ADXCommandBarControl : Component
    {
        protected ADXCommandBarControl(IContainer container)
        {
            container?.Add(this);
        }

        public string Caption { get; set; }

        public string ControlTag { get; set; }

        public ADXOlExplorerItemTypes OlExplorerItemTypes { get; set; }

        public ADXOlInspectorItemTypes OlInspectorItemTypes { get; set; }

        public bool Temporary { get; set; }

        public int UpdateCounter { get; set; }

        public bool BeginGroup { get; set; }

        public bool Visible { get; set; } = true;
    }

    public class ADXCommandBarButton : ADXCommandBarControl
    {
        public ADXCommandBarButton(IContainer container) : base(container)
        {
        }

        /// <summary>Index into ImageList.</summary>
        public int Image { get; set; } = -1;

        public ImageList ImageList { get; set; }

        public Color ImageTransparentColor { get; set; }

        public ADXMsoButtonStyle Style { get; set; }

        public event ADXClick_EventHandler Click;

        public void RaiseClick()
        {
            Click?.Invoke(this);
        }
    }

    public class ADXCommandBarPopup : ADXCommandBarControl
    {
        public ADXCommandBarPopup(IContainer container) : base(container)
        {
        }

        public ADXBaseControlCollection Controls { get; } = new ADXBaseControlCollection();
    }
}
