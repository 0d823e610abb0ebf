/*
 * Code-behind for a XAML user control that only loads its markup, after cutting the control off
 * from inherited values.
 */
using System.Windows;
using System.Windows.Controls;

namespace PellaRel.Addin.Outlook.GUI.Controls
{
    /// <summary>
    /// Interaction logic for EmailComposerRegionControl.xaml
    /// </summary>
    public partial class EmailComposerRegionControl : UserControl
    {
        public EmailComposerRegionControl()
        {
            // Property inheritance and resource lookup skip this control's ancestors and go on at
            // application level, so the host's styles do not reach the composer region.
            InheritanceBehavior = InheritanceBehavior.SkipToAppNext;
            InitializeComponent();
        }
    }
}
