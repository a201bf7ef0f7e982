/*
 * Draws a 2D line chart of up to three series that share one horizontal value, painting directly
 * in OnRender. The control watches a bound ObservableCollection of xyz points. On each change it
 * copies the whole collection into the points array and invalidates the visual, so every render
 * works from that copy. DrawGraph finds the horizontal range and the combined vertical range of
 * the shown series. It has DrawAxis draw titles, labels, ticks and gridlines for both axes, then
 * joins consecutive points of each shown series with straight lines. The appearance properties are
 * registered with AffectsRender, so setting any of them causes a redraw.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace CustomControl
{
    /// <summary>
    /// Lays out a fixed graph box inside the control: 70 pixels of left margin for Y labels, 50 at
    /// the bottom for X labels, and 10 on the top and right. The box size is clamped to zero rather
    /// than going negative on a small control.
    /// </summary>
    public class LineGraph3s : Control
    {
        #region fields and structs

        /// <summary>
        /// One sample: n places it horizontally, and x, y and z are the vertical values of series
        /// 1, 2 and 3, drawn in LineColour, green and blue.
        /// </summary>
        public struct xyz
        {
            public double n;
            public double x;
            public double y;
            public double z;

            public xyz(
              double N,
              double X,
              double Y,
              double Z)
            {
                n = N;
                x = X;
                y = Y;
                z = Z;
            }
        }

        /// <summary>
        /// Copy of ItemsSource taken on each collection change, and null when ItemsSource is null.
        /// DrawGraph treats null like an empty collection and draws default 0 to 1 axes.
        /// </summary>
        xyz[] points = null;
        /// <summary>
        /// Rebuilt from the font properties at the start of every DrawGraph call and read by
        /// DrawAxis, so DrawAxis has to run after DrawGraph has set it.
        /// </summary>
        Typeface typeface;

        #endregion

        #region C'tor

        public LineGraph3s()
        {
            // Lines and labels that fall outside the control, for instance after the box size is
            // clamped to zero, are cut off at the control's edges.
            this.ClipToBounds = true;

            // Replacing the null default runs OnValueChanged, which subscribes to this collection,
            // so items added to it later redraw the graph.
            ItemsSource = new ObservableCollection<xyz>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Registered with plain PropertyMetadata and no AffectsRender flag; redraws after a new
        /// collection is assigned come from OnValueChanged, through the change handler's
        /// InvalidateVisual.
        /// </summary>
        [Description("Data points")]
        [Category("Features")]
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<xyz>), typeof(LineGraph3s), new PropertyMetadata(null, OnValueChanged));
        public ObservableCollection<xyz> ItemsSource
        {
            get { return (ObservableCollection<xyz>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Brush for series 1 only; series 2 and 3 are always green and blue.
        /// </summary>
        public static readonly DependencyProperty LineColourProperty = DependencyProperty.Register("LineColour", typeof(Brush), typeof(LineGraph3s), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Red), FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Set colour of line")]
        [Category("Features")]
        public Brush LineColour
        {
            get { return (Brush)GetValue(LineColourProperty); }
            set { SetValue(LineColourProperty, value); }
        }

        public static readonly DependencyProperty XAxisLabelProperty = DependencyProperty.Register("XAxisLabel", typeof(string), typeof(LineGraph3s), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("X axis lable")]
        [Category("Features")]
        public string XAxisLabel
        {
            get { return (string)GetValue(XAxisLabelProperty); }
            set { SetValue(XAxisLabelProperty, value); }
        }

        public static readonly DependencyProperty YAxisLabelProperty = DependencyProperty.Register("YAxisLabel", typeof(string), typeof(LineGraph3s), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Y axis lable")]
        [Category("Features")]
        public string YAxisLabel
        {
            get { return (string)GetValue(YAxisLabelProperty); }
            set { SetValue(YAxisLabelProperty, value); }
        }

        /// <summary>
        /// Format string passed to double.ToString for each X tick label; the default "0" shows
        /// values rounded to whole numbers.
        /// </summary>
        public static readonly DependencyProperty XAxisTextFormatProperty = DependencyProperty.Register("XAxisTextFormat", typeof(string), typeof(LineGraph3s), new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Format of X axis lable")]
        [Category("Features")]
        public string XAxisTextFormat
        {
            get { return (string)GetValue(XAxisTextFormatProperty); }
            set { SetValue(XAxisTextFormatProperty, value); }
        }

        public static readonly DependencyProperty YAxisTextFormatProperty = DependencyProperty.Register("YAxisTextFormat", typeof(string), typeof(LineGraph3s), new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Format of Y axis lable")]
        [Category("Features")]
        public string YAxisTextFormat
        {
            get { return (string)GetValue(YAxisTextFormatProperty); }
            set { SetValue(YAxisTextFormatProperty, value); }
        }

        /// <summary>
        /// Value distance between Y ticks before DrawAxis thins them out; DrawAxis divides the
        /// value range by it to get the step count.
        /// </summary>
        public static readonly DependencyProperty YAxisIntervalProperty = DependencyProperty.Register("YAxisInterval", typeof(double), typeof(LineGraph3s), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Y axis interval")]
        [Category("Features")]
        public double YAxisInterval
        {
            get { return (double)GetValue(YAxisIntervalProperty); }
            set { SetValue(YAxisIntervalProperty, value); }
        }

        public static readonly DependencyProperty XAxisIntervalProperty = DependencyProperty.Register("XAxisInterval", typeof(double), typeof(LineGraph3s), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("X axis interval")]
        [Category("Features")]
        public double XAxisInterval
        {
            get { return (double)GetValue(XAxisIntervalProperty); }
            set { SetValue(XAxisIntervalProperty, value); }
        }

        /// <summary>
        /// Smallest vertical range DrawGraph allows. With the default 1, series that all sit at 5
        /// get an axis from 5 to 6 and run along the bottom of the box.
        /// </summary>
        public static readonly DependencyProperty YAxisMinSpanProperty = DependencyProperty.Register("YAxisMinSpan", typeof(double), typeof(LineGraph3s), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Y axis minimum span")]
        [Category("Features")]
        public double YAxisMinSpan
        {
            get { return (double)GetValue(YAxisMinSpanProperty); }
            set { SetValue(YAxisMinSpanProperty, value); }
        }

        public static readonly DependencyProperty ShowL1Property = DependencyProperty.Register("ShowL1", typeof(bool), typeof(LineGraph3s), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Show series 1")]
        [Category("Features")]
        public bool ShowL1
        {
            get { return (bool)GetValue(ShowL1Property); }
            set { SetValue(ShowL1Property, value); }
        }

        public static readonly DependencyProperty ShowL2Property = DependencyProperty.Register("ShowL2", typeof(bool), typeof(LineGraph3s), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Show series 2")]
        [Category("Features")]
        public bool ShowL2
        {
            get { return (bool)GetValue(ShowL2Property); }
            set { SetValue(ShowL2Property, value); }
        }

        public static readonly DependencyProperty ShowL3Property = DependencyProperty.Register("ShowL3", typeof(bool), typeof(LineGraph3s), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        [Description("Show series 3")]
        [Category("Features")]
        public bool ShowL3
        {
            get { return (bool)GetValue(ShowL3Property); }
            set { SetValue(ShowL3Property, value); }
        }
        #endregion properties

        #region Methods
        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one and
        /// takes a snapshot of the new one, since no collection event fires for items already in it.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The control
            LineGraph3s control = d as LineGraph3s;

            // Unsubscribe from the old value
            if (e.OldValue != null)
            {
                ((INotifyCollectionChanged)e.OldValue).CollectionChanged -= control.ItemsSource_CollectionChanged;
            }

            // Subscribe to the new value
            if (e.NewValue != null)
            {
                ((INotifyCollectionChanged)e.NewValue).CollectionChanged += control.ItemsSource_CollectionChanged;
                // Passing null event args works here because the handler reads only the sender.
                control.ItemsSource_CollectionChanged(e.NewValue, null);
            }
            else
            {
                // With no collection, the next render falls back to empty 0 to 1 axes.
                control.points = null;
                control.InvalidateVisual();
            }

        }

        /// <summary>
        /// Copies the whole collection on every add, remove, replace or reset instead of applying
        /// the single change. The renderer therefore only ever reads the points array, never the
        /// live collection.
        /// </summary>
        void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<xyz> collection = sender as ObservableCollection<xyz>;
            points = collection.ToArray();
            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Draw the graph
            DrawGraph(drawingContext);
        }

        /// <summary>
        /// Draws both axes and then one polyline per shown series: LineColour (red by default) for
        /// x, green for y, blue for z.
        /// </summary>
        public void DrawGraph(DrawingContext drawingContext)
        {
            // range of n, the horizontal value
            double maxN = double.MinValue;
            double minN = double.MaxValue;
            // range of the shown series, the vertical values
            double maxSeries = double.MinValue;
            double minSeries = double.MaxValue;
            // position of the graph box
            Point graphBoxPosition = new Point(70, 50);
            // Example: a 400 by 300 control gives a 320 by 240 box. Its left edge is at 70, its
            // bottom edge at y = 250 (300 - 50), and its top at y = 10.
            double width = this.ActualWidth - graphBoxPosition.X - 10;
            double height = this.ActualHeight - graphBoxPosition.Y - 10;
            if (height < 0)
            {
                height = 0;
            }
            if (width < 0)
            {
                width = 0;
            }

            // width and height of the graph box
            Size graphBoxArea = new Size(width, height);

            // Create typeface to display text on
            typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            // A single point still sets the ranges and draws the axes, but the line loops start at
            // index 1, so no segment is drawn.
            if (points != null && points.Length > 0)
            {
                // Work out minimum and maximum values
                for (int i = 0; i < points.Length; i++)
                {
                    // minN and maxN span the shared horizontal value n across all points, whether
                    // a series is shown or not.
                    if (points[i].n > maxN)
                        maxN = points[i].n;
                    if (points[i].n < minN)
                        minN = points[i].n;
                    // maxSeries and minSeries are the vertical range. Only shown series take
                    // part in it, so hiding one rescales the rest.
                    if (ShowL1)
                    {
                        if (points[i].x > maxSeries) maxSeries = points[i].x;
                        if (points[i].x < minSeries) minSeries = points[i].x;
                    }
                    if (ShowL2)
                    {
                        if (points[i].y > maxSeries) maxSeries = points[i].y;
                        if (points[i].y < minSeries) minSeries = points[i].y;
                    }
                    if (ShowL3)
                    {
                        if (points[i].z > maxSeries) maxSeries = points[i].z;
                        if (points[i].z < minSeries) minSeries = points[i].z;
                    }
                }
                // Widens the vertical range to at least YAxisMinSpan, so a flat or nearly flat
                // series still has a span to divide by. With all series hidden, minSeries stays
                // at double.MaxValue and maxSeries at double.MinValue.
                if (minSeries + YAxisMinSpan > maxSeries)
                {
                    maxSeries = minSeries + YAxisMinSpan;
                }


                // Unlike the vertical range, the horizontal range is not widened, so the ends of
                // the X axis are exactly the smallest and largest n.
                DrawAxis(drawingContext, graphBoxPosition, graphBoxArea, minN, maxN, XAxisInterval, XAxisTextFormat, true);
                DrawAxis(drawingContext, graphBoxPosition, graphBoxArea, minSeries, maxSeries, YAxisInterval, YAxisTextFormat, false);

                // Calculate the scale for the x and y axis
                double xAxisScale = (graphBoxArea.Width / (maxN - minN));
                double yAxisScale = (graphBoxArea.Height / (maxSeries - minSeries));

                // Set up variables for drawing the points
                Point start=new Point();
                Point end=new Point();
                System.Windows.Media.Pen myPen = new System.Windows.Media.Pen();

                if (ShowL1)
                {
                    myPen.Brush = LineColour;
                    myPen.Thickness = 2;
                    start.X = ((points[0].n - minN) * xAxisScale) + graphBoxPosition.X;
                    // Screen Y grows downward, so the value offset is subtracted from the box
                    // bottom at ActualHeight - 50. minSeries sits on the bottom edge and maxSeries
                    // on the top edge, 10 pixels below the control's top.
                    start.Y = this.ActualHeight - graphBoxPosition.Y - ((points[0].x - minSeries) * yAxisScale);
                    // Draw line for each data point
                    for (int i = 1; i < points.Length; i++)
                    {
                        end.X = ((points[i].n - minN) * xAxisScale) + graphBoxPosition.X;
                        end.Y = this.ActualHeight - graphBoxPosition.Y - ((points[i].x - minSeries) * yAxisScale);

                        drawingContext.DrawLine(myPen, start, end);
                        // Each segment's end becomes the next start, so the segments form one
                        // polyline in collection order, not sorted by n.
                        start = end;
                    }
                }

                if (ShowL2)
                {
                    myPen = new System.Windows.Media.Pen();
                    myPen.Thickness = 2;
                    myPen.Brush = new SolidColorBrush(Colors.Green);
                    start.X = ((points[0].n - minN) * xAxisScale) + graphBoxPosition.X;
                    start.Y = this.ActualHeight - graphBoxPosition.Y - ((points[0].y - minSeries) * yAxisScale);
                    // Draw line for each data point
                    for (int i = 1; i < points.Length; i++)
                    {
                        end.X = ((points[i].n - minN) * xAxisScale) + graphBoxPosition.X;
                        end.Y = this.ActualHeight - graphBoxPosition.Y - ((points[i].y - minSeries) * yAxisScale);

                        drawingContext.DrawLine(myPen, start, end);
                        start = end;
                    }
                }

                if (ShowL3)
                {
                    myPen = new System.Windows.Media.Pen();
                    myPen.Thickness = 2;
                    myPen.Brush = new SolidColorBrush(Colors.Blue);
                    start.X = ((points[0].n - minN) * xAxisScale) + graphBoxPosition.X;
                    start.Y = this.ActualHeight - graphBoxPosition.Y - ((points[0].z - minSeries) * yAxisScale);
                    // Draw line for each data point
                    for (int i = 1; i < points.Length; i++)
                    {
                        end.X = ((points[i].n - minN) * xAxisScale) + graphBoxPosition.X;
                        end.Y = this.ActualHeight - graphBoxPosition.Y - ((points[i].z - minSeries) * yAxisScale);

                        drawingContext.DrawLine(myPen, start, end);
                        start = end;
                    }
                }

            }
            else
            {
                // With no data both axes span 0 to 1. At the default interval of 1, each axis
                // shows ticks 0 and 1 at its ends when the box side is at least 50 pixels. Below
                // that, thinning leaves only 0.
                DrawAxis(drawingContext, graphBoxPosition, graphBoxArea, 0, 1, XAxisInterval, XAxisTextFormat, true);
                DrawAxis(drawingContext, graphBoxPosition, graphBoxArea, 0, 1, YAxisInterval, YAxisTextFormat, false);
            }
        }

        /// <summary>
        /// Draws one axis: its title, then at each step a label with a short tick mark for X, or a
        /// label with a gridline across the box for Y. position is a Point struct passed by value,
        /// so the change to its Y below does not alter the caller's value.
        /// </summary>
        void DrawAxis(DrawingContext drawingContext, Point position, Size graphArea, double min, double max, double interval, String format, bool xAxis)
        {
            // Set up a drawing pen
            System.Windows.Media.Pen myPen = new System.Windows.Media.Pen();
            myPen.Brush = new SolidColorBrush(Colors.DarkGray);
            myPen.Thickness = 1;

            // Turns the 50-pixel bottom margin into the screen Y of the box bottom, the baseline
            // both axes measure from.
            position.Y = this.ActualHeight - position.Y;

            System.Windows.Media.FormattedText formattedText;
            double size;
            // Smallest pixel gap allowed between neighbouring ticks; steps that are denser than
            // this are thinned below.
            double min_space = 50;

            //Set up axis
            if (xAxis)
            {
                size = graphArea.Width;
                // Add axis label
                formattedText = new FormattedText(
                           XAxisLabel,
                           System.Globalization.CultureInfo.CurrentCulture,
                           System.Windows.FlowDirection.LeftToRight,
                           typeface,
                           this.FontSize, this.Foreground);
                // Centres the title on the whole control width rather than on the box, and sits it
                // on the control's bottom edge.
                drawingContext.DrawText(formattedText, new Point((this.ActualWidth - formattedText.Width) / 2, this.ActualHeight - formattedText.Height));
            }
            else
            {
                size = graphArea.Height;
                // Add axis label
                formattedText = new FormattedText(
                          YAxisLabel,
                          System.Globalization.CultureInfo.CurrentCulture,
                          System.Windows.FlowDirection.LeftToRight,
                          typeface,
                          this.FontSize, this.Foreground);
                // Rotating by -90 degrees about the origin maps the point (-(H + w) / 2, 0) to (0,
                // (H + w) / 2). The title therefore reads bottom to top along the left edge,
                // centred on the control height H.
                drawingContext.PushTransform(new RotateTransform(-90));
                drawingContext.DrawText(formattedText, new Point(-(this.ActualHeight + formattedText.Width) / 2, 0));
                // Pop restores the unrotated transform before the tick labels are drawn.
                drawingContext.Pop();
            }

            // steps is the step count in value units, space the pixels per step, and val_space the
            // value per step, which equals interval before thinning.
            double steps = (max - min) / interval;
            double space = size / steps;
            double val_space = (max - min) / steps;
            if (space < min_space)
            {
                // Example: range 0 to 100, interval 1 and a 400-pixel axis give steps 100 and
                // space 4. mul is 1 + 12 = 13, so space becomes 52, val_space 13, and steps
                // (int)(100 / 13) = 7, giving labels 0, 13 … 91. Because mul adds 1 to the
                // truncated ratio, the new gap is above 50; a gap of 25, for instance, becomes 75.
                int mul = 1 + (int)((min_space / space));
                space *= mul;
                val_space *= mul;
                // Truncating here can drop the top of the range, so the last label may lie below
                // max.
                steps = (int)(steps / mul);
            }
            // Add steps to the axis
            for (int i = 0; i < steps + 1; i++)
            {
                // Each label is min + i * val_space, formatted with the axis format string in the
                // current culture.
                formattedText = new FormattedText(
                            ((min + (val_space * i)).ToString(format)),
                            System.Globalization.CultureInfo.CurrentCulture,
                            System.Windows.FlowDirection.LeftToRight,
                            typeface,
                            this.FontSize, this.Foreground);
                if (xAxis)
                {
                    double posx = position.X + (space * i);
                    // Centres the label under its tick; the tick mark runs from 5 to 10 pixels
                    // below the box bottom, and the text starts just beneath it.
                    drawingContext.DrawText(formattedText, new Point(posx - (formattedText.Width / 2), position.Y + 10));
                    drawingContext.DrawLine(myPen, new Point(posx, position.Y + 5), new Point(posx, position.Y + 10));
                }
                else
                {
                    // Y steps climb from the box bottom because screen Y grows downward.
                    double posy = position.Y - (space * i);
                    // Right-aligns the label 15 pixels left of the box and centres it vertically
                    // on its step. The gridline starts 10 pixels left of the box and crosses its
                    // full width.
                    drawingContext.DrawText(formattedText, new Point(position.X - formattedText.Width - 15, posy - (formattedText.Height / 2)));
                    drawingContext.DrawLine(myPen, new Point(position.X - 10, posy), new Point(position.X + graphArea.Width, posy));
                }
            }
        }

        #endregion methods
    }
}
