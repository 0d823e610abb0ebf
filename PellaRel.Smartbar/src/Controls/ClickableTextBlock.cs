using System.Windows.Controls;
using System.Windows.Input;

namespace PellaRel.Smartbar.Controls
{
    /// <summary>
    /// Text block that acts on a left click: it shows the hand cursor and hands the click to
    /// DoMouseDownAction, which a derived block fills in.
    /// </summary>
    public class ClickableTextBlock : TextBlock
    {
        public ClickableTextBlock()
        {
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DoMouseDownAction();
        }

        protected virtual void DoMouseDownAction()
        {
        }
    }
}
