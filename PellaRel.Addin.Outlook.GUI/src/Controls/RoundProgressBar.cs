/*
 * Shows progress as a ring. It subclasses ProgressBar and turns Value, Minimum, Maximum, rendered
 * size and Thickness into read-only geometry properties that a template can bind to when drawing
 * an arc. Each change of value, range, size or thickness calls CalculateGeometry, which derives
 * the radius, the sweep and the start and end points around the centre. The arc starts at the top
 * and runs clockwise. Percentages is recomputed only on value changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PellaRel.Addin.Outlook.GUI.Controls
{
    public class RoundProgressBar : ProgressBar
    {
        /// <summary>
        /// Read-only properties are registered with keys, so only the private setters here can
        /// write them, while bindings read them through the public DependencyProperty fields.
        /// </summary>
        public static readonly DependencyPropertyKey StartPointPropertyKey =
            DependencyProperty.RegisterReadOnly("StartPoint", typeof (Point), typeof (RoundProgressBar),
                                                new PropertyMetadata());

        public static readonly DependencyProperty StartPointProperty = StartPointPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey EndPointPropertyKey =
            DependencyProperty.RegisterReadOnly("EndPoint", typeof (Point), typeof (RoundProgressBar),
                                                new PropertyMetadata());

        public static readonly DependencyProperty EndPointProperty = EndPointPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey ArcSizePropertyKey =
            DependencyProperty.RegisterReadOnly("ArcSize", typeof (Size), typeof (RoundProgressBar),
                                                new PropertyMetadata());

        public static readonly DependencyProperty ArcSizeProperty = ArcSizePropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey IsLargePropertyKey =
            DependencyProperty.RegisterReadOnly("IsLarge", typeof (bool), typeof (RoundProgressBar),
                                                new PropertyMetadata());

        public static readonly DependencyProperty IsLargeProperty = IsLargePropertyKey.DependencyProperty;
        /// <summary>
        /// Thickness is the one geometry input settable from outside, and its callback recomputes
        /// the arc.
        /// </summary>
        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register("Thickness", typeof (double),
                                        typeof (RoundProgressBar), new PropertyMetadata(OnThicknessPropertyChanged));

        public static readonly DependencyPropertyKey PercentagesPropertyKey =
            DependencyProperty.RegisterReadOnly("Percentages", typeof (int), typeof (RoundProgressBar),
                                                new PropertyMetadata());

        public static readonly DependencyProperty PercentagesProperty = PercentagesPropertyKey.DependencyProperty;

        public static readonly DependencyProperty FillBackgroundProperty =
            DependencyProperty.Register("FillBackground", typeof (Color), typeof (RoundProgressBar));

        public Point StartPoint
        {
            get { return (Point) GetValue(StartPointProperty); }
            private set { SetValue(StartPointPropertyKey, value); }
        }

        public Point EndPoint
        {
            get { return (Point) GetValue(EndPointProperty); }
            private set { SetValue(EndPointPropertyKey, value); }
        }

        public Size ArcSize
        {
            get { return (Size) GetValue(ArcSizeProperty); }
            private set { SetValue(ArcSizePropertyKey, value); }
        }

        public bool IsLarge
        {
            get { return (bool) GetValue(IsLargeProperty); }
            private set { SetValue(IsLargePropertyKey, value); }
        }

        public double Thickness
        {
            get { return (double) GetValue(ThicknessProperty); }
            set { SetValue(ThicknessProperty, value); }
        }

        public int Percentages
        {
            get { return (int) GetValue(PercentagesProperty); }
            private set { SetValue(PercentagesPropertyKey, value); }
        }

        public Color FillBackground
        {
            get { return (Color) GetValue(FillBackgroundProperty); }
            private set { SetValue(FillBackgroundProperty, value); }
        }

        private double Angle
        {
            get
            {
                if (Maximum == Minimum) return 0d;
                // A zero-width range would divide by zero above. With Minimum 0, Maximum 100 and
                // Value 25, the sweep is 0.25 × 2π = π/2, a quarter turn.
                return (Value/(Maximum - Minimum))*2*Math.PI;
            }
        }

        private double CurrentWidth
        {
            get
            {
                // Before first layout both actual dimensions are zero, so the explicitly set Width
                // is used; once either is non-zero the rendered size wins, and CurrentHeight
                // follows the same rule.
                if (ActualWidth != 0 || ActualHeight != 0)
                    return ActualWidth;
                return Width;
            }
        }

        private double CurrentHeight
        {
            get
            {
                if (ActualWidth != 0 || ActualHeight != 0)
                    return ActualHeight;
                return Height;
            }
        }

        private double Radius
        {
            // Thickness is subtracted from the smaller side so a stroke of that width fits inside
            // the bounds; 100×80 with Thickness 10 gives (80 − 10)/2 = 35.
            get { return (Math.Min(CurrentWidth, CurrentHeight) - Thickness)/2; }
        }

        static RoundProgressBar()
        {
            // Points the control at a default theme style keyed to this type, which supplies its
            // visual template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof (RoundProgressBar),
                                                     new FrameworkPropertyMetadata(typeof (RoundProgressBar)));
        }

        private void CalculateGeometry()
        {
            ArcSize = new Size(Radius, Radius);
            // An arc between two points is ambiguous, and beyond half a turn the longer of the two
            // must be chosen.
            IsLarge = Angle > Math.PI;
            // The end point uses sine for x and cosine for y, so angle 0 lies at the top and
            // larger angles move clockwise.
            StartPoint = GetDisplayCoordinates(0, 1);
            EndPoint = GetDisplayCoordinates(Math.Sin(Angle), Math.Cos(Angle));
        }

        private Point GetDisplayCoordinates(double x, double y)
        {
            var centerPoint = new Point(CurrentWidth/2d, CurrentHeight/2d);
            // Y is subtracted because screen y grows downward; a 100×100 control with Thickness 10
            // has centre (50,50) and radius 45, starts at (50,5), and a quarter turn ends at
            // (95,50).
            return new Point(centerPoint.X + (x*Radius), centerPoint.Y - (y*Radius));
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            CalculateGeometry();
            // With an empty range Percentages keeps its old value; otherwise the cast truncates,
            // so 33.7 of 0–100 gives 33.
            if (Maximum != Minimum)
                Percentages = (int) ((Value/(Maximum - Minimum))*100);
        }

        protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
        {
            base.OnMaximumChanged(oldMaximum, newMaximum);
            CalculateGeometry();
        }

        protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
        {
            base.OnMinimumChanged(oldMinimum, newMinimum);
            CalculateGeometry();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // A new size moves the centre and radius, so every point must be recomputed.
            CalculateGeometry();
        }

        private static void OnThicknessPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RoundProgressBar) d).CalculateGeometry();
        }
    }
}
