/*
 * Code-behind of the contact grid control: loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows.Controls;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class ContactGridView : UserControl
    {
        public ContactGridView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
