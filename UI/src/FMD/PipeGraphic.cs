/*
 * Draws a tilted pipe on a sky and sea backdrop, with a dashed line at PipeDepth and a movable
 * dashed line labelled with Depth. For each reading in ItemsSource it also draws a bar across the
 * pipe whose filled part scales with the reading's Level. Draw clears Children and rebuilds
 * everything from ActualWidth, ActualHeight and the pipe properties. It runs on size changes, pipe
 * geometry changes, ItemsSource changes and collection notifications, while a Depth change only
 * moves the existing depth line through UpdateDepthLine. Clicking a bar toggles SelectedItem, and
 * hovering shows that reading's detail element, which is kept in the bar's Tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace UI.FMD
{
    /// <summary>
    /// Children are owned and rebuilt by Draw, so elements added from outside are lost on the next
    /// redraw.
    /// </summary>
    public class PipeGraphic : Canvas
    {
        /// <summary>
        /// Outline of the bar whose reading is SelectedItem, or null. Draw sets it for each
        /// matching bar, and Bar_MouseDown changes it so the previous outline can be turned gray
        /// again.
        /// </summary>
        Polygon selectedPoly;

        /// <summary>
        /// The depth line and its label are created once and kept across redraws. Draw re-adds them
        /// after clearing Children, so UpdateDepthLine can move them without a full rebuild.
        /// </summary>
        Line depthLine;
        TextBlock depthTextBlock;

        /// <summary>
        /// Dash pattern shared by the depth line and the PipeDepth line.
        /// </summary>
        DoubleCollection dash;

        /// <summary>
        /// Draw calls LoadContent on this for every reading without a null check, so it must be set
        /// whenever ItemsSource has items. Its root must be a FrameworkElement, and Draw centres
        /// that root using its Width and Height.
        /// </summary>
        public DataTemplate ItemTemplate { get; set; }

        /// <summary>
        /// Each element is cast to FmdViewModel.PipeReading in Draw, so any other element type
        /// throws there.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Matched by reference against the readings. It has no change callback, so setting it from
        /// outside moves the white highlight only on the next Draw.
        /// </summary>
        public object SelectedItem
        {
            get { return (object)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Scale for the pipe. A reading's Distance from 0 to PipeLength spans the whole drawn
        /// pipe, and PipeLength * sin(PipeAngle) gives the pipe's vertical extent in depth units.
        /// </summary>
        public double PipeLength
        {
            get { return (double)GetValue(PipeLengthProperty); }
            set { SetValue(PipeLengthProperty, value); }
        }

        /// <summary>
        /// Full scale for reading levels. A Level equal to this fills the whole 55 px bar.
        /// </summary>
        public double PipeDiameter
        {
            get { return (double)GetValue(PipeDiameterProperty); }
            set { SetValue(PipeDiameterProperty, value); }
        }

        /// <summary>
        /// Degrees. At 0 the pipe is drawn horizontal and at 90 vertical. Several steps choose
        /// sides with a test at 90.
        /// </summary>
        public double PipeAngle
        {
            get { return (double)GetValue(PipeAngleProperty); }
            set { SetValue(PipeAngleProperty, value); }
        }

        /// <summary>
        /// Depth of the pipe's lower end. The dashed reference line is drawn at that end, and the
        /// upper end lies at PipeDepth minus the vertical extent.
        /// </summary>
        public double PipeDepth
        {
            get { return (double)GetValue(PipeDepthProperty); }
            set { SetValue(PipeDepthProperty, value); }
        }

        /// <summary>
        /// Only moves the depth line. The label binds to this value directly, while positioning
        /// treats negative values as 0.
        /// </summary>
        public double Depth
        {
            get { return (double)GetValue(DepthProperty); }
            set { SetValue(DepthProperty, value); }
        }

        /// <summary>
        /// SkyBrush and SeaBrush have no change callback, so a new brush shows only on the next
        /// Draw.
        /// </summary>
        public Brush SkyBrush
        {
            get { return (Brush)GetValue(SkyBrushProperty); }
            set { SetValue(SkyBrushProperty, value); }
        }

        public Brush SeaBrush
        {
            get { return (Brush)GetValue(SeaBrushProperty); }
            set { SetValue(SeaBrushProperty, value); }
        }

        /// <summary>
        /// When true, Draw leaves out the backdrop, dashed lines and labels and adds only the pipe
        /// and the reading bars. It has no callback, so it applies on the next Draw.
        /// </summary>
        public bool ReportMode
        {
            get { return (bool)GetValue(ReportModeProperty); }
            set { SetValue(ReportModeProperty, value); }
        }

        public PipeGraphic()
        {
            // All geometry derives from ActualWidth and ActualHeight, so every resize triggers a
            // full redraw.
            SizeChanged += new SizeChangedEventHandler(PipeGraphic_SizeChanged);

            // Create depth line
            depthLine = new Line();
            depthTextBlock = new TextBlock();

            dash = new DoubleCollection();
            dash.Add(1.0);
            dash.Add(0.0);
            dash.Add(1.0);
            dash.Add(0.0);
            dash.Add(1.0);

            // The line stays at zero length until Draw sets X2 and the Y values.
            depthLine.X1 = 0;
            depthLine.Y1 = 0;
            depthLine.X2 = 0;
            depthLine.Y2 = 0;
            depthLine.Stroke = Brushes.White;
            depthLine.StrokeThickness = 1;
            depthLine.StrokeDashArray = dash;
            depthLine.StrokeDashCap = PenLineCap.Round;
            depthLine.StrokeEndLineCap = PenLineCap.Round;
            depthLine.StrokeStartLineCap = PenLineCap.Round;

            depthTextBlock.HorizontalAlignment = HorizontalAlignment.Left;
            depthTextBlock.VerticalAlignment = VerticalAlignment.Top;
            // The label binds to this control's own Depth, so it updates without a redraw. "0.###
            // m" prints up to three decimals plus " m", so 12.3456 shows as "12.346 m".
            System.Windows.Data.Binding binSeg = new System.Windows.Data.Binding("Depth");
            binSeg.Source = this;
            binSeg.StringFormat = "{0:0.### m}";
            depthTextBlock.SetBinding(TextBlock.TextProperty, binSeg);
        }

        private void PipeGraphic_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PipeGraphic c = sender as PipeGraphic;
            c?.Draw();
        }

        /// <summary>
        /// on apply template
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Redraws if a source was set before the template was applied.
            base.OnApplyTemplate();

            if (ItemsSource != null)
            {
                BindItems(ItemsSource);
            }
        }

        #region items Source

        public static DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(PipeGraphic),
                new PropertyMetadata(ItemsSourceChanged));

        public static DependencyProperty SelectedItemProperty =
    DependencyProperty.Register("SelectedItem", typeof(object), typeof(PipeGraphic),
        new PropertyMetadata(null));

        /// <summary>
        /// The pipe geometry properties share OnValueChange, so each change rebuilds the whole
        /// drawing.
        /// </summary>
        public static readonly DependencyProperty PipeLengthProperty =
            DependencyProperty.Register("PipeLength", typeof(double), typeof(PipeGraphic),
            new UIPropertyMetadata(20.0, OnValueChange));

        public static readonly DependencyProperty PipeDiameterProperty =
            DependencyProperty.Register("PipeDiameter", typeof(double), typeof(PipeGraphic),
            new UIPropertyMetadata(2.0, OnValueChange));

        public static readonly DependencyProperty PipeAngleProperty =
            DependencyProperty.Register("PipeAngle", typeof(double), typeof(PipeGraphic),
            new UIPropertyMetadata(90.0, OnValueChange));

        public static readonly DependencyProperty PipeDepthProperty =
            DependencyProperty.Register("PipeDepth", typeof(double), typeof(PipeGraphic),
            new UIPropertyMetadata(20.0, OnValueChange));

        /// <summary>
        /// Depth has its own callback so that moving the line does not recreate the bars and detail
        /// elements.
        /// </summary>
        public static readonly DependencyProperty DepthProperty =
            DependencyProperty.Register("Depth", typeof(double), typeof(PipeGraphic),
            new UIPropertyMetadata(0.0, OnDepthValueChange));

        public static readonly DependencyProperty SkyBrushProperty =
            DependencyProperty.Register("SkyBrush", typeof(Brush), typeof(PipeGraphic),
                new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));

        public static readonly DependencyProperty SeaBrushProperty =
            DependencyProperty.Register("SeaBrush", typeof(Brush), typeof(PipeGraphic),
                new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));

        public static readonly DependencyProperty ReportModeProperty =
            DependencyProperty.Register("ReportMode", typeof(bool), typeof(PipeGraphic), new PropertyMetadata(false));



        private static void OnValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is PipeGraphic old)) return;
            // Draw itself replaces every child.
            old.InvalidateVisual();
            old.Draw();
        }

        private static void OnDepthValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is PipeGraphic old)) return;
            // Reads the current PipeAngle, PipeLength and PipeDepth and the current size, so the
            // line lands where Draw would put it.
            old.UpdateDepthLine();
        }

        private static void ItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is PipeGraphic c)) return;

            c.OnItemsSourceChanged(e);
        }

        protected virtual void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            // The old collection is unsubscribed before the new one is subscribed, so edits to a
            // replaced collection no longer cause redraws.
            if (e.OldValue != null)
            {
                //unregister collection changed event
                if (e.OldValue is INotifyCollectionChanged oldCollection)
                    oldCollection.CollectionChanged -= ReadingsChanged;

                ClearItems();
            }

            if (e.NewValue != null)
            {
                // A plain IEnumerable without change notification is drawn but not watched.
                var sc = e.NewValue as INotifyCollectionChanged;
                //register collection changed event
                if (sc != null)
                    sc.CollectionChanged += ReadingsChanged;

                //display items
                BindItems(e.NewValue as IEnumerable);
                // ReadingsChanged reads neither argument. The null sender for a non-notifying
                // source and the null event args therefore only lead to another Draw, right after
                // the one from BindItems.
                ReadingsChanged(sc, null);
            }
            else
            {
                // With no source the pipe is drawn with no readings.
                Draw();
            }
        }

        #endregion

        /// <summary>
        /// on Items changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadingsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // define what should happen when the observable collection changes
            Draw();
        }

        /// <summary>
        /// clear items
        /// </summary>
        private void ClearItems()
        {
            // This also removes the depth line and its label. Draw puts them back.
            Children.Clear();
        }

        /// <summary>
        /// bind items
        /// </summary>
        /// <param name="items"></param>
        private void BindItems(IEnumerable items)
        {
            // The argument is not read. Draw enumerates ItemsSource itself.
            Draw();
        }

        /// <summary>
        /// Lets callers redraw after changes that raise no callback, such as edits inside a reading
        /// or new values of SkyBrush, SeaBrush, ReportMode or SelectedItem.
        /// </summary>
        public void Refresh()
        {
            Draw();
        }

        /// <summary>
        /// Repeats Draw's layout and depth mapping. The two must change together or the line will
        /// jump between a Depth change and the next redraw. X2 is not set here and keeps the width
        /// from the last Draw.
        /// </summary>
        private void UpdateDepthLine()
        {
            double pipeHeight;
            // The pipe's drawn thickness, also used as the left, right and top margin.
            double barThickness = 50; // HELPER - the thickness of the moving bar

            double angleInRad = PipeAngle * (Math.PI / 180);

            //center of the canvas is the center of the pipe
            double canvasWidth = ActualWidth - barThickness - barThickness;
            // The 50 px top margin plus 20 px at the bottom leave the drawing area R.
            double canvasHeight = ActualHeight - barThickness - 20;
            // Before the first layout ActualWidth is 0, giving -100. Clamping to 1 keeps the Rect
            // constructor from throwing on a negative size and keeps EllipseRad's radii above
            // zero.
            if (canvasWidth <= 0) canvasWidth = 1;
            if (canvasHeight <= 0) canvasHeight = 1;
            Rect R = new Rect(barThickness, barThickness, canvasWidth, canvasHeight);
            Point center = new Point(R.Left + R.Width / 2, R.Top + R.Height / 2);

            // The pipe's ends touch the ellipse inscribed in R at the pipe's angle. For R 400 by
            // 300, 90 degrees gives 2 * 150 = 300 and 0 degrees gives 400.
            double pipeWidth = 2 * EllipseRad(R.Width / 2, R.Height / 2, angleInRad);
            Point rR, rL;

            // Picks the rectangle edge on the side that, after rotation, puts rR at the lower end
            // and rL at the upper end. With R at (50, 50, 400, 300) and 90 degrees, rR is (275,
            // 350) and rL is (275, 50).
            if (PipeAngle <= 90)
            {
                rR = RotatePoint(new Point(center.X - pipeWidth / 2, center.Y + barThickness / 2), center, -(angleInRad));
                rL = RotatePoint(new Point(center.X + pipeWidth / 2, center.Y + barThickness / 2), center, -(angleInRad));
            }
            else
            {
                rR = RotatePoint(new Point(center.X - pipeWidth / 2, center.Y - barThickness / 2), center, -(angleInRad));
                rL = RotatePoint(new Point(center.X + pipeWidth / 2, center.Y - barThickness / 2), center, -(angleInRad));
            }

            double lineY = 0;
            pipeHeight = PipeLength * Math.Sin(PipeAngle * (Math.PI / 180));
            // At 0 or 180 degrees the pipe has no vertical extent, so there is no depth scale and
            // the line stays at y 0.
            if (pipeHeight != 0)
            {
                // Pixels per depth unit along the pipe. With rR.Y 350, rL.Y 50 and a vertical
                // extent of 20 this is 15.
                double skyRatio = ((rR.Y - rL.Y) / pipeHeight);
                double clampedDepth;

                skyRatio = (rR.Y - rL.Y) / pipeHeight;
                clampedDepth = Depth;
                if (clampedDepth < 0)
                {
                    clampedDepth = 0;
                }

                // Depth above the pipe's upper end. clampedDepth is at least 0, so this branch
                // runs only when PipeDepth minus the vertical extent is positive, and the divisor
                // below is never zero.
                if (clampedDepth < (PipeDepth - pipeHeight))
                {
                    // Rescales 0 up to the upper-end depth onto R.Top up to rL.Y, so depth 0 lands
                    // on R.Top.
                    skyRatio = (rL.Y - R.Top) / (PipeDepth - pipeHeight);
                    lineY = rL.Y + (clampedDepth * skyRatio) + ((pipeHeight - PipeDepth) * skyRatio);
                }
                else if (clampedDepth > PipeDepth)
                {
                    // Deeper than the lower end, the line is pinned to the bottom of the control.
                    lineY = ActualHeight;
                }
                else
                {
                    // Linear between the ends. With PipeDepth 30, a vertical extent of 20 and 15
                    // px per unit, Depth 15 gives 50 + 225 - 150 = 125.
                    lineY = rL.Y + (clampedDepth * skyRatio) + ((pipeHeight - PipeDepth) * skyRatio);
                }
            }

            depthLine.Y1 = lineY;
            depthLine.Y2 = lineY;

            Canvas.SetLeft(depthTextBlock, 5);
            // The label sits 2 px below the line unless the line is within 10 px of R's bottom. In
            // that case it goes 20 px above.
            if (lineY < R.Bottom - 10)
                Canvas.SetTop(depthTextBlock, lineY + 2);
            else
                Canvas.SetTop(depthTextBlock, lineY - 20);
        }

        /// <summary>
        /// draw the pipe graphic components
        /// </summary>
        private void Draw()
        {
            // Every call rebuilds everything. Mouse handlers on the old bars are discarded along
            // with the bars.
            Children.Clear();
            double barThickness = 50; // HELPER - the thickness of the moving bar

            double angleInRad = PipeAngle * (Math.PI / 180);

            //center of the canvas is the center of the pipe
            double canvasWidth = ActualWidth - barThickness - barThickness;
            double canvasHeight = ActualHeight - barThickness - 20;
            if (canvasWidth <= 0) canvasWidth = 1;
            if (canvasHeight <= 0) canvasHeight = 1;
            Rect R = new Rect(barThickness, barThickness, canvasWidth, canvasHeight);
            Point center = new Point(R.Left + R.Width / 2, R.Top + R.Height / 2);

            // Same pipe length as in UpdateDepthLine.
            double pipeWidth = 2 * EllipseRad(R.Width / 2, R.Height / 2, angleInRad);

            // Create pipe outline
            Polygon poly = DrawPolyRect(new Point(center.X, center.Y),
                                        new Size(pipeWidth, barThickness), angleInRad);

            //fill with gradient across the pipe
            Point st = new Point(), end = new Point();
            // The gradient ends lie half the thickness either side of the centre, perpendicular to
            // the pipe. The dark, light, dark bands therefore run across the pipe's thickness.
            st.X = center.X + (barThickness / 2) * Math.Sin(angleInRad);
            st.Y = center.Y + (barThickness / 2) * Math.Cos(angleInRad);
            end.X = center.X - (barThickness / 2) * Math.Sin(angleInRad);
            end.Y = center.Y - (barThickness / 2) * Math.Cos(angleInRad);

            LinearGradientBrush brush = new LinearGradientBrush(new GradientStopCollection()
            {
                new GradientStop(Color.FromRgb(95, 95, 95),0),
                new GradientStop(Colors.LightGray,0.5),
                new GradientStop(Color.FromRgb(95, 95, 95),1)
            },
                st,
                end);

            // Absolute mapping is needed because st and end are canvas coordinates, not fractions
            // of the polygon's bounds.
            brush.MappingMode = BrushMappingMode.Absolute;

            poly.Fill = brush;
            poly.Stroke = null;

            // Reference points at both ends of the pipe
            Point rR, rL;
            // Same end points as in UpdateDepthLine. rR.Y is the lower end's screen y.
            if (PipeAngle <= 90)
            {
                rR = RotatePoint(new Point(center.X - pipeWidth / 2, center.Y + barThickness / 2), center, -(angleInRad));
                rL = RotatePoint(new Point(center.X + pipeWidth / 2, center.Y + barThickness / 2), center, -(angleInRad));
            }
            else
            {
                rR = RotatePoint(new Point(center.X - pipeWidth / 2, center.Y - barThickness / 2), center, -(angleInRad));
                rL = RotatePoint(new Point(center.X + pipeWidth / 2, center.Y - barThickness / 2), center, -(angleInRad));
            }

            // Horizontal line across the full width at the lower end's height, labelled with
            // PipeDepth.
            Line backDashedLine = new Line();
            backDashedLine.X1 = 0;
            backDashedLine.Y1 = rR.Y;
            backDashedLine.X2 = ActualWidth;
            backDashedLine.Y2 = rR.Y;
            backDashedLine.Stroke = Brushes.DarkGray;
            backDashedLine.StrokeThickness = 1;
            backDashedLine.StrokeDashArray = dash;
            backDashedLine.StrokeDashCap = PenLineCap.Round;
            backDashedLine.StrokeEndLineCap = PenLineCap.Round;
            backDashedLine.StrokeStartLineCap = PenLineCap.Round;

            TextBlock lblBackDashedLine = new TextBlock();
            lblBackDashedLine.HorizontalAlignment = HorizontalAlignment.Left;
            lblBackDashedLine.VerticalAlignment = VerticalAlignment.Top;
            System.Windows.Data.Binding depthBinding = new System.Windows.Data.Binding("PipeDepth");
            depthBinding.Source = this;
            depthBinding.StringFormat = "{0:0.### m}";
            lblBackDashedLine.SetBinding(TextBlock.TextProperty, depthBinding);
            // Placed at x = R.Width / 2, 2 px below the line.
            Canvas.SetLeft(lblBackDashedLine, R.Width / 2);
            Canvas.SetTop(lblBackDashedLine, rR.Y + 2);

            // Draw the movable depth line
            double SkyRatio;
            double lineY = 0;
            double waterlineY = 0;
            // Vertical extent of the pipe in depth units.
            double pipeHeight = PipeLength * Math.Sin(angleInRad);
            if (pipeHeight != 0)
            {
                // Pixels per depth unit, for example (350 - 50) / 20 = 15.
                SkyRatio = (rR.Y - rL.Y) / pipeHeight;
                // waterlineY is where depth 0 falls on the PipeDepth scale. When the pipe top would
                // be above the surface it is clamped to 0, so the sky gets no height.
                waterlineY = ((pipeHeight - PipeDepth) * SkyRatio);
                // With a vertical extent of 20, PipeDepth 30 and 15 px per unit, the value is -150
                // and becomes 0, so the sky has no height. With PipeDepth 10 it is 150 + 50 = 200,
                // which is 10 units above the lower end at 350.
                if (waterlineY < 0)
                {
                    waterlineY = 0;
                }
                else
                {
                    waterlineY = (waterlineY + rL.Y);
                }

                SkyRatio = (rR.Y - rL.Y) / pipeHeight;
                // From here the depth line is positioned exactly as in UpdateDepthLine.
                double clampedDepth = Depth;
                if (clampedDepth < 0)
                {
                    clampedDepth = 0;
                }

                if (clampedDepth < (PipeDepth - pipeHeight))
                {
                    SkyRatio = (rL.Y - R.Top) / (PipeDepth - pipeHeight);
                    lineY = rL.Y + (clampedDepth * SkyRatio) + ((pipeHeight - PipeDepth) * SkyRatio);
                }
                else if (clampedDepth > PipeDepth)
                {
                    lineY = ActualHeight;
                }
                else
                {
                    lineY = rL.Y + (clampedDepth * SkyRatio) + ((pipeHeight - PipeDepth) * SkyRatio);
                }
            }

            // Only Draw sets the line's width. UpdateDepthLine relies on it.
            depthLine.X2 = ActualWidth;
            depthLine.Y1 = lineY;
            depthLine.Y2 = lineY;

            Canvas.SetLeft(depthTextBlock, 5);
            if (lineY < R.Bottom - 10)
                Canvas.SetTop(depthTextBlock, lineY + 2);
            else
                Canvas.SetTop(depthTextBlock, lineY - 20);

            //sky
            var sky = DrawPolyRect(new Point(ActualWidth / 2, waterlineY / 2), new Size(ActualWidth, waterlineY), 0);
            // The sky is an unrotated rectangle from y 0 down to the waterline. At height 0 it is
            // invisible.
            sky.Stroke = null;
            sky.Fill = SkyBrush;

            //sea
            double seaHeight = ActualHeight - waterlineY;
            // The Size constructor throws on a negative height, so the sea is cut to zero if the
            // waterline lies below the control.
            if (seaHeight < 0) seaHeight = 0;
            var sea = DrawPolyRect(new Point(ActualWidth / 2, ActualHeight - seaHeight / 2), new Size(ActualWidth, seaHeight), 0);
            sea.Stroke = null;
            sea.Fill = SeaBrush;

            // Later children draw on top: backdrop, pipe, dashed lines and labels, then the bars
            // added below.
            if (!ReportMode)
            {
                Children.Add(sky);
                Children.Add(sea);
                Children.Add(poly); //Pipe
                Children.Add(backDashedLine); //back dashed line
                Children.Add(lblBackDashedLine);
                Children.Add(depthLine);
                Children.Add(depthTextBlock);
            }
            else
            {
                Children.Add(poly);
            }

            // Create bars
            if (ItemsSource != null)
            {
                // Cleared so that only a bar in the current source can become the selection.
                selectedPoly = null;
                // Pixel length of each bar, centred on the pipe's axis.
                double barLength = 55; // the full length of a reading bar

                foreach (FmdViewModel.PipeReading reading in ItemsSource)
                {
                    // A fresh detail element per reading, hidden until its bar is hovered.
                    FrameworkElement detailElement = ItemTemplate.LoadContent() as FrameworkElement;
                    detailElement.DataContext = reading;

                    detailElement.Visibility = Visibility.Hidden;

                    //displacement from centre
                    double ratio = pipeWidth / PipeLength;
                    // Signed offset along the pipe from its centre. With pipeWidth 300 and
                    // PipeLength 20, Distance 5 gives 75 - 150 = -75, and Distance 0 gives -150,
                    // one end.
                    double r = ((ratio * reading.Distance) - (pipeWidth / 2));
                    // Screen y grows downward, so the axis direction is (cos, -sin). At 90
                    // degrees, r = -75 moves 75 px down toward the lower end.
                    Point p = new Point(center.X + r * Math.Cos(angleInRad), center.Y - r * Math.Sin(angleInRad));

                    // Bar values, formatted for canvas
                    // force the ray value to be not bigger then PipeDiameter
                    double bLevel = reading.Level;
                    if (bLevel > PipeDiameter)
                        bLevel = PipeDiameter;
                    // Filled length in pixels. Level 1 with PipeDiameter 2 fills 27.5 of 55 px.
                    double rayHeight = bLevel * (barLength / PipeDiameter);

                    // The filled part's centre is moved (55 - rayHeight) / 2 along the pipe's
                    // normal, and the empty part's centre rayHeight / 2 the other way. Together
                    // they cover the whole bar, for example 27.5 px each, centred 13.75 px either
                    // side of p.
                    Point bc = p;
                    // For angles above 90 the normal is reversed so the filled side stays on the
                    // same side of the rotated bar.
                    if (PipeAngle <= 90)
                    {
                        bc.X += ((barLength - rayHeight) / 2) * Math.Sin(angleInRad);
                        bc.Y += ((barLength - rayHeight) / 2) * Math.Cos(angleInRad);
                    }
                    else
                    {
                        bc.X -= ((barLength - rayHeight) / 2) * Math.Sin(angleInRad);
                        bc.Y -= ((barLength - rayHeight) / 2) * Math.Cos(angleInRad);
                    }

                    Polygon polyFillerStick = DrawPolyRect(bc, new Size(10, rayHeight), angleInRad);
                    polyFillerStick.Stroke = null;
                    polyFillerStick.Fill = new SolidColorBrush(Color.FromArgb(128, 20, 20, 200));

                    this.Children.Add(polyFillerStick);

                    Point bx = p;
                    if (PipeAngle <= 90)
                    {
                        bx.X -= (rayHeight / 2) * Math.Sin(angleInRad);
                        bx.Y -= (rayHeight / 2) * Math.Cos(angleInRad);
                    }
                    else
                    {
                        bx.X += (rayHeight / 2) * Math.Sin(angleInRad);
                        bx.Y += (rayHeight / 2) * Math.Cos(angleInRad);
                    }
                    Polygon polyEmptyStick = DrawPolyRect(bx,
                                                          new Size(10, barLength - (rayHeight)), angleInRad);
                    polyEmptyStick.Stroke = null;
                    polyEmptyStick.Fill = new SolidColorBrush(Color.FromArgb(176, 20, 20, 20));

                    this.Children.Add(polyEmptyStick);

                    // Only this outline carries mouse handlers. Its transparent fill keeps its
                    // whole area hit-testable, which a null fill would not.
                    Polygon polyA = DrawPolyRect(p,
                                                 new Size(10, barLength), angleInRad);
                    polyA.Stroke = Brushes.Gray;
                    polyA.Fill = Brushes.Transparent;
                    // A reference comparison, so only the same reading object is highlighted.
                    if (this.SelectedItem == reading)
                    {
                        polyA.Stroke = Brushes.White;
                        this.selectedPoly = polyA;
                    }
                    polyA.MouseDown += Bar_MouseDown;
                    polyA.MouseEnter += Bar_MouseEnter;
                    polyA.MouseLeave += Bar_MouseLeave;

                    // The mouse handlers find the reading and its detail element through this Tag.
                    polyA.Tag = detailElement;

                    this.Children.Add(polyA);


                    // The detail element is placed 120 px off the pipe along its normal. The sign
                    // flips from 90 degrees on, so at exactly 90 the shift is +120.
                    double vShiftStatControls = -120;
                    if (PipeAngle >= 90)
                    {
                        vShiftStatControls *= -1;
                    }
                    Point vs = new Point(p.X + (vShiftStatControls) * Math.Sin(angleInRad),
                                         p.Y + (vShiftStatControls) * Math.Cos(angleInRad));
                    // Centres the element on vs using its Width and Height.
                    Canvas.SetLeft(detailElement, vs.X - (detailElement.Width / 2));
                    Canvas.SetTop(detailElement, vs.Y - (detailElement.Height / 2));
                    this.Children.Add(detailElement);

                }

                // Clears a selection whose reading no longer appears in the source. SelectedItem
                // has no callback, so this does not redraw.
                if (selectedPoly == null)
                {
                    this.SelectedItem = null;
                }
            }

        }

        private void Tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            Draw();
        }

        /// <summary>
        /// Distance from the centre to the edge of an ellipse with these semi-axes, in the
        /// direction angle from the x axis. For 200 and 150 at 90 degrees it gives 30000 / 200 =
        /// 150.
        /// </summary>
        private double EllipseRad(double xRad, double yRad, double angle)
        {
            double x = xRad * Math.Sin(angle);
            double y = yRad * Math.Cos(angle);
            return (xRad * yRad) / Math.Sqrt((x * x) + (y * y));
        }


        /// <summary>
        /// Returns a new polygon for a rectangle centred on center and rotated about it. The Wheat
        /// stroke and LightBlue fill are defaults that callers overwrite.
        /// </summary>
        private Polygon DrawPolyRect(Point center, Size size, double angle)
        {
            // Make rectangle centered about center, then rotate it
            Polygon result = new Polygon();

            result.Stroke = Brushes.Wheat;
            result.Fill = Brushes.LightBlue;
            result.StrokeThickness = 1;

            result.Points = new PointCollection();
            Point P1 = new Point(center.X - size.Width / 2, center.Y - size.Height / 2);
            result.Points.Add(P1);
            Point P2 = new Point(center.X + size.Width / 2, center.Y - size.Height / 2);
            result.Points.Add(P2);
            Point P3 = new Point(center.X + size.Width / 2, center.Y + size.Height / 2);
            result.Points.Add(P3);
            Point P4 = new Point(center.X - size.Width / 2, center.Y + size.Height / 2);
            result.Points.Add(P4);

            // RotatePoints changes the collection in place and returns the same instance.
            result.Points = RotatePoints(result.Points, center, angle);

            return result;
        }

        /// <summary>
        /// The angle is negated so a positive angle turns counterclockwise on a screen whose y axis
        /// points down.
        /// </summary>
        private PointCollection RotatePoints(PointCollection points, Point about, double angle)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = RotatePoint(points[i], about, -(angle));
            }
            return points;
        }

        /// <summary>
        /// Standard rotation about a point. In screen coordinates a positive angle turns clockwise:
        /// (1, 0) about the origin by pi/2 becomes (0, 1), which is lower on screen.
        /// </summary>
        private Point RotatePoint(Point point, Point about, double angle)
        {
            double SIN = Math.Sin(angle);
            double COS = Math.Cos(angle);

            double xnew = COS * (point.X - about.X) - SIN * (point.Y - about.Y) + about.X;
            double ynew = SIN * (point.X - about.X) + COS * (point.Y - about.Y) + about.Y;

            return new Point(xnew, ynew);
        }

        private void Bar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Polygon clicked = sender as Polygon;
            if (clicked == null) return;

            // The previous highlight is turned gray first, whichever branch follows.
            if (selectedPoly != null)
            {
                selectedPoly.Stroke = Brushes.Gray;
            }

            // Clicking a new bar selects its reading and whitens it. Clicking the selected bar
            // again clears the selection, leaving it gray.
            if (SelectedItem != ((FrameworkElement)clicked.Tag).DataContext)
            {
                this.SelectedItem = ((FrameworkElement)clicked.Tag).DataContext;

                selectedPoly = clicked;
                selectedPoly.Stroke = Brushes.White;
            }
            else
            {
                this.SelectedItem = null;
                selectedPoly = null;
            }

        }

        /// <summary>
        /// Hides the hovered bar's detail element and restores the transparent fill, which keeps
        /// the bar hit-testable.
        /// </summary>
        private void Bar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Polygon clicked = sender as Polygon;
            if (clicked == null) return;

            ((FrameworkElement)clicked.Tag).Visibility = Visibility.Hidden;
            clicked.Fill = Brushes.Transparent;
        }

        /// <summary>
        /// Shows the reading's detail element and tints the bar with a half-transparent gray while
        /// the pointer is over it.
        /// </summary>
        private void Bar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Polygon clicked = sender as Polygon;
            if (clicked == null) return;

            ((FrameworkElement)clicked.Tag).Visibility = Visibility.Visible;
            clicked.Fill = new SolidColorBrush(Color.FromArgb(128, 200, 200, 200));
        }
    }
}
