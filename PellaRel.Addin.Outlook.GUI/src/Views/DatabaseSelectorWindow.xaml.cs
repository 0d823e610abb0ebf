/*
 * Code-behind of the database selector window: loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class DatabaseSelectorWindow : Window
    {
        public DatabaseSelectorWindow()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
