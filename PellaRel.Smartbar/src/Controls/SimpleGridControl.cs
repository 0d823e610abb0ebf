namespace PellaRel.Smartbar.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Follow steps 1a or 1b and then 2 to use this custom control in a XAML file.
    ///
    /// Step 1a) Using this custom control in a XAML file that exists in the current project.
    /// Add this XmlNamespace attribute to the root element of the markup file where it is 
    /// to be used:
    ///
    ///     xmlns:MyNamespace="clr-namespace:PellaRel.Smartbar.Controls"
    ///
    ///
    /// Step 1b) Using this custom control in a XAML file that exists in a different project.
    /// Add this XmlNamespace attribute to the root element of the markup file where it is 
    /// to be used:
    ///
    ///     xmlns:MyNamespace="clr-namespace:PellaRel.Smartbar.Controls;assembly=PellaRel.Smartbar"
    ///
    /// You will also need to add a project reference from the project where the XAML file lives
    /// to this project and Rebuild to avoid compilation errors:
    ///
    ///     Right click on the target project in the Solution Explorer and
    ///     "Add Reference"->"Projects"->[Select this project]
    ///
    ///
    /// Step 2)
    /// Go ahead and use your control in the XAML file.  Note that Intellisense in the
    /// XML editor does not currently work on custom controls and its child elements.
    ///
    ///     <MyNamespace:SimpleGridControl/>
    ///
    /// </summary>
    public class SimpleGridControl : ItemsControl
    {
        /// <summary>
        /// Обозначает зависимость свойства HeaderImage
        /// </summary>
        public static readonly DependencyProperty HeaderImageProperty;

        /// <summary>
        /// Обозначает зависимость свойства HeaderText
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty;

        /// <summary>
        /// Обозначает зависимость ColumnsHeaderTemplate
        /// </summary>
        public static readonly DependencyProperty ColumnsHeaderTemplateProperty;

        /// <summary>
        /// Статический конструктор, собственно инициаилзует зависимоти
        /// </summary>
        static SimpleGridControl()
        {
            // HeaderImage holds the image URI as text, not an image. HeaderImage and HeaderText
            // register no metadata, so both default to null and raise no change callback.
            HeaderImageProperty = DependencyProperty.Register("HeaderImage", 
                                                              typeof(String), 
                                                              typeof(SimpleGridControl));
            HeaderTextProperty = DependencyProperty.Register("HeaderText", 
                                                             typeof(String), 
                                                             typeof(SimpleGridControl));
            // Unlike the other two, this property has a change callback, but the callback does no
            // work, so setting the template triggers nothing extra in this class.
            ColumnsHeaderTemplateProperty = DependencyProperty.Register("ColumnsHeaderTemplate", 
                                                             typeof(ControlTemplate), 
                                                             typeof(SimpleGridControl),
                                                             new PropertyMetadata(OnColumnsHeaderTemaplateChanged));
            // Переопределяем мета-данные от DefaultStyleKeyPropertty по умолчанию
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleGridControl),
                                                     new FrameworkPropertyMetadata(typeof(SimpleGridControl)));
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public SimpleGridControl()
        {
            // These set local values even though null is already the default. A local value
            // outranks style setters, so a style cannot supply HeaderText or HeaderImage for these
            // instances; setting or binding them on the instance still works.
            HeaderText = null;
            HeaderImage = null;
        }

        /// <summary>
        /// This runs on every change, including a change to null. It does nothing, so it needs no
        /// null checks.
        /// </summary>
        private static void OnColumnsHeaderTemaplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        #region Properties

        /// <summary>
        /// URI к картинке  в хедере
        /// </summary>
        public String HeaderImage 
        { 
            get 
            { 
                return ((String)(GetValue(HeaderImageProperty))); 
            } 
            set 
            { 
                SetValue(HeaderImageProperty, value); 
            } 
        }

        /// <summary>
        /// Текст в хедере
        /// </summary>
        public String HeaderText 
        { 
            get 
            { 
                return ((String)(GetValue(HeaderTextProperty))); 
            } 
            set 
            { 
                SetValue(HeaderTextProperty, value); 
            } 
        }

        /// <summary>
        /// Шаблон для хедера колонок
        /// </summary>
        public ControlTemplate ColumnsHeaderTemplate 
        { 
            get 
            { 
                return ((ControlTemplate)(GetValue(ColumnsHeaderTemplateProperty))); 
            } 
            set 
            { 
                SetValue(ColumnsHeaderTemplateProperty, value); 
            } 
        }

        #endregion //Properties
    }
}
