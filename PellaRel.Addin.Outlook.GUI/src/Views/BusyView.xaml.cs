/*
 * Shows a window with an animated loader while work runs. The error text and close button start
 * hidden, and ShowError reveals both with a message so the user can dismiss the window.
 */
using System.Windows;
using System.Windows.Controls;

using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    /// <summary>
    /// Логика взаимодействия для BusyView.xaml
    /// </summary>
    public partial class BusyView : Window
    {
        public bool UseCloseButtoon
        {
            get { return (bool)GetValue(UseCloseButtonProperty); }
            set { SetValue(UseCloseButtonProperty, value); }
        }

        public static readonly DependencyProperty UseCloseButtonProperty =
            DependencyProperty.Register("UseCloseButton", typeof(bool), typeof(BusyView), new PropertyMetadata(false));

        public BusyView()
        {
            InitializeComponent();

            // Both stay collapsed until ShowError, so a normal busy state shows only the loader.
            lblError.Visibility = Visibility.Collapsed;
            btnClose.Visibility = Visibility.Collapsed;

            animatedImage.AnimatedBitmap = Properties.Resources.loader;

            WPFUtils.OptimizateRender(this);
        }

        public void ShowError(string error)
        {
            // The close button appears only on error, since that is when the user has something to
            // dismiss.
            btnClose.Visibility = Visibility.Visible;

            lblError.Text = error;
            lblError.Visibility = Visibility.Visible;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
