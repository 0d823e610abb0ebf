/*
 * A content control whose templated header border lets the user drag the host window with the left
 * mouse button. The static constructor points default styling at this type, and applying the
 * template hooks the border's mouse-down event to the handler that starts the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PellaRel.Smartbar.Controls
{
    public class HeaderControl : ContentControl
    {
        static HeaderControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof( HeaderControl ), new FrameworkPropertyMetadata( typeof( HeaderControl ) ));
        }

        public override void OnApplyTemplate()
        {
            // Without an element named headerBorder in the template, no handler is attached and
            // the header cannot move the window.
            Border border = Template.FindName( "headerBorder", this ) as Border;
            if ( border != null )
            {
                border.MouseDown += new MouseButtonEventHandler( Border_MouseLeftButtonDown );
            }

            base.OnApplyTemplate();
        }

        private void Border_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            if ( e.ChangedButton == MouseButton.Left )
            {
                Window.GetWindow( this ).DragMove();
            }
        }
    }
}
