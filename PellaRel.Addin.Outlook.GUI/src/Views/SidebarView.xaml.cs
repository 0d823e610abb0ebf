/*
 * Code-behind of the sidebar control: loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows.Controls;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class SidebarView : UserControl
    {
        public SidebarView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
