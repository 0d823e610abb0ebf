/*
 * Draws a line chart of monthly values for the current month and the eleven before it, painting
 * directly in OnRender rather than through a template. Setting Data runs ConvertData, which reads
 * a Date string and a Value from each item through dynamic binding into a list of date/value pairs
 * and then requests a redraw. Changing a color only requests a redraw. Each render draws the month
 * grid lines with their labels, then the value scale and the data line with its dots, then the
 * dashed axes. DrawData stores the scale minimum in _valueMin, which GetY reads, so values can
 * only be placed after DrawData has set it in the same pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System;

namespace PellaRel.Smartbar.Controls {
	public class SalesHistoryChart : Control {
		#region Variabes
		/// <summary>
		/// Index i stands for the month i minus 11 months from today, so points run from index 0
		/// (eleven months back) to index 11 (this month).
		/// </summary>
		private int monthCountBack = 11;
		/// <summary>
		/// Pixels reserved at the bottom for month labels; the plot height is ActualHeight minus
		/// this.
		/// </summary>
		private double _bottomIndent = 20;
		/// <summary>
		/// Pixels reserved left of the vertical axis for the value labels.
		/// </summary>
		private double _leftIndent = 80;
		private double _textIndentFromAxe = 5;
		private double _monthAxeIndent = 10;
		/// <summary>
		/// These are fractions of the plot height (ActualHeight minus _bottomIndent), measured up
		/// from its bottom. The minimum value sits on the lower line and the maximum on the upper line.
		/// </summary>
		private double _valueMinLinePosition = 0.1;
		private double _valueMaxLinePosition = 0.9;
		/// <summary>
		/// Value drawn on the lower line; set by DrawData on each render and read by GetY(double,
		/// double).
		/// </summary>
		private double _valueMin;

		private Color _gridColor = Colors.LightGray;
		private Color _gridBorderColor = Colors.Gray;

		/// <summary>
		/// Parsed (date, value) pairs from Data, or null when Data is null or empty, in which case
		/// DrawData draws no values.
		/// </summary>
		private List<Tuple<DateTime, double>> _convertedData;
		#endregion //Variables
		#region Dependency properties
		public static DependencyProperty DataProperty;
		public static DependencyProperty LineColorProperty;
		public static DependencyProperty DotColorProperty;

		public IEnumerable<object> Data {
			get { return (IEnumerable<object>)GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}
		public Color LineColor {
			get { return (Color)GetValue(LineColorProperty); }
			set { SetValue(LineColorProperty, value); }
		}
		public Color DotColor {
			get { return (Color)GetValue(DotColorProperty); }
			set { SetValue(DotColorProperty, value); }
		}
		#endregion Dependency properties

		#region Constructor
		static SalesHistoryChart() {
			DataProperty = DependencyProperty.Register("Data", typeof(IEnumerable<object>), typeof(SalesHistoryChart),
			                                           new PropertyMetadata(OnDataChangedCallback));
			LineColorProperty = DependencyProperty.Register("LineColor", typeof(Color), typeof(SalesHistoryChart),
			                                           new PropertyMetadata(OnColorChangedCallback));
			DotColorProperty = DependencyProperty.Register("DotColor", typeof(Color), typeof(SalesHistoryChart),
			                                           new PropertyMetadata(OnColorChangedCallback));
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SalesHistoryChart), new FrameworkPropertyMetadata(typeof(SalesHistoryChart)));
		}
		#endregion //Constructor

		#region Drawing
		private void DrawAxes(DrawingContext dc) {
			var pen = new Pen() { Brush = new SolidColorBrush(_gridBorderColor) };
			pen.DashStyle = new DashStyle() { Dashes = new DoubleCollection(new[] { 3.0, 3.0 }) };
			dc.DrawLine(pen, new Point(_leftIndent, 0), new Point(_leftIndent, ActualHeight - _bottomIndent));
			dc.DrawLine(pen, new Point(_leftIndent, ActualHeight - _bottomIndent + 1), new Point(ActualWidth, ActualHeight - _bottomIndent + 1));
		}
		private void DrawMonthLines(DrawingContext dc) {
			var pen = new Pen(){ Brush = new SolidColorBrush(_gridColor) };
			var today = DateTime.Today;
			// Labels go on every interval-th line so they do not overlap: a label 30 wide, with
			// 220 pixels over ten gaps (22 each), gives 30/22 truncated to 1, plus 1, so every
			// second line.
			var interval = (int)(GetText(today.Month.ToString("MMM")).Width / ((ActualWidth - _leftIndent) / (monthCountBack - 1))) + 1;
			for(var i = 1; i < monthCountBack; i++) {
				if((i - 1) % interval == 0) {
					var x = GetX(i);
					dc.DrawLine(pen, new Point(x, 0), new Point(x, ActualHeight - _bottomIndent));
					today = DateTime.Today;
					// Line i is labelled with the month i minus 11 months from today, the same
					// month GetY(int) looks up for that index.
					today = today.AddMonths(i - monthCountBack);
					var text = GetText(today.ToString("MMM"));
					dc.DrawText(text, new Point(x, ActualHeight - _bottomIndent + _textIndentFromAxe));
				}
			}
		}
		private void DrawData(DrawingContext dc) {
			if(_convertedData == null) { return;}
			// With fewer than twelve entries the scale starts at zero; otherwise it starts at the
			// smallest value.
			var min = _convertedData.Count() < monthCountBack + 1 ? 0 : _convertedData.Min(d => d.Item2);
			var max = _convertedData.Max(d => d.Item2);
			// Nothing is drawn when the largest value is zero.
			if(max == 0) { return;}
			// A flat series would give a zero interval, so max is doubled and min set to zero; all
			// values of 50 give a 0 to 100 scale with the data on the middle grid line.
			if(min == max) { max *= 2; min = 0; }
			_valueMin = min;
			var interval = max - min;
			var gridPen = new Pen() { Brush = new SolidColorBrush(_gridColor) };
			DrawHorizontalGridLine(dc, gridPen, min, interval);
			DrawHorizontalGridLine(dc, gridPen, min + interval / 2, interval);
			DrawHorizontalGridLine(dc, gridPen, max, interval);
			var linePen = new Pen() { Brush = new SolidColorBrush(LineColor)};
			// Connects the twelve points from index 0 to 11; months with no entry are plotted as
			// zero.
			for(var i = 0; i < monthCountBack; i++) {
				dc.DrawLine(linePen, GetValuePoint(i, interval), GetValuePoint(i + 1, interval));
			}
			var dotPen = new Pen() { Brush = new SolidColorBrush(DotColor) };
			// Dots are drawn on indices 1 through 10 only.
			for(var i = 1; i < monthCountBack; i++) {
				dc.DrawEllipse(dotPen.Brush, dotPen, GetValuePoint(i, interval), 2, 2);
			}
		}
		private void DrawHorizontalGridLine(DrawingContext dc, Pen pen, double value, double interval) {
			var y = GetY(value, interval);
			// The line starts one pen thickness right of the vertical axis and runs to the right
			// edge; the label is right-aligned 5 pixels left of the axis and centred on the line.
			dc.DrawLine(pen, new Point(_leftIndent + pen.Thickness, y), new Point(ActualWidth, y));
			var text = GetText(string.Format("${0:###,###,##0.00}", value));
			var labelX = _leftIndent - text.Width - _textIndentFromAxe;
			var labelY = y - text.Height / 2;
			dc.DrawText(text, new Point(labelX, labelY));
		}
		private FormattedText GetText(string text) {
			return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
									 new Typeface("Verdata"), 9, new SolidColorBrush(_gridBorderColor));
		}
		private double X0 { get { return _leftIndent + _monthAxeIndent; } }
		private double Y0 { get { return (ActualHeight - _bottomIndent) * (1 - _valueMinLinePosition); } }
		private double ChartWidth { get { return ActualWidth - _leftIndent - 2 * _monthAxeIndent; } }
		private double ChartHeight { get { return (ActualHeight - _bottomIndent) * (_valueMaxLinePosition - _valueMinLinePosition); } }
		/// <summary>
		/// With ActualWidth 300, ChartWidth is 200 and X0 is 90, so index 11 lands at 290 and each
		/// month step is about 18.2 pixels.
		/// </summary>
		private double GetX(int index) {
			return X0 + ChartWidth / monthCountBack * index;
		}
		private double GetY(int index, double interval) {
			var date = DateTime.Today.AddMonths(index - monthCountBack);
			// Matches on year and month only; if several entries share a month the first is used,
			// and a missing month counts as zero.
			var data = _convertedData.FirstOrDefault(d => d.Item1.Year == date.Year && d.Item1.Month == date.Month);
			var value = data == null ? 0 : data.Item2;
			return GetY(value, interval);
		}
		private double GetY(double value, double interval) {
			// The minimum maps to Y0 and the minimum plus interval maps ChartHeight above it. With a
			// plot height of 200, Y0 is 180 and ChartHeight is 160, so 500 of 0 to 1000 lands at 100.
			return Y0 - (value - _valueMin) * ChartHeight / interval;
		}
		private Point GetValuePoint(int index, double interval) {
			var x = GetX(index);
			var y = GetY(index, interval);
			return new Point(x, y);
		}
		#endregion //Drawing

		#region Data conversion
		private void ConvertData() {
			if(Data == null || Data.Count() == 0) {
				_convertedData = null;
				return;
			}
			_convertedData = Data.Select(d => new Tuple<DateTime, double>(DateTime.Parse((string)((dynamic)d).Date), Convert.ToDouble(((dynamic)d).Value))).ToList();
		}
		#endregion //Data conversion

		#region Overrides
		/// <summary>
		/// Axes are drawn last so the dashed lines sit above the grid and the data line.
		/// </summary>
		protected override void OnRender(DrawingContext dc) {
			base.OnRender(dc);
			DrawMonthLines(dc);
			DrawData(dc);
			DrawAxes(dc);
		}
		#endregion //Overrides

		#region Callbacks
		/// <summary>
		/// Data is converted once here rather than on every render, so OnRender works from
		/// _convertedData.
		/// </summary>
		private static void OnDataChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as SalesHistoryChart).ConvertData();
			(d as SalesHistoryChart).InvalidateVisual();
		}
		private static void OnColorChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as SalesHistoryChart).InvalidateVisual();
		}
		#endregion //Callbacks
	}
}
