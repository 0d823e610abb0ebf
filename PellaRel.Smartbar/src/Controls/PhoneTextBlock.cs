/*
 * A clickable text block that turns a press on its text into a phone call. The bound
 * MakeCallCommand gets the text first; if the command refuses it, text made only of digits,
 * spaces, plus and minus signs becomes a tel: URI handed to the shell, and any failure is logged
 * instead of thrown.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using PellaRel.Common;

namespace PellaRel.Smartbar.Controls
{
    public class PhoneTextBlock : ClickableTextBlock
    {
        public static DependencyProperty MakeCallCommandProperty = DependencyProperty.Register( "MakeCallCommand", typeof( ICommand ), typeof( PhoneTextBlock ) );

        public ICommand MakeCallCommand
        {
            get { return (ICommand) GetValue( MakeCallCommandProperty ); }
            set { SetValue( MakeCallCommandProperty, value ); }
        }

        protected override void DoMouseDownAction()
        {
            // With no command bound or no text, the press does nothing.
            if ( MakeCallCommand != null && !string.IsNullOrEmpty( Text ) )
            {
                string number = Text;
                if ( !MakeCallCommand.CanExecute( number ) )
                {
                    if ( Regex.IsMatch( number, @"^[\d +-]+$" ) )
                    {
                        // Spaces are stripped, so "+1 555 0100" becomes "tel:+15550100".
                        number = @"tel:" + Regex.Replace( number, @"[ -()]", "" );
                        try
                        {
                            Process.Start( number );
                        }
                        catch ( System.Exception ex )
                        {
                            Log.LogException( ex );
                        }
                    }
                }
                else
                {
                    MakeCallCommand.Execute( number );
                }
            }
        }
    }
}
