/*
 * Code-behind of the company domain window: loads its XAML, then calls WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class CompanyDomainView : Window
    {
        public CompanyDomainView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
