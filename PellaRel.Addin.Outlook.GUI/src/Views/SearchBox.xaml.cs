/*
 * Keeps the search popup open while the input box is in use: focus, mouse capture or any key but
 * Escape open it, and Escape or a move of the host window closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class SearchBox : UserControl
    {
        public SearchBox()
        {
            InitializeComponent();
            WPFUtils.OptimizateRender(this);
            // The window is looked up on Loaded, since before the control joins a visual tree
            // there may be no window to find.
            Loaded += new RoutedEventHandler(SearchBox_Loaded);
        }

        private void SearchBox_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // Without a hosting Window, moves of the host never close the popup.
            if (window != null)
            {
                window.LocationChanged += new EventHandler(window_LocationChanged);
            }
        }

        void window_LocationChanged(object sender, EventArgs e)
        {
            // A WPF Popup does not follow its owner when the window moves, so it is closed rather
            // than left floating.
            SearchPopup.IsOpen = false;
        }

        private void InputBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SearchPopup.IsOpen = true;
        }

        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                SearchPopup.IsOpen = false;
            }
            else if (!SearchPopup.IsOpen)
            {
                // Any other key reopens a popup closed by Escape or a window move, without focus
                // having to leave and return.
                SearchPopup.IsOpen = true;
            }
        }

        private void InputBox_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Clicking an already focused box raises no focus event, so mouse capture reopens the
            // popup then.
            if (!SearchPopup.IsOpen)
            {
                SearchPopup.IsOpen = true;
            }
        }
    }
}
