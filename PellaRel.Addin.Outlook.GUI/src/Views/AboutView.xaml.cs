/*
 * Code-behind of the About window: loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
