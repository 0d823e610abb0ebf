/*
 * Code-behind of the first-run window: loads its XAML, then hands itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class FirstRunView : Window
    {
        public FirstRunView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
