/*
 * Code-behind of the directory chooser window: loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class DirectoryChooserWindow : Window
    {
        public DirectoryChooserWindow()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
