/*
 * Code-behind for the scan progress view that loads its XAML, then passes itself to
 * WPFUtils.OptimizateRender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PellaRel.Addin.Outlook.Common;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    /// <summary>
    /// Interaction logic for ScanProgressView.xaml
    /// </summary>
    public partial class ScanProgressView
    {
        public ScanProgressView()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }
    }
}
