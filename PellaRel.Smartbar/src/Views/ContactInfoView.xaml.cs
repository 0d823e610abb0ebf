using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaRel.Common;
using PellaRel.WPF.Common;

namespace PellaRel.Smartbar.Views
{
    /// <summary>
    /// Interaction logic for ContactInfoView.xaml
    /// </summary>
    public partial class ContactInfoView : UserControl
    {
        public ContactInfoView()
        {
            InitializeComponent();
            WPFUtils.OptimizateRender(this);
        }

        /// <summary>
        /// The handler sits on the outer grid and reads the Tag of the element clicked. A missing
        /// Tag.Link or OpenCrmEntityCommand member throws at run time, and the empty catch then
        /// drops the click.
        /// </summary>
        private void ControlWithLink_PreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            try
            {
                dynamic tag = ( e.OriginalSource as FrameworkElement ).Tag;
                string link = tag.Link as string;

                dynamic dataContext = this.DataContext;
                dataContext.OpenCrmEntityCommand.Execute( link );
            }
            catch
            {
            }
        }
    }
}
