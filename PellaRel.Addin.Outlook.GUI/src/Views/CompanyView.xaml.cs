/*
 * Code-behind of the company window: loads its XAML, then hands itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class CompanyView : Window
    {
        public CompanyView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
