/*
 * Declares a control with no logic of its own; its look comes entirely from the default style
 * keyed to its type.
 */
using System.Windows;
using System.Windows.Controls;

namespace PellaRel.Addin.Outlook.GUI.Controls
{
    public class SimpleGridColumnsHeaderControl: Control
    {
        static SimpleGridColumnsHeaderControl()
        {
            // Makes WPF look up that default style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleGridColumnsHeaderControl), new FrameworkPropertyMetadata(typeof(SimpleGridColumnsHeaderControl)));
        }

        public SimpleGridColumnsHeaderControl() 
        {
            
        }
    }
}
