/*
 * Shows email details in a window that dims to half opacity while related data loads and returns
 * to full opacity afterwards. There is no counter, so a single End call restores full opacity even
 * after several Begin calls. Pressing the related field opens a suggestions popup, and releasing
 * the mouse moves keyboard focus into it. The popup closes when the mouse leaves it or when
 * keyboard focus leaves it entirely.
 */
using System.Windows;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    /// <summary>
    /// Логика взаимодействия для EmailInfoWindow.xaml
    /// </summary>
    public partial class EmailInfoWindow
    {
        #region Constructor

        public EmailInfoWindow()
        {
            InitializeComponent();
            
            WPFUtils.OptimizateRender(this);

            AllowsTransparency = true;
        }

        #endregion

        #region Methods

        public void OnLoadingRelatedToDataEnd()
        {
            Opacity = 1;
        }

        public void OnLoadingRelatedToDataBegin()
        {
            Opacity = 0.5;
        }

        #endregion

        #region Private handlers

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void edtRelated_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            relatedSuggestingsPopup.IsOpen = true;
            // The child is made focusable here so that the Focus call on mouse-up can take effect.
            relatedSuggestingsPopup.Child.Focusable = true;
        }

        private void edtRelated_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            relatedSuggestingsPopup.Child.Focus();
        }

        private void relatedSuggestingsPopup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            relatedSuggestingsPopup.IsOpen = false;
        }

        private void relatedSuggestingsPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            // LostFocus also fires when focus moves between elements inside the popup, so the
            // popup closes only once keyboard focus is wholly outside it.
            if (!relatedSuggestingsPopup.IsKeyboardFocusWithin)
            {
                relatedSuggestingsPopup.IsOpen = false;
            }
        }

        #endregion
    }
}
