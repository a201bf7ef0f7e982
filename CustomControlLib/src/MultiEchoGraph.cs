/*
 * Draws a WPF chart of vertical bars, one per EchoPoint, each an outer bar from +p to -p with an
 * inner bar from +c to -c at x position n. Assigning ItemsSource subscribes to that collection,
 * and each change to it copies it into the points array and invalidates the control. OnRender then
 * calls DrawGraph, which works out the axis ranges, draws ticks, labels and a centre line through
 * DrawXAxis and DrawYAxis, and plots the bars over them. DrawGraph sets the shared typeface field
 * before the axis methods read it, so they must run after it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CustomControl
{
	/// <summary>
	/// Only ItemsSource has a change callback. The other properties are registered with no callback
	/// and no render flag, so a new value shows up only when the control next renders.
	/// </summary>
	public class MultiEchoGraph : Control
	{
		/// <summary>
		/// Each MultiEchoGraph gets its own collection in the constructor, so one that never sets
		/// ItemsSource still draws what is added to it.
		/// </summary>
		[Description("Data points"), Category("Features")]
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<EchoPoint>), typeof(MultiEchoGraph), 
			new PropertyMetadata(null, OnValueChanged)); 

		/// <summary>
		/// Space left around the plot area. The default of 30 on the left and bottom holds the
		/// rotated y label, the x tick values and the x label that are drawn there.
		/// </summary>
		public static readonly DependencyProperty PlotAreaMarginProperty = DependencyProperty.Register("PlotAreaMargin", typeof(Thickness), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(new Thickness(30, 10, 10, 30))); 

		/// <summary>
		/// Brush for the 5 px outer bar, which runs from +p to -p.
		/// </summary>
		public static readonly DependencyProperty BarColourProperty= DependencyProperty.Register("BarColour", typeof(Brush), typeof(MultiEchoGraph), new 
			UIPropertyMetadata(new SolidColorBrush(Colors.Yellow))); 

		/// <summary>
		/// Brush for the 5 px inner bar from +c to -c, which is drawn over the outer bar.
		/// </summary>
		public static readonly DependencyProperty BarInnerColourProperty = DependencyProperty.Register("BarInnerColour", typeof(Brush), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(new SolidColorBrush(Colors.Green))); 

		public static readonly DependencyProperty XAxisLabelProperty = DependencyProperty.Register("XAxisLabel", typeof(string), typeof(MultiEchoGraph), 
			new UIPropertyMetadata("")); 

		public static readonly DependencyProperty YAxisLabelProperty = DependencyProperty.Register("YAxisLabel", typeof(string), typeof(MultiEchoGraph), 
			new UIPropertyMetadata("")); 

		/// <summary>
		/// Numeric format string passed to double.ToString for each x tick value. The default "0"
		/// prints whole numbers.
		/// </summary>
		public static readonly DependencyProperty XAxisTextFormatProperty = DependencyProperty.Register("XAxisTextFormat", typeof(string), typeof(MultiEchoGraph), 
			new UIPropertyMetadata("0")); 

		public static readonly DependencyProperty ShowXAxisValuesProperty = DependencyProperty.Register("ShowXAxisValues", typeof(bool), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(true)); 

		public static readonly DependencyProperty YAxisTextFormatProperty = DependencyProperty.Register("YAxisTextFormat", typeof(string), typeof(MultiEchoGraph), 
			new UIPropertyMetadata("0")); 

		public static readonly DependencyProperty YAxisIntervalProperty = DependencyProperty.Register("YAxisInterval", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(1.0)); 

		/// <summary>
		/// Value step between x ticks. DrawXAxis widens it when ticks would be less than 50 px
		/// apart.
		/// </summary>
		public static readonly DependencyProperty XAxisIntervalProperty = DependencyProperty.Register("XAxisInterval", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(1.0d)); 

		/// <summary>
		/// NaN turns this off. Otherwise, when the range is narrower than the span, the maximum is
		/// raised to min + span and the minimum is kept. For example, a y range of -2..2 with
		/// YAxisMinSpan 10 becomes -2..8.
		/// </summary>
		public static readonly DependencyProperty YAxisMinSpanProperty = DependencyProperty.Register("YAxisMinSpan", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(double.NaN)); 

		public static readonly DependencyProperty XAxisMinSpanProperty = DependencyProperty.Register("XAxisMinSpan", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(double.NaN)); 

		/// <summary>
		/// NaN means the limit comes from the data, or from 0..1 when there is none.
		/// </summary>
		public static readonly DependencyProperty XAxisMinValueProperty = DependencyProperty.Register("XAxisMinValue", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(double.NaN)); 

		public static readonly DependencyProperty XAxisMaxValueProperty = DependencyProperty.Register("XAxisMaxValue", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(double.NaN)); 

		public static readonly DependencyProperty YAxisMinValueProperty = DependencyProperty.Register("YAxisMinValue", typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(double.NaN)); 

		public static readonly DependencyProperty YAxisMaxValueProperty = DependencyProperty.Register("YAxisMaxValue",typeof(double), typeof(MultiEchoGraph), 
			new UIPropertyMetadata(double.NaN)); 

		/// <summary>
		/// Snapshot of ItemsSource, taken when a collection is assigned and on each change to it.
		/// </summary>
		private EchoPoint[] points;
		/// <summary>
		/// Rebuilt from the control's font properties at the start of each DrawGraph and read by
		/// DrawXAxis and DrawYAxis.
		/// </summary>
		private Typeface typeface;

		public ObservableCollection<EchoPoint> ItemsSource
		{
			get { return (ObservableCollection<EchoPoint>)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		[Description("Set the plot area margin"), Category("Features")]
		public Thickness PlotAreaMargin
		{
			get { return (Thickness)GetValue(PlotAreaMarginProperty); }
			set { SetValue(PlotAreaMarginProperty, value); }
		}

		[Description("Set colour of the bar"), Category("Features")]
		public Brush BarColour
		{
			get { return (Brush)GetValue(BarColourProperty); }
			set { SetValue(BarColourProperty, value); }
		}

		[Description("Set colour of the inner bar"), Category("Features")]
		public Brush BarInnerColour
		{
			get { return (Brush)GetValue(BarInnerColourProperty); }
			set { SetValue(BarInnerColourProperty, value); }
		}

		[Description("X axis lable"), Category("Features")]
		public string XAxisLabel
		{
			get { return (string)GetValue(XAxisLabelProperty); }
			set { SetValue(XAxisLabelProperty, value); }
		}

		[Description("Y axis lable"), Category("Features")]
		public string YAxisLabel
		{
			get { return (string)GetValue(YAxisLabelProperty); }
			set { SetValue(YAxisLabelProperty, value); }
		}

		[Description("Format of X axis lable"), Category("Features")]
		public string XAxisTextFormat
		{
			get { return (string)GetValue(XAxisTextFormatProperty); }
			set { SetValue(XAxisTextFormatProperty, value); }
		}

		[Description("Show X axis values"), Category("Features")]
		public bool ShowXAxisValues
		{
			get { return (bool)GetValue(ShowXAxisValuesProperty); }
			set { SetValue(ShowXAxisValuesProperty, value); }
		}

		[Description("Format of Y axis lable"), Category("Features")]
		public string YAxisTextFormat
		{
			get { return (string)GetValue(YAxisTextFormatProperty); }
			set { SetValue(YAxisTextFormatProperty, value); }
		}

		[Description("Y axis interval"), Category("Features")]
		public double YAxisInterval
		{
			get { return (double)GetValue(YAxisIntervalProperty); }
			set { SetValue(YAxisIntervalProperty, value); }
		}

		[Description("X axis interval"), Category("Features")]
		public double XAxisInterval
		{
			get { return (double)GetValue(XAxisIntervalProperty); }
			set { SetValue(XAxisIntervalProperty, value); }
		}

		[Description("Y axis minimum span"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double YAxisMinSpan
		{
			get { return (double)GetValue(YAxisMinSpanProperty); }
			set { SetValue(YAxisMinSpanProperty, value); }
		}

		[Description("X axis minimum span"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double XAxisMinSpan
		{
			get { return (double)GetValue(XAxisMinSpanProperty); }
			set { SetValue(XAxisMinSpanProperty, value); }
		}

		[Description("X axis minimum value"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double XAxisMinValue
		{
			get { return (double)GetValue(XAxisMinValueProperty); }
			set { SetValue(XAxisMinValueProperty, value); }
		}

		[Description("X axis maximum value"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double XAxisMaxValue
		{
			get { return (double)GetValue(XAxisMaxValueProperty); }
			set { SetValue(XAxisMaxValueProperty, value); }
		}

		[Description("Y axis minimum value"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double YAxisMinValue
		{
			get { return (double)GetValue(YAxisMinValueProperty); }
			set { SetValue(YAxisMinValueProperty, value); }
		}

		[Description("Y axis maximum value"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double YAxisMaxValue
		{
			get { return (double)GetValue(YAxisMaxValueProperty); }
			set { SetValue(YAxisMaxValueProperty, value); }
		}
		/// <summary>
		/// n is the x position. p and c are the half-lengths of the outer and inner bars, which are
		/// drawn symmetrically around 0. Only n and |p| set the automatic axis range.
		/// </summary>
		public struct EchoPoint
		{
			public double n, p, c;
			public EchoPoint(double N, double P, double C)
			{
				n = N; p = P; c = C;
			}
		}

		/// <summary>
		/// Moves the CollectionChanged handler from the old collection to the new one, and takes a
		/// snapshot of the new one, since no collection event fires for points already in it.
		/// </summary>
		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// The property is registered on MultiEchoGraph, so d is always one.
			var ctrl = d as MultiEchoGraph;
			if (e.OldValue != null)
			{
				((INotifyCollectionChanged)e.OldValue).CollectionChanged -= ctrl.ItemsSource_CollectionChanged;
			}

			if (e.NewValue != null)
			{
				((ObservableCollection<EchoPoint>)e.NewValue).CollectionChanged += ctrl.ItemsSource_CollectionChanged;
				// The handler ignores its event args, so passing null is enough to take the first
				// snapshot and invalidate.
				ctrl.ItemsSource_CollectionChanged(e.NewValue, null);
			}
			else
			{
				// With points null, DrawGraph takes its empty branch and draws only the axes.
				ctrl.points = null;
				ctrl.InvalidateVisual();
			}
		}

		void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			var collection = sender as ObservableCollection<EchoPoint>;
			// ToArray copies the structs, so the drawing reflects the collection only as of its
			// last CollectionChanged.
			points = collection.ToArray();
			this.InvalidateVisual();
		}

		public MultiEchoGraph()
		{
			// Bars outside the plot area can still draw into the margins, but nothing is drawn
			// past the control's own edges.
			this.ClipToBounds = true;

			// Setting the property runs OnValueChanged, so the handler is attached from
			// construction on.
			ItemsSource = new ObservableCollection<EchoPoint>();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			DrawGraph(drawingContext);
		}

		/// <summary>
		/// Axis ranges come from the data's n (x) and +p and -p (y) extremes. Any non-NaN XAxis/YAxis
		/// Min/Max property overrides them, and a MinSpan widens the maximum when the range is
		/// narrower than the span.
		/// </summary>
		public void DrawGraph(DrawingContext drawingContext)
		{
			// Plot area is the control size minus the four margins.
			double plotAreaWidth = (this.ActualWidth - PlotAreaMargin.Left) - PlotAreaMargin.Right;
			double plotAreaHeight = (this.ActualHeight - PlotAreaMargin.Top) - PlotAreaMargin.Bottom;
			// Rect throws on a negative size, so a control smaller than its margins gets a
			// zero-size plot area instead.
			if (plotAreaHeight < 0)
				plotAreaHeight = 0;
			if (plotAreaWidth < 0)
				plotAreaWidth = 0;
			Rect plotArea = new Rect(PlotAreaMargin.Left, PlotAreaMargin.Top, plotAreaWidth, plotAreaHeight);
			typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
			Brush brush = new SolidColorBrush(Colors.DarkGray);
			Pen pen = new Pen();
			pen.Brush = brush;
			pen.Thickness = 1;
			if (points != null && points.Length > 0)
			{
				// Each start value is the opposite extreme, so the first point replaces both its
				// max and its min.
				double xAxisMaxValue = double.MinValue;
				double xAxisMinValue = double.MaxValue;
				double yAxisMaxValue = double.MinValue;
				double yAxisMinValue = double.MaxValue;

				for (int loop = 0; loop < points.Length; loop++)
				{
					if (points[loop].n > xAxisMaxValue)
						xAxisMaxValue = points[loop].n;
					if (points[loop].n < xAxisMinValue)
						xAxisMinValue = points[loop].n;
					// Each bar runs from +p to -p, so both ends take part in the y range.
					double halfBar = System.Math.Abs(points[loop].p);
					if (halfBar > yAxisMaxValue)
						yAxisMaxValue = halfBar;
					if (-halfBar < yAxisMinValue)
						yAxisMinValue = -halfBar;
				}

				if (!double.IsNaN(XAxisMinValue)) xAxisMinValue = XAxisMinValue;
				if (!double.IsNaN(XAxisMaxValue)) xAxisMaxValue = XAxisMaxValue;
				if (!double.IsNaN(YAxisMinValue)) yAxisMinValue = YAxisMinValue;
				if (!double.IsNaN(YAxisMaxValue)) yAxisMaxValue = YAxisMaxValue;
				if (!double.IsNaN(YAxisMinSpan) && yAxisMinValue + YAxisMinSpan > yAxisMaxValue)
				{
					yAxisMaxValue = yAxisMinValue + YAxisMinSpan;
				}
				if (!double.IsNaN(XAxisMinSpan) && xAxisMinValue + XAxisMinSpan > xAxisMaxValue)
				{
					xAxisMaxValue = xAxisMinValue + XAxisMinSpan;
				}
				// Keeps each span at least 1 so the scale division below never divides by zero.
				// For example, a single point with n = 4 gives x min = max = 4, so max becomes 5.
				if (yAxisMinValue + 1 > yAxisMaxValue)
					yAxisMaxValue = yAxisMinValue + 1;
				if (xAxisMinValue + 1 > xAxisMaxValue)
					xAxisMaxValue = xAxisMinValue + 1;

				// Axes are drawn first so the bars paint over the ticks and centre line.
				DrawXAxis(drawingContext, pen, plotArea.Bottom, plotArea, xAxisMinValue, xAxisMaxValue, XAxisInterval);
				DrawYAxis(drawingContext, pen, plotArea.Left, plotArea, yAxisMinValue, yAxisMaxValue, YAxisInterval);

				// Pixels per data unit. For example, a 400 px wide plot with x range 0..10 gives
				// scaleX 40, so n = 2.5 lands 100 px right of plotArea.Left.
				double scaleX = plotArea.Width / (xAxisMaxValue - xAxisMinValue);
				double scaleY = plotArea.Height / (yAxisMaxValue - yAxisMinValue);
				Point pointA = new Point();
				Point pointB = new Point();

				Pen penA = new Pen();
				penA.Thickness = 5;
				penA.Brush = BarColour;

				Pen penB = new Pen();
				penB.Thickness = 5;
				penB.Brush = BarInnerColour;

				for (int loop = 0; loop < points.Length; loop++)
				{
					pointA.X = pointB.X = plotArea.Left + (points[loop].n - xAxisMinValue) * scaleX;
					// Y grows upward from plotArea.Bottom. With height 200 and y range -5..5,
					// scaleY is 20. Then p = 3 maps to Bottom - 160 and -p maps to Bottom - 40.
					pointA.Y = plotArea.Bottom - (points[loop].p - yAxisMinValue) * scaleY;
					pointB.Y = plotArea.Bottom - (points[loop].p * -1 - yAxisMinValue) * scaleY;
					drawingContext.DrawLine(penA, pointA, pointB);

					// c does not take part in the y range, so an inner bar longer than p can
					// extend past the plot area.
					pointA.Y = plotArea.Bottom - (points[loop].c - yAxisMinValue) * scaleY;
					pointB.Y = plotArea.Bottom - (points[loop].c * -1 - yAxisMinValue) * scaleY;
					drawingContext.DrawLine(penB, pointA, pointB);
				}
			}
			else
			{
				// No points: no bars are drawn, and the axes show 0..1 unless the Min/Max/MinSpan
				// properties change it.
				double xAxisMaxValue = 1;
				double xAxisMinValue = 0;
				double yAxisMaxValue = 1;
				double yAxisMinValue = 0;
				if (!double.IsNaN(XAxisMinValue)) xAxisMinValue = XAxisMinValue;
				if (!double.IsNaN(XAxisMaxValue)) xAxisMaxValue = XAxisMaxValue;
				if (!double.IsNaN(YAxisMinValue)) yAxisMinValue = YAxisMinValue;
				if (!double.IsNaN(YAxisMaxValue)) yAxisMaxValue = YAxisMaxValue;
				if (!double.IsNaN(YAxisMinSpan) && yAxisMinValue + YAxisMinSpan > yAxisMaxValue)
				{
					yAxisMaxValue = yAxisMinValue + YAxisMinSpan;
				}
				if (!double.IsNaN(XAxisMinSpan) && xAxisMinValue + XAxisMinSpan > xAxisMaxValue)
				{
					xAxisMaxValue = xAxisMinValue + XAxisMinSpan;
				}

				DrawXAxis(drawingContext, pen, plotArea.Bottom, plotArea, xAxisMinValue, xAxisMaxValue, XAxisInterval);
				DrawYAxis(drawingContext, pen, plotArea.Left, plotArea, yAxisMinValue, yAxisMaxValue, YAxisInterval);
			}
		}

		private void DrawXAxis(DrawingContext drawingContext, Pen pen, double axisPosition, Rect plotArea, double min, double max, double interval)
		{
			FormattedText formattedText;

			// Ticks closer than this many pixels are spread out below.
			double minDistanceBetweenTicks = 50;
			//draw x axis label
			formattedText = new FormattedText(XAxisLabel, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, FontSize, Foreground);
			// The label is centred under the plot area, with its bottom at the control's bottom
			// edge.
			drawingContext.DrawText(formattedText, new Point(plotArea.Left + (plotArea.Width - formattedText.Width) / 2, this.ActualHeight - formattedText.Height));

			//draw ticks
			double numOfIntervals = (max - min) / interval;
			// For example, range 0..10 with interval 2 across 400 px gives 5 intervals of 80 px.
			double axisIntervalPix = plotArea.Width / numOfIntervals;
			double axisInterval = (max - min) / numOfIntervals;
			if (axisIntervalPix < minDistanceBetweenTicks)
			{
				// Widens both the pixel and value steps by the same factor and truncates the
				// count. For example, range 0..100, interval 1 and width 400 give 4 px steps. The
				// factor is 1 + 50/4 = 13.5, so the steps become 54 px and 13.5 units, with
				// (int)(100/13.5) = 7 intervals.
				double factor = 1 + minDistanceBetweenTicks / axisIntervalPix;
				axisIntervalPix *= factor;
				axisInterval *= factor;
				numOfIntervals = (int)(numOfIntervals / factor);
			}

			// The +1 draws a tick at both ends. Seven intervals give eight ticks.
			for (int loop = 0; loop < numOfIntervals + 1; loop++)
			{
				//draw ticks
				double x = plotArea.Left + axisIntervalPix * loop;
				// Each tick hangs 5 px below the axis, and its value is centred on it 10 px below.
				drawingContext.DrawLine(pen, new Point(x, axisPosition), new Point(x, axisPosition + 5));
				if (ShowXAxisValues)
				{
					formattedText = new FormattedText((min + axisInterval * loop).ToString(XAxisTextFormat), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
							typeface, FontSize, Foreground);
					drawingContext.DrawText(formattedText, new Point(x - formattedText.Width / 2, axisPosition + 10));
				}
			}

		}

		private void DrawYAxis(DrawingContext drawingContext, Pen pen, double axisPosition, Rect plotArea, double min, double max, double interval)
		{
			//draw label
			FormattedText formattedText = new FormattedText(YAxisLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
			// Rotating by -90 maps a drawing point (u, v) to the screen point (v, -u), and text
			// then runs upward. The point below places the text at x = 0, vertically centred on
			// the plot area.
			drawingContext.PushTransform(new RotateTransform(-90));
			drawingContext.DrawText(formattedText, new Point(-(plotArea.Bottom - (plotArea.Height - formattedText.Width) / 2), 0));
			// Pop removes the rotation so later drawing is unrotated.
			drawingContext.Pop();

			//draw centre line
			drawingContext.DrawLine(pen, new Point(axisPosition, plotArea.Top + plotArea.Height / 2), new Point(plotArea.Right, plotArea.Top + plotArea.Height / 2));
		}
	}
}
