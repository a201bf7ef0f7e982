/*
 * Draws survey points as dots on a metre grid that can be panned and zoomed, plus a marker for a
 * current position. Each point holds longitude in X and latitude in Y, in degrees. Setting
 * ItemsSource subscribes to the collection, copies it into a private array and fits the view with
 * ZoomExtent; later changes to the collection only re-copy and redraw. The view state is axisMin,
 * the metre offset at the plot area's bottom-left corner, and scale, in pixels per metre. Dragging
 * moves axisMin; the wheel changes GridScale and so newScale, which DrawGraph applies on the next
 * render with a shift that keeps the spot under the cursor fixed. OnRender paints the background
 * and calls DrawGraph, which draws the axes and grid first and then the points.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;

namespace UI.ISA500HydroSurvey
{
    public class Plot : Control
    {
        /// <summary>
        /// The Z of each point is never read; only X as longitude and Y as latitude are used.
        /// </summary>
        [Description("Data points")]
        [Category("Features")]
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(ObservableCollection<Point3D>), typeof(Plot), new PropertyMetadata(null, OnDataChanged));
        public ObservableCollection<Point3D> ItemsSource
        {
            get => (ObservableCollection<Point3D>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Metres per grid cell. Since scale is gridSpacing / GridScale, the default of 5 with a 50
        /// px cell gives 10 pixels per metre. The wheel keeps it between 1 and 50.
        /// </summary>
        public static readonly DependencyProperty GridScaleProperty = DependencyProperty.Register(nameof(GridScale), typeof(double), typeof(Plot), new UIPropertyMetadata(5.0, OnScaleChanged));
        [Description("Set the grid scale")]
        [Category("Features")]
        public double GridScale
        {
            get => (double)GetValue(GridScaleProperty);
            set => SetValue(GridScaleProperty, value);
        }

        /// <summary>
        /// The Y tick labels and rotated Y label are drawn inside the left margin, and the X tick
        /// labels and X label inside the bottom margin.
        /// </summary>
        public static readonly DependencyProperty PlotAreaMarginProperty = DependencyProperty.Register(nameof(PlotAreaMargin), typeof(Thickness), typeof(Plot), new UIPropertyMetadata(new Thickness(70, 10, 10, 50)));
        [Category("Features")]
        [Description("Set the plot area margin")]
        public Thickness PlotAreaMargin
        {
            get => (Thickness)GetValue(PlotAreaMarginProperty);
            set => SetValue(PlotAreaMarginProperty, value);
        }

        /// <summary>
        /// Origin, in degrees, for the metre offsets. If both coordinates are exactly zero, the
        /// first data point is used instead, so (0, 0) itself can't be chosen. There is no change
        /// callback, so a new value appears only at the next render or fit.
        /// </summary>
        public static readonly DependencyProperty dataRefPointProperty = DependencyProperty.Register(nameof(dataRefPoint), typeof(Point), typeof(Plot), new UIPropertyMetadata(new Point(0, 0)));

        [Category("Features")]
        [Description("data referance point")]
        public Point dataRefPoint
        {
            get => (Point)GetValue(dataRefPointProperty);
            set => SetValue(dataRefPointProperty, value);
        }

        /// <summary>
        /// Degrees, like the data. It is drawn only when both coordinates are nonzero and there is
        /// at least one data point. There is no change callback, so setting it does not redraw by
        /// itself.
        /// </summary>
        public static readonly DependencyProperty CurrentPositionProperty = DependencyProperty.Register(nameof(CurrentPosition), typeof(Point), typeof(Plot), new UIPropertyMetadata(new Point(0, 0)));

        [Category("Features")]
        [Description("Current Position")]
        public Point CurrentPosition
        {
            get => (Point)GetValue(CurrentPositionProperty);
            set => SetValue(CurrentPositionProperty, value);
        }

        /// <summary>
        /// Fills and outlines each data dot; the current-position marker stays red whatever this
        /// is.
        /// </summary>
        public static readonly DependencyProperty LineColourProperty = DependencyProperty.Register(nameof(LineColour), typeof(Brush), typeof(Plot), new UIPropertyMetadata(new SolidColorBrush(Colors.Red)));

        [Category("Features")]
        [Description("Set colour of line")]
        public Brush LineColour
        {
            get => (Brush)GetValue(LineColourProperty);
            set => SetValue(LineColourProperty, value);
        }

        public static readonly DependencyProperty XAxisLabelProperty = DependencyProperty.Register(nameof(XAxisLabel), typeof(string), typeof(Plot), new UIPropertyMetadata(""));
        [Description("X axis lable")]
        [Category("Features")]
        public string XAxisLabel
        {
            get => (string)GetValue(XAxisLabelProperty);
            set => SetValue(XAxisLabelProperty, value);
        }

        public static readonly DependencyProperty YAxisLabelProperty = DependencyProperty.Register(nameof(YAxisLabel), typeof(string), typeof(Plot), new UIPropertyMetadata(""));

        [Category("Features")]
        [Description("Y axis lable")]
        public string YAxisLabel
        {
            get => (string)GetValue(YAxisLabelProperty);
            set => SetValue(YAxisLabelProperty, value);
        }


        /// <summary>
        /// Snapshot of ItemsSource taken on each change, so rendering never walks the live
        /// collection; null when ItemsSource is null.
        /// </summary>
        private Point3D[] points;
        private Typeface typeface;
        /// <summary>
        /// Anchor for both panning and cursor-centred zoom: set on mouse down, on each drag step
        /// and on each wheel turn.
        /// </summary>
        private Point lastMousePos;
        /// <summary>
        /// Pixels per metre currently applied to the drawing.
        /// </summary>
        private double scale;
        /// <summary>
        /// Target pixels per metre. When it differs from scale, the next DrawGraph shifts axisMin
        /// around lastMousePos and then copies it into scale.
        /// </summary>
        private double newScale;
        /// <summary>
        /// Metre offsets from the reference point shown at the left and bottom edges of the plot
        /// area.
        /// </summary>
        private Point axisMin;
        /// <summary>
        /// Pixel distance between grid lines, fixed at 50.
        /// </summary>
        private double gridSpacing;

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Plot plot = d as Plot;

            // Unhooks the old collection so its changes no longer redraw this control.
            if (e.OldValue != null)
            {
                ((ObservableCollection<Point3D>)e.OldValue).CollectionChanged -= plot.ItemsSource_CollectionChanged;
            }

            if (e.NewValue != null)
            {
                var observable = (ObservableCollection<Point3D>)e.NewValue;
                observable.CollectionChanged += plot.ItemsSource_CollectionChanged;

                // The event arguments are null here, which the handler tolerates because it never
                // reads them.
                plot.ItemsSource_CollectionChanged(observable, null);
                // Only assigning a new collection refits the view; adding points to the current
                // one keeps the user's pan and zoom.
                plot.ZoomExtent();
            }
            else
            {
                plot.points = null;
                plot.InvalidateVisual();
            }
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var value = sender as ObservableCollection<Point3D>;
            // Copies the whole collection on every change, so the cost grows with its size.
            points = value.ToArray();
            InvalidateVisual();
        }

        private static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Plot plot = d as Plot;
            // Runs for any GridScale change, including ones set from outside, so the zoom shift
            // uses whatever lastMousePos was last recorded.
            plot.newScale = plot.gridSpacing / plot.GridScale;
            plot.InvalidateVisual();


        }

        public Plot()
        {
            // Focusable lets the Focus call in Plot_MouseDown take keyboard focus.
            Focusable = true;
            ClipToBounds = true;

            axisMin.X = 0.0;
            axisMin.Y = 0.0;

            gridSpacing = 50;

            // GridScale still has its default of 5 here, giving 10 pixels per metre. Setting scale
            // to the same value means the first render applies no zoom shift.
            newScale = gridSpacing / GridScale;
            scale = newScale;

            MouseDown += Plot_MouseDown;
            PreviewMouseMove += Plot_MouseMove;
            MouseWheel += Plot_MouseWheel;
            // The first layout gives the size that a fit made while loading did not have.
            SizeChanged += (s, e) => { if (e.PreviousSize.Width == 0 || e.PreviousSize.Height == 0) ZoomExtent(); };

            // The property's default is null, so this assignment runs OnDataChanged, which hooks
            // the collection and calls ZoomExtent on empty data.
            ItemsSource = new ObservableCollection<Point3D>();
        }

        private void Plot_MouseWheel(object sender, MouseWheelEventArgs e)
        {

            // Scrolling up shrinks the metres per cell and so zooms in. For example, GridScale 5
            // to 4 raises the scale from 10 to 12.5 pixels per metre.
            if (e.Delta > 0)
            {
                if (GridScale > 1)
                {
                    GridScale -= 1;
                }
            }
            else
            {
                if (GridScale < 50)
                {
                    GridScale += 1;
                }
            }

            newScale = gridSpacing / GridScale;

            // The cursor position becomes the fixed point of the zoom shift in DrawGraph.
            lastMousePos = e.GetPosition(this);
            InvalidateVisual();
        }

        private void Plot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            lastMousePos = e.GetPosition(this);
        }

        private void Plot_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(this);
                // Dragging right gives a negative X translation, which lowers axisMin.X so the
                // content follows the mouse.
                var translation = lastMousePos - currentPosition;
                lastMousePos = currentPosition;
                // Dividing by scale turns pixels into metres. Y is subtracted because screen Y
                // grows downward while metres north grow upward.
                axisMin.X += translation.X / scale;
                axisMin.Y -= translation.Y / scale;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Fills the whole control so a transparent-looking area still receives mouse events
            // when Background is set.
            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            DrawGraph(drawingContext);
        }

        public void ZoomExtent()
        {
            // With no points, no fit is done and the view is only redrawn.
            if (points != null && points.Length != 0)
            {
                double maxX = double.MinValue;
                double minX = double.MaxValue;
                double maxY = double.MinValue;
                double minY = double.MaxValue;

                double refLon = dataRefPoint.X;
                double refLat = dataRefPoint.Y;

                if (refLon == 0 && refLat == 0)
                {
                    refLon = points[0].X;
                    refLat = points[0].Y;
                }
                // East-west offsets shrink with the cosine of the reference latitude.
                double cosLat = Math.Cos(refLat * (Math.PI / 180));
                for (int i = 0; i < points.Length; i++)
                {
                    // Offsets from the reference point in metres: the degree difference is taken
                    // in radians, passed through asin and multiplied by an earth radius of 6371000
                    // m, and east-west by the cosine of the reference latitude as well. Asin
                    // returns NaN once the difference goes past about 57.3 degrees. This formula
                    // must match the one in DrawGraph, or the fitted extent will not line up with
                    // the plotted points.
                    var Xval = (Math.Asin((points[i].X - refLon) * (Math.PI / 180))) * 6371000 * cosLat;
                    var Yval = (Math.Asin((points[i].Y - refLat) * (Math.PI / 180))) * 6371000;

                    maxX = Math.Max(maxX, Xval);
                    maxY = Math.Max(maxY, Yval);

                    minX = Math.Min(minX, Xval);
                    minY = Math.Min(minY, Yval);
                }
                //adding some offset, always outward
                maxX = maxX + Math.Abs(maxX) * 0.1;
                minX = minX - Math.Abs(minX) * 0.1;
                maxY = maxY + Math.Abs(maxY) * 0.1;
                minY = minY - Math.Abs(minY) * 0.1;


                // This uses ActualWidth and ActualHeight. They are zero before the first layout
                // pass, so a fit done during construction or property setup uses an empty area;
                // the first SizeChanged fits again.
                double wid = this.ActualWidth - PlotAreaMargin.Left - PlotAreaMargin.Right;
                double hei = this.ActualHeight - PlotAreaMargin.Top - PlotAreaMargin.Bottom;

                double scaleX, scaleY;
                // Example: a 400 px wide, 300 px high area with padded spans of 220 m and 150 m
                // gives 1.818 and 2 px/m. The smaller, 1.818, makes 50 / 1.818 = 27.5, rounded up
                // to a GridScale of 28, so the scale is about 1.786 px/m. If all offsets are zero,
                // the spans are zero, the scales are infinite and GridScale ends at 1.
                scaleX = wid / (maxX - minX);
                scaleY = hei / (maxY - minY);
                // The grid scale is rounded up to a whole number of units per cell, so the data
                // still fits, with a floor of 1, so the wheel steps of plus or minus 1 land on the
                // same values. Both scale and newScale are set together so that DrawGraph does not
                // apply a cursor-anchored shift on top of this fit.
                GridScale = Math.Max(1, (int)Math.Ceiling(gridSpacing / Math.Min(scaleX, scaleY)));
                newScale = scale = gridSpacing / GridScale;
                // The padded minimum is placed at the bottom-left corner of the plot area.
                axisMin.X = minX;
                axisMin.Y = minY;

            }
            InvalidateVisual();
        }
        public void DrawGraph(DrawingContext drawingContext)
        {
            double wid = this.ActualWidth - PlotAreaMargin.Left - PlotAreaMargin.Right;
            double hei = this.ActualHeight - PlotAreaMargin.Top - PlotAreaMargin.Bottom;
            // Clamps to zero so a control smaller than its margins gets an empty plot area rather
            // than a negative one.
            if (hei < 0)
                hei = 0;
            if (wid < 0)
                wid = 0;

            Rect plotArea = new Rect(PlotAreaMargin.Left, PlotAreaMargin.Top, wid, hei);
            // Rebuilt on every render from the current font properties; DrawXAxis and DrawYAxis
            // read it, so it must be set before they run.
            typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            Pen pen = new Pen();
            pen.Brush = new SolidColorBrush(Colors.DarkGray);
            pen.Thickness = 1;
            if (newScale != scale)
            {
                // This simplifies to adding (mouse offset) × (1/scale − 1/newScale). Example:
                // scale 10, newScale 12.5 and the mouse 100 px right of the left edge gives 100 ×
                // (0.1 − 0.08) = 2 m. The metre under the cursor is then axisMin + 10 both before
                // and after the zoom.
                axisMin.X = axisMin.X + (lastMousePos.X - plotArea.Left) / scale / (newScale / (newScale - scale));
                axisMin.Y = axisMin.Y + (plotArea.Bottom - lastMousePos.Y) / scale / (newScale / (newScale - scale));
                scale = newScale;
            }

            //draw X axis
            DrawXAxis(drawingContext, pen, plotArea.Bottom, plotArea, axisMin.X);
            DrawYAxis(drawingContext, pen, plotArea.Left, plotArea, axisMin.Y);

            //Draw Points
            if (points != null && points.Length != 0)
            {
                Pen penPoints = new Pen();
                penPoints.Brush = LineColour;
                penPoints.Thickness = 1;

                Point[] mappedPoints = new Point[points.Length];


                double x, y;
                // Uses the same reference rule as ZoomExtent, so points land where the fit
                // expected them.
                double refLon = dataRefPoint.X;
                double refLat = dataRefPoint.Y;

                if (refLon == 0 && refLat == 0)
                {
                    refLon = points[0].X;
                    refLat = points[0].Y;
                }
                double cosLat = Math.Cos(refLat * (Math.PI / 180));

                for (int i = 0; i < points.Length; i++)
                {
                    x = (Math.Asin((points[i].X - refLon) * (Math.PI / 180)) * 6371000 * cosLat) - axisMin.X;
                    y = (Math.Asin((points[i].Y - refLat) * (Math.PI / 180)) * 6371000) - axisMin.Y;

                    // Pixel position is the plot edge plus the metre distance from axisMin times
                    // scale; Y is measured upward from the bottom edge.
                    mappedPoints[i].X = plotArea.Left + (x * scale);
                    mappedPoints[i].Y = plotArea.Bottom - (y * scale);


                    // Points outside the plot area are skipped so they don't cover the margins,
                    // since ClipToBounds clips only at the control's own edges.
                    if (mappedPoints[i].X >= plotArea.Left && mappedPoints[i].X <= plotArea.Right &&
                        mappedPoints[i].Y >= plotArea.Top && mappedPoints[i].Y <= plotArea.Bottom)
                    {
                        drawingContext.DrawEllipse(LineColour, penPoints, mappedPoints[i], 2, 2);
                    }
                }

                //Draw CurrentPosition
                if (CurrentPosition.X != 0)
                {
                    if (CurrentPosition.Y != 0)
                    {
                        // Maps the marker with the same reference, projection and view state as
                        // the data points.
                        x = plotArea.Left + ((Math.Asin((CurrentPosition.X - refLon) * (Math.PI / 180)) * 6371000 * cosLat) - axisMin.X) * scale;
                        y = plotArea.Bottom - ((Math.Asin((CurrentPosition.Y - refLat) * (Math.PI / 180)) * 6371000) - axisMin.Y) * scale;

                        if (x >= plotArea.Left && x <= plotArea.Right && y >= plotArea.Top && y <= plotArea.Bottom)
                        {
                            drawingContext.DrawEllipse(Brushes.Red, new Pen(Brushes.Red, 2), new Point(x, y), 3, 3);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Draws the X label centred under the plot area at the control's bottom edge, then one
        /// vertical grid line per gridSpacing pixels, with tick labels in metres.
        /// </summary>
        private void DrawXAxis(DrawingContext drawingContext, Pen pen, double axisPosition, Rect plotArea, double min)
        {
            FormattedText labelFormattedText = new FormattedText(
                XAxisLabel,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                FontSize,
                Foreground);
            drawingContext.DrawText(
                labelFormattedText,
                new Point(
                    plotArea.Left + (plotArea.Width - labelFormattedText.Width) / 2,
                    ActualHeight - labelFormattedText.Height));

            drawingContext.DrawLine(pen, new Point(plotArea.Left, axisPosition), new Point(plotArea.Right, axisPosition));


            double div = plotArea.Width / gridSpacing;
            // Example: a 400 px wide area gives div 8 and lines at i = 0 to 8, the last on the
            // right edge.
            for (int i = 0; i < div + 1; i++)
            {
                double x = plotArea.Left + gridSpacing * i;
                drawingContext.DrawLine(pen, new Point(x, plotArea.Top), new Point(x, axisPosition + 5));

                FormattedText xtext = new FormattedText(
                    (min + gridSpacing * i / scale).ToString("0"),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    FontSize,
                    Foreground);
                drawingContext.DrawText(
                    xtext,
                    new Point(x - xtext.Width / 2, axisPosition + 10));

            }
        }
        /// <summary>
        /// Draws the rotated Y label at the left edge, then horizontal grid lines upward from the
        /// bottom edge, each labelled in metres.
        /// </summary>
        private void DrawYAxis(DrawingContext drawingContext, Pen pen, double axisPosition, Rect plotArea, double min)
        {
            FormattedText labelFormattedText = new FormattedText(
                YAxisLabel,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                FontSize,
                Foreground);

            // A −90° rotation maps (x, y) to (y, −x). The text therefore runs upward from screen y
            // = Bottom − (Height − width)/2 at x = 0, which centres it on the plot area's height.
            drawingContext.PushTransform(new RotateTransform(-90));
            drawingContext.DrawText(
                labelFormattedText,
                new Point(
                    -(plotArea.Bottom - (plotArea.Height - labelFormattedText.Width) / 2),
                    0));
            drawingContext.Pop();

            drawingContext.DrawLine(pen, new Point(axisPosition, plotArea.Top), new Point(axisPosition, plotArea.Bottom));


            double div = plotArea.Height / gridSpacing;
            for (int i = 0; i < div + 1; i++)
            {
                double y = plotArea.Bottom - gridSpacing * i;
                // Each line starts 10 px left of the axis as a tick mark and runs across the full
                // plot width.
                drawingContext.DrawLine(pen, new Point(axisPosition - 10, y), new Point(axisPosition + plotArea.Width, y));
                FormattedText ytext = new FormattedText(
                    (min + gridSpacing * i / scale).ToString("0"),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    FontSize,
                    Foreground);
                drawingContext.DrawText(
                    ytext,
                    new Point(axisPosition - ytext.Width - 15, y - ytext.Height / 2));

            }
        }
    }
}
