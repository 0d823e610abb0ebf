/*
 * Extends ItemsControl with header text, a header image given as a string, and a template for a
 * column header row. These are plain dependency properties, so XAML can set or bind them. Item
 * generation and display are inherited unchanged from ItemsControl.
 */
using System.Windows;
using System.Windows.Controls;

namespace PellaRel.Addin.Outlook.GUI.Controls
{
    public class SimpleGridControl: ItemsControl
    {
        /// <summary>
        /// The image is held as a string rather than an ImageSource, and with no default metadata
        /// it starts as null.
        /// </summary>
        public static readonly DependencyProperty HeaderImageProperty = DependencyProperty.Register("HeaderImage", typeof(string), typeof(SimpleGridControl));
        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(SimpleGridControl));
        public static readonly DependencyProperty ColumnsHeaderTemplateProperty = DependencyProperty.Register("ColumnsHeaderTemplate", typeof(ControlTemplate), typeof(SimpleGridControl), new PropertyMetadata(OnColumnsHeaderTemaplateChanged));

        private static void OnColumnsHeaderTemaplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            
        }

        public string HeaderImage
        {
            get { return (string) GetValue(HeaderImageProperty); }
            set { SetValue(HeaderImageProperty, value); } 
        }

        public string HeaderText
        {
            get { return (string) GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); } 
        }

        public ControlTemplate ColumnsHeaderTemplate
        {
            get { return (ControlTemplate) GetValue(ColumnsHeaderTemplateProperty); }
            set { SetValue(ColumnsHeaderTemplateProperty, value); }
        }

        static SimpleGridControl()
        {
            // Makes WPF look up a default style keyed to this type, which supplies the template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof (SimpleGridControl), new FrameworkPropertyMetadata(typeof (SimpleGridControl)));
        }

        public SimpleGridControl()
        {
            // Assigning these as local values, even null, outranks any style setter for HeaderText
            // and HeaderImage, so only later assignments or bindings set on the instance change
            // them.
            HeaderText = null;
            HeaderImage = null;
        }
    }
}
