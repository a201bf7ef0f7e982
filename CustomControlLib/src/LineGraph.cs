/*
 * Draws a line chart of a point collection inside a WPF control, with axis captions, ticks, value
 * labels and grid lines. Assigning ItemsSource subscribes to the collection, and every change
 * copies it into the points array and invalidates the visual. OnRender then calls DrawGraph, which
 * works out the axis ranges, draws the axes through DrawXAxis and DrawYAxis, and maps each point
 * into the plot area. DrawGraph rebuilds the shared typeface field before calling either axis
 * method, and both read it. With SmoothLine set, the mapped pixel points go to BezierSpline for
 * curve control points.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CustomControl
{
    public class LineGraph : Control
    {
        /// <summary>
        /// Snapshot of ItemsSource, retaken on every collection change so rendering walks a fixed
        /// array. It is null after ItemsSource is set to null.
        /// </summary>
        Point[] points;

        /// <summary>
        /// Rebuilt from the font properties at the start of each DrawGraph, and used for every text
        /// the axis methods draw.
        /// </summary>
        Typeface typeface;

        /// <summary>
        /// Each LineGraph gets its own collection in the constructor, so one without a bound
        /// ItemsSource still draws what is added to it.
        /// </summary>
        [Description("Data points")]
        [Category("Features")]
        public static readonly DependencyProperty ItemsSourceProperty =
                DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<Point>), typeof(LineGraph), new PropertyMetadata(null, OnDataChanged));

        public ObservableCollection<Point> ItemsSource
        {
            get { return (ObservableCollection<Point>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// The default leaves 70 px on the left for Y values and the rotated Y caption, and 50 px
        /// below for X ticks, values and caption.
        /// </summary>
        public static readonly DependencyProperty PlotAreaMarginProperty =
                DependencyProperty.Register("PlotAreaMargin", typeof(Thickness), typeof(LineGraph),
                new UIPropertyMetadata(new Thickness(70, 10, 10, 50)));

        [Description("Set the plot area margin")]
        [Category("Features")]
        public Thickness PlotAreaMargin
        {
            get { return (Thickness)GetValue(PlotAreaMarginProperty); }
            set { SetValue(PlotAreaMarginProperty, value); }
        }

        /// <summary>
        /// Only this property and YAxisLabel register PropertyChangedRedraw. The other settings
        /// here have no change callback and take effect when the control next renders.
        /// </summary>
        public static readonly DependencyProperty InvertYAxisProperty =
                DependencyProperty.Register("InvertYAxis", typeof(bool), typeof(LineGraph),
                new UIPropertyMetadata(false, new PropertyChangedCallback(PropertyChangedRedraw)));

        [Description("Invert Y axis")]
        [Category("Features")]
        public bool InvertYAxis
        {
            get { return (bool)GetValue(InvertYAxisProperty); }
            set { SetValue(InvertYAxisProperty, value); }
        }

        /// <summary>
        /// The default brush is a single instance held in the metadata, shared by every LineGraph
        /// that does not set its own.
        /// </summary>
        public static readonly DependencyProperty LineColourProperty =
                DependencyProperty.Register("LineColour", typeof(Brush), typeof(LineGraph),
                new UIPropertyMetadata(new SolidColorBrush(Colors.Red)));

        [Description("Set colour of line")]
        [Category("Features")]
        public Brush LineColour
        {
            get { return (Brush)GetValue(LineColourProperty); }
            set { SetValue(LineColourProperty, value); }
        }

        public static readonly DependencyProperty XAxisLabelProperty =
                DependencyProperty.Register("XAxisLabel", typeof(string), typeof(LineGraph),
                new UIPropertyMetadata(""));

        [Description("X axis lable")]
        [Category("Features")]
        public string XAxisLabel
        {
            get { return (string)GetValue(XAxisLabelProperty); }
            set { SetValue(XAxisLabelProperty, value); }
        }

        public static readonly DependencyProperty YAxisLabelProperty =
                DependencyProperty.Register("YAxisLabel", typeof(string), typeof(LineGraph),
                new UIPropertyMetadata("", new PropertyChangedCallback(PropertyChangedRedraw)));

        [Description("Y axis lable")]
        [Category("Features")]
        public string YAxisLabel
        {
            get { return (string)GetValue(YAxisLabelProperty); }
            set { SetValue(YAxisLabelProperty, value); }
        }

        /// <summary>
        /// Passed to double.ToString for each X tick value, so standard and custom numeric formats
        /// both work; "0" rounds to whole numbers.
        /// </summary>
        public static readonly DependencyProperty XAxisTextFormatProperty =
                DependencyProperty.Register("XAxisTextFormat", typeof(string), typeof(LineGraph),
                new UIPropertyMetadata("0"));

        [Description("Format of X axis lable")]
        [Category("Features")]
        public string XAxisTextFormat
        {
            get { return (string)GetValue(XAxisTextFormatProperty); }
            set { SetValue(XAxisTextFormatProperty, value); }
        }

        public static readonly DependencyProperty ShowXAxisValuesProperty =
                DependencyProperty.Register("ShowXAxisValues", typeof(bool), typeof(LineGraph),
                new UIPropertyMetadata(true));

        [Description("Show X axis values")]
        [Category("Features")]
        public bool ShowXAxisValues
        {
            get { return (bool)GetValue(ShowXAxisValuesProperty); }
            set { SetValue(ShowXAxisValuesProperty, value); }
        }

        public static readonly DependencyProperty YAxisTextFormatProperty =
                DependencyProperty.Register("YAxisTextFormat", typeof(string), typeof(LineGraph),
                new UIPropertyMetadata("0"));

        [Description("Format of Y axis lable")]
        [Category("Features")]
        public string YAxisTextFormat
        {
            get { return (string)GetValue(YAxisTextFormatProperty); }
            set { SetValue(YAxisTextFormatProperty, value); }
        }

        /// <summary>
        /// NaN means no interval: DrawYAxis then starts from 100 divisions and thins them to
        /// respect YAxisLabelSpacing.
        /// </summary>
        public static readonly DependencyProperty YAxisIntervalProperty =
                DependencyProperty.Register("YAxisInterval", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("Y axis interval")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double YAxisInterval
        {
            get { return (double)GetValue(YAxisIntervalProperty); }
            set { SetValue(YAxisIntervalProperty, value); }
        }

        /// <summary>
        /// Minimum pixel gap between Y ticks; closer ticks are merged by an integer factor in
        /// DrawYAxis.
        /// </summary>
        public static readonly DependencyProperty YAxisLabelSpacingProperty =
                DependencyProperty.Register("YAxisLabelSpacing", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(50.0));

        [Description("Y axis label spacing")]
        [Category("Features")]
        public double YAxisLabelSpacing
        {
            get { return (double)GetValue(YAxisLabelSpacingProperty); }
            set { SetValue(YAxisLabelSpacingProperty, value); }
        }

        /// <summary>
        /// Data units per X tick. NaN falls back to 100 divisions, as on the Y axis.
        /// </summary>
        public static readonly DependencyProperty XAxisIntervalProperty =
                DependencyProperty.Register("XAxisInterval", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(1.0));

        [Description("X axis interval")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double XAxisInterval
        {
            get { return (double)GetValue(XAxisIntervalProperty); }
            set { SetValue(XAxisIntervalProperty, value); }
        }

        /// <summary>
        /// When set, the Y range is widened upwards so that maxY is at least minY plus this span; a
        /// larger range is never narrowed. XAxisMinSpan does the same for X.
        /// </summary>
        public static readonly DependencyProperty YAxisMinSpanProperty =
                DependencyProperty.Register("YAxisMinSpan", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("Y axis minimum span")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double YAxisMinSpan
        {
            get { return (double)GetValue(YAxisMinSpanProperty); }
            set { SetValue(YAxisMinSpanProperty, value); }
        }

        public static readonly DependencyProperty XAxisMinSpanProperty =
                DependencyProperty.Register("XAxisMinSpan", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("X axis minimum span")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double XAxisMinSpan
        {
            get { return (double)GetValue(XAxisMinSpanProperty); }
            set { SetValue(XAxisMinSpanProperty, value); }
        }

        /// <summary>
        /// NaN lets the bound follow the data, or 0 to 1 with no data; a number replaces the
        /// computed bound. The other three limit properties behave alike.
        /// </summary>
        public static readonly DependencyProperty XAxisMinValueProperty =
                DependencyProperty.Register("XAxisMinValue", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("X axis minimum value")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double XAxisMinValue
        {
            get { return (double)GetValue(XAxisMinValueProperty); }
            set { SetValue(XAxisMinValueProperty, value); }
        }

        public static readonly DependencyProperty XAxisMaxValueProperty =
                DependencyProperty.Register("XAxisMaxValue", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("X axis maximum value")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double XAxisMaxValue
        {
            get { return (double)GetValue(XAxisMaxValueProperty); }
            set { SetValue(XAxisMaxValueProperty, value); }
        }

        public static readonly DependencyProperty YAxisMinValueProperty =
                DependencyProperty.Register("YAxisMinValue", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("Y axis minimum value")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double YAxisMinValue
        {
            get { return (double)GetValue(YAxisMinValueProperty); }
            set { SetValue(YAxisMinValueProperty, value); }
        }

        public static readonly DependencyProperty YAxisMaxValueProperty =
                DependencyProperty.Register("YAxisMaxValue", typeof(double), typeof(LineGraph),
                new UIPropertyMetadata(Double.NaN));

        [Description("Y axis maximum value")]
        [Category("Features")]
        [TypeConverterAttribute(typeof(LengthConverter))]
        public double YAxisMaxValue
        {
            get { return (double)GetValue(YAxisMaxValueProperty); }
            set { SetValue(YAxisMaxValueProperty, value); }
        }

        public static readonly DependencyProperty ShowPointsProperty =
                DependencyProperty.Register("ShowPoints", typeof(bool), typeof(LineGraph),
                new UIPropertyMetadata(false));

        [Description("Show points")]
        [Category("Features")]
        public bool ShowPoints
        {
            get { return (bool)GetValue(ShowPointsProperty); }
            set { SetValue(ShowPointsProperty, value); }
        }

        public static readonly DependencyProperty SmoothLineProperty =
                DependencyProperty.Register("SmoothLine", typeof(bool), typeof(LineGraph),
                new UIPropertyMetadata(false));

        [Description("Smooth Line")]
        [Category("Features")]
        public bool SmoothLine
        {
            get { return (bool)GetValue(SmoothLineProperty); }
            set { SetValue(SmoothLineProperty, value); }
        }

        public static readonly DependencyProperty ShowYaxisProperty =
                DependencyProperty.Register("ShowYaxis", typeof(bool), typeof(LineGraph),
                new UIPropertyMetadata(true));

        [Description("Show Y axis")]
        [Category("Features")]
        public bool ShowYaxis
        {
            get { return (bool)GetValue(ShowYaxisProperty); }
            set { SetValue(ShowYaxisProperty, value); }
        }

        public static readonly DependencyProperty ShowXaxisProperty =
                DependencyProperty.Register("ShowXaxis", typeof(bool), typeof(LineGraph),
                new UIPropertyMetadata(true));

        [Description("Show X axis")]
        [Category("Features")]
        public bool ShowXaxis
        {
            get { return (bool)GetValue(ShowXaxisProperty); }
            set 
            { 
                SetValue(ShowXaxisProperty, value);
            }
        }

        /// <summary>
        /// Only schedules a new OnRender; it does not touch points.
        /// </summary>
        static void PropertyChangedRedraw(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            (d as LineGraph).InvalidateVisual();
        }

        /// <summary>
        /// Moves the collection subscription from the old value to the new one, then builds the
        /// snapshot at once.
        /// </summary>
        private static void OnDataChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            LineGraph sender = d as LineGraph;

            // Unsubscribing first stops a replaced collection from still redrawing this control.
            if (e.OldValue != null)
                (e.OldValue as INotifyCollectionChanged).CollectionChanged -=
                        new NotifyCollectionChangedEventHandler(sender.ItemsSource_CollectionChanged);

            if (e.NewValue != null)
            {
                ObservableCollection<Point> observable = (ObservableCollection<Point>)e.NewValue;
                observable.CollectionChanged += new NotifyCollectionChangedEventHandler(sender.ItemsSource_CollectionChanged);
                // The handler never reads its event args, so passing null only builds the first
                // snapshot and redraws.
                sender.ItemsSource_CollectionChanged(observable, null);
            }
            else
            {
                // With no collection there is nothing to plot, so DrawGraph takes its no-data
                // branch.
                sender.points = null;
                sender.InvalidateVisual();
            }
        }

        /// <summary>
        /// Runs for any kind of change, whether add, remove, replace or reset, and always recopies
        /// the whole collection instead of applying the single change.
        /// </summary>
        private void ItemsSource_CollectionChanged(object sender,
                NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<Point> dataCollection = sender as ObservableCollection<Point>;
            points = dataCollection.ToArray<Point>();
            InvalidateVisual();
        }

        public LineGraph()
        {
            // Clipping keeps grid lines, labels or points that fall past an edge from spilling
            // into neighbouring elements.
            ClipToBounds = true;

            // Setting it here runs OnDataChanged, which subscribes and leaves points as an empty
            // array, so the first render takes the no-data branch.
            ItemsSource = new ObservableCollection<Point>();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            DrawGraph(drawingContext);
        }

        /// <summary>
        /// Lays out the plot area, picks the axis ranges, draws the axes and then the data over
        /// them. With the default margin, a 400 x 300 control gets a plot area at (70, 10) sized
        /// 320 x 240.
        /// </summary>
        public void DrawGraph(DrawingContext drawingContext)
        {
            // Calculate the plot area
            double width = ActualWidth - PlotAreaMargin.Left - PlotAreaMargin.Right;
            double height = ActualHeight - PlotAreaMargin.Top - PlotAreaMargin.Bottom;
            double leftPosition = PlotAreaMargin.Left;
            double topPosition = PlotAreaMargin.Top;

            // A control smaller than its margins gets a zero-size plot area, because Rect rejects
            // a negative size.
            if (height < 0)
                height = 0;

            if (width < 0)
                width = 0;

            Rect plotArea = new Rect(leftPosition, topPosition, width, height);

            // Get the reference typefaces
            typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            // Prepar the pen for the Axes
            Pen axesPen = new Pen();
            
            axesPen.Brush = new SolidColorBrush(Colors.DarkGray);
            axesPen.Thickness = 1.0;

            if (points != null && points.Length > 0)
            {
                // The bounds start at opposite extremes so that the first point sets all four.
                double maxX = double.MinValue;
                double minX = double.MaxValue;

                double maxY = double.MinValue;
                double minY = double.MaxValue;

                for (int i = 0; i < points.Length; ++i)
                {
                    if (points[i].X > maxX)
                        maxX = points[i].X;

                    if (points[i].X < minX)
                        minX = points[i].X;

                    if (points[i].Y > maxY)
                        maxY = points[i].Y;

                    if (points[i].Y < minY)
                        minY = points[i].Y;
                }

                // Explicit limits replace the data bounds. Points outside them still map outside
                // the plot area and are clipped only at the control's edge.
                if (!double.IsNaN(XAxisMinValue))
                    minX = XAxisMinValue;

                if (!double.IsNaN(XAxisMaxValue))
                    maxX = XAxisMaxValue;

                if (!double.IsNaN(YAxisMinValue))
                    minY = YAxisMinValue;

                if (!double.IsNaN(YAxisMaxValue))
                    maxY = YAxisMaxValue;

                double minSpan;

                // The minimum span only raises the max: data Y from 2 to 3 with YAxisMinSpan 10
                // gives 2 to 12.
                if (!double.IsNaN(YAxisMinSpan))
                {
                    minSpan = YAxisMinSpan;

                    if (minY + minSpan > maxY)
                        maxY = minY + minSpan;
                }

                if (!double.IsNaN(XAxisMinSpan))
                {
                    minSpan = XAxisMinSpan;

                    if (minX + minSpan > maxX)
                        maxX = minX + minSpan;
                }

                // Equal bounds, such as every Y being 5, would make the scale below divide by
                // zero; the widening turns this into 5 to 5.001.
                if (minY == maxY)
                    maxY = minY + 0.001;

                if (minX == maxX)
                    maxX = minX + 0.001;

                // The axes go first so that the data line is painted over the grid lines.
                if (ShowXaxis)
                    DrawXAxis(drawingContext, axesPen, plotArea.Bottom, plotArea,
                            minX, maxX, XAxisInterval);

                if (ShowYaxis)
                    DrawYAxis(drawingContext, axesPen, plotArea.Left, plotArea,
                            minY, maxY, YAxisInterval);

                // Pixels per data unit; X from 0 to 10 across 320 px gives 32.
                double xscale = plotArea.Width / (maxX - minX);
                double yscale = plotArea.Height / (maxY - minY);

                Pen linePen = new Pen();
                linePen.Brush = LineColour;
                linePen.Thickness = 2.0;

                Point[] graphPoints = new Point[points.Length];

                for (int i = 0; i < points.Length; ++i)
                {
                    // With the plot area above, X 5 maps to 70 + 5 × 32 = 230. For Y from 0 to 100
                    // over 240 px, Y 25 maps to 250 - 25 × 2.4 = 190, or to 10 + 60 = 70 when
                    // InvertYAxis is set.
                    graphPoints[i].X = (plotArea.Left) + (points[i].X - minX) * xscale;
                    if(InvertYAxis)
                        graphPoints[i].Y = (plotArea.Top) + (points[i].Y - minY) * yscale;
                    else
                        graphPoints[i].Y = (plotArea.Bottom) - (points[i].Y - minY) * yscale;
                }

                if (graphPoints.Length > 1)
                {
                    //create a path geometry of a new connected lines
                    PathSegmentCollection linelinkCollection = new PathSegmentCollection();

                    if (SmoothLine)
                    {   // Calculate Control Points
                        Point[] firstControlPoints, secondControlPoints;
                        // The spline works in pixel coordinates and returns one control-point pair
                        // per segment, so segment i ends at graphPoints[i + 1]. The figure's start
                        // point supplies graphPoints[0].
                        BezierSpline.GetCurveControlPoints(graphPoints, out firstControlPoints, out secondControlPoints);

                        // Add beziers
                        for (int i = 0; i < firstControlPoints.Length; i++)
                        {
                            linelinkCollection.Add(new BezierSegment(
                                firstControlPoints[i],
                                secondControlPoints[i],
                                graphPoints[i + 1],
                                true));
                        }
                    }
                    else
                    {
                        for (int i = 0; i < graphPoints.Length; i++)
                        {	//use collection of line segments between the collection of points to define the geometry
                            // The loop starts at index 0, where the figure already begins, so the
                            // first segment has zero length.
                            linelinkCollection.Add(new LineSegment(graphPoints[i], true));
                        }
                    }

                    
                    // Open and unfilled, so only the stroke is drawn.
                    PathFigure myPathFigure = new PathFigure(graphPoints[0], linelinkCollection, false);
                    myPathFigure.IsFilled = false;
                    myPathFigure.IsClosed = false;

                    PathGeometry myPathGeometry = new PathGeometry(new PathFigure[] { myPathFigure });

                    drawingContext.DrawGeometry(null, linePen, myPathGeometry);
                }
                else
                {
                    // A single point gives no segment, so it is shown as a small dot in the line
                    // colour.
                    drawingContext.DrawEllipse(LineColour, linePen, graphPoints[0], 0.5, 0.5);
                }

                // Markers of radius 3 are drawn last, so they cover the line.
                if (ShowPoints)
                {
                    for (int i = 0; i < points.Length; ++i)
                        drawingContext.DrawEllipse(LineColour, linePen, graphPoints[i], 3.0, 3.0);
                }
            }
            else
            {
                // Without data the axes still appear over 0 to 1 on both axes unless limits or
                // spans are set, and no line is drawn.
                double max = 1;
                double min = 0;

                double maxY = 1;
                double minY = 0;

                if (!double.IsNaN(XAxisMinValue))
                    min = XAxisMinValue;

                if (!double.IsNaN(XAxisMaxValue))
                    max = XAxisMaxValue;

                if (!double.IsNaN(YAxisMinValue))
                    minY = YAxisMinValue;

                if (!double.IsNaN(YAxisMaxValue))
                    maxY = YAxisMaxValue;

                double minSpan;

                if (!double.IsNaN(YAxisMinSpan))
                {
                    minSpan = YAxisMinSpan;

                    if (minY + minSpan > maxY)
                        maxY = minY + minSpan;
                }

                if (!double.IsNaN(XAxisMinSpan))
                {
                    minSpan = XAxisMinSpan;

                    if (min + minSpan > max)
                        max = min + minSpan;
                }

                if (ShowXaxis)
                    DrawXAxis(drawingContext, axesPen, plotArea.Bottom, plotArea,
                            min, max, XAxisInterval);

                if (ShowYaxis)
                    DrawYAxis(drawingContext, axesPen, plotArea.Left, plotArea,
                            minY, maxY, YAxisInterval);
            }
        }

        /// <summary>
        /// Draws the X caption and the ticks with their values. It draws no horizontal axis line;
        /// the first Y grid line sits on plotArea.Bottom when the Y axis is shown and not inverted.
        /// </summary>
        void DrawXAxis(DrawingContext drawingContext, Pen pen, double axisPosition,
                Rect plotArea, double min, double max, double interval)
        {
            FormattedText text;

            // A fixed minimum gap in pixels between X ticks; unlike the Y axis, no property
            // controls it.
            double minimumSpacing = 50;

            // Draw the label
            text = new FormattedText(XAxisLabel, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, FontSize, Foreground);

            // Centred under the plot area, against the bottom edge of the control.
            drawingContext.DrawText(text, new Point(plotArea.Left +
                (plotArea.Width - text.Width) / 2, ActualHeight - text.Height));

            double count;

            // count is the number of intervals across the range; a NaN interval falls back to 100.
            if (double.IsNaN(interval))
                count = 100.0;
            else
                count = (max - min) / interval;

            double spacing = plotArea.Width / count;
            double labelValue = (max - min) / count;

            // For 320 px from 0 to 10 with interval 1, spacing 32 is below 50, so factor = 1 +
            // 50/32 = 2.5625. Spacing becomes 82, each step is 2.5625 units, and count
            // (int)(10/2.5625) = 3 gives ticks at 70, 152, 234 and 316, labelled 0, 3, 5 and 8.
            // Because the factor is fractional, tick values need not be round numbers.
            if (spacing < minimumSpacing)
            {
                double factor = 1.0 + (minimumSpacing / spacing);

                spacing *= factor;
                labelValue *= factor;

                count = (int)(count / factor);
            }

            // count + 1 ticks include the min end. Each tick hangs 5 px below the axis position,
            // with its value 10 px below.
            for (int i = 0; i < count + 1; ++i)
            {
                double position = plotArea.Left + spacing * i;

                // Draw the line of tick
                drawingContext.DrawLine(pen, new Point(position, axisPosition),
                    new Point(position, axisPosition + 5));

                // Draw the label
                if (ShowXAxisValues == true)
                {
                    text = new FormattedText((min + labelValue * i).ToString(XAxisTextFormat),
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, typeface, FontSize, Foreground);

                    drawingContext.DrawText(text, new Point(position - text.Width / 2,
                        axisPosition + 10));
                }
            }
        }

        /// <summary>
        /// Draws the rotated Y caption, the vertical axis line, and for each tick a grid line
        /// across the plot with its value to the left.
        /// </summary>
        void DrawYAxis(DrawingContext drawingContext, Pen pen, double axisPosition,
                Rect plotArea, double min, double max, double interval)
        {
            // Draw the Y axis
            FormattedText text;

            // Draw the label
            text = new FormattedText(YAxisLabel, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, FontSize, Foreground);

            // Rotate
            drawingContext.PushTransform(new RotateTransform(-90));

            // Under the -90 rotation a point (x, y) lands at (y, -x). The text origin therefore
            // sits at x = 0, y = Bottom - (Height - textWidth)/2, and the text runs upwards,
            // centred on the plot area's height.
            drawingContext.DrawText(text, new Point(-(plotArea.Bottom - (plotArea.Height -
                text.Width) / 2), 0));

            // Pop removes the rotation before the axis line and ticks are drawn.
            drawingContext.Pop();

            // Draw the axis line
            drawingContext.DrawLine(pen, new Point(axisPosition, plotArea.Top),
                    new Point(axisPosition, plotArea.Bottom));

            double count;

            if (double.IsNaN(interval))
                count = 100.0;
            else
                count = (max - min) / interval;

            double spacing = plotArea.Height / count;
            double labelValue = (max - min) / count;

            // At least four intervals are kept, so a coarse interval still gives several ticks.
            if (count < 4.0)
            {
                count = 4.0;
                spacing = plotArea.Height / count;
                labelValue = (max - min) / count;
            }

            // For 240 px from 0 to 100 with no interval, count 100 gives spacing 2.4. The factor
            // is 1 + (int)(50/2.4) = 21, so spacing becomes 50.4 and the step 21. Count 100 / 21 =
            // 4 gives ticks at 0, 21, 42, 63 and 84, so the top of the range may get no tick.
            if (spacing < YAxisLabelSpacing)
            {
                int factor = 1 + (int)(YAxisLabelSpacing / spacing);

                spacing *= factor;
                labelValue *= factor;

                // (int)count and factor are both ints, so this is integer division.
                count = (int)count / factor;
            }

            for (int i = 0; i < count + 1; ++i)
            {
                double position;

                // Ticks run in the same direction as the mapped data: upwards from the bottom
                // normally, and downwards from the top when inverted.
                if (InvertYAxis)
                    position = plotArea.Top + spacing * i;
                else
                    position = plotArea.Bottom - spacing * i;

                // Each line starts 10 px left of the axis as a tick mark and continues across the
                // plot width as a grid line.
                drawingContext.DrawLine(pen,
                    new Point(axisPosition - 10, position),
                    new Point(axisPosition + plotArea.Width, position));

                text = new FormattedText((min + labelValue * i).ToString(YAxisTextFormat),
                        System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, FontSize, Foreground);

                // Right-aligned 15 px left of the axis and centred vertically on its line.
                drawingContext.DrawText(text, new Point(axisPosition - text.Width - 15,
                    position - text.Height / 2));
            }
        }
    }
}
