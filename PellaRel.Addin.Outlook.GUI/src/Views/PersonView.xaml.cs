/*
 * Code-behind of the person window: loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class PersonView : Window
    {
        public PersonView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
