/*
 * Renders a 3D scatter plot as a visual with two fixed child visuals: one holds the axes, grid
 * lines and tick labels, and the other holds one sphere per data point. Points arrive through the
 * ItemsSource collection. Assigning a new collection subscribes to its change notifications,
 * copies its contents into a private array and redraws both children. Later adds or removes on
 * that same collection redraw only the spheres. The axis range is the bounding box of the copied
 * points, optionally overridden per side by the min and max properties and widened to at least one
 * interval; changing the point colour redraws only the spheres.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using HelixToolkit.Wpf;
using System.Collections.Specialized;

namespace UI.AHRS
{
    /// <summary>
    /// Creates a ModelVisual3D object containing a 3D graph
    /// </summary>
    public class Graph3D : ModelVisual3D
    {
        /// <summary>
        /// Order matters here: both children must exist before anything is drawn into them, and
        /// ItemsSource is assigned last so that its change callback finds them ready.
        /// </summary>
        public Graph3D()
        {
            this.axisChild = new ModelVisual3D();
            this.dataChild = new ModelVisual3D();
            // The children are added once and never replaced; every later redraw only swaps their
            // Content, so the visual tree itself stays the same.
            this.Children.Add(this.axisChild);
            this.Children.Add(this.dataChild);
            // The points array is still null at this point, so DrawAxis takes its empty-data
            // branch and draws the fixed -100 to 100 range. Assigning the empty collection below
            // reaches OnDataChanged, which redraws the axis the same way.
            this.axisChild.Content = this.DrawAxis(); // Draws Axis
            // Each graph gets its own collection, so points added to it are drawn.
            this.ItemsSource = new ObservableCollection<Point3D>();
        }

        /// <summary>
        /// Holds the axes, grid and tick labels. It is rewritten only by the constructor and when
        /// OnDataChanged receives a non-null collection.
        /// </summary>
        private readonly ModelVisual3D axisChild;
        /// <summary>
        /// Holds one sphere model per point. It is rewritten on every collection change, on every
        /// ItemsSource change and when PointColour changes.
        /// </summary>
        private readonly ModelVisual3D dataChild;

                // Collection of data points
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<Point3D>), typeof(Graph3D), new PropertyMetadata(null, OnDataChanged));

        /// <summary>
        /// The property is registered with OnDataChanged, so assigning a different collection, or
        /// null, moves the change subscription to the new value. Assigning the same instance again
        /// changes nothing and does not redraw.
        /// </summary>
        [Category("Features"), Description("Data points")]
        public ObservableCollection<Point3D> ItemsSource
        {
            get
            {
                return (ObservableCollection<Point3D>)GetValue(ItemsSourceProperty);
            }

            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        //POINT PROPERTIES
        public static readonly DependencyProperty PointColourProperty = DependencyProperty.Register("PointColour", typeof(Color), typeof(Graph3D), new UIPropertyMetadata(Colors.Red, Refresh));

        /// <summary>
        /// Defaults to red. Its Refresh callback rebuilds only the spheres with the new colour,
        /// while the axis colours are fixed in DrawAxis.
        /// </summary>
        [Category("Features"), Description("Set colour of points")]
        public Color PointColour
        {
            get
            {
                return (Color)this.GetValue(PointColourProperty);
            }

            set
            {
                this.SetValue(PointColourProperty, value);
            }
        }

        //LABLE PROPERTIES
        // X axis lable
        public static readonly DependencyProperty XAxisLabelProperty = DependencyProperty.Register("XAxisLabel", typeof(string), typeof(Graph3D), new UIPropertyMetadata(""));

        [Category("Features"), Description("X axis lable")]
        public string XAxisLabel
        {
            get
            {
                return (string)this.GetValue(XAxisLabelProperty);
            }

            set
            {
                this.SetValue(XAxisLabelProperty, value);
            }
        }

        // Y axis lable
        public static readonly DependencyProperty YAxisLabelProperty = DependencyProperty.Register("YAxisLabel", typeof(string), typeof(Graph3D), new UIPropertyMetadata(""));

        [Category("Features"), Description("Y axis lable")]
        public string YAxisLabel
        {
            get
            {
                return (string)this.GetValue(YAxisLabelProperty);
            }

            set
            {
                this.SetValue(YAxisLabelProperty, value);
            }
        }

        // Z axis lable
        public static readonly DependencyProperty ZAxisLabelProperty = DependencyProperty.Register("ZAxisLabel", typeof(string), typeof(Graph3D), new UIPropertyMetadata(""));

        [Category("Features"), Description("Z axis lable")]
        public string ZAxisLabel
        {
            get
            {
                return (string)this.GetValue(ZAxisLabelProperty);
            }

            set
            {
                this.SetValue(ZAxisLabelProperty, value);
            }
        }

        // X axis interval
        public static readonly DependencyProperty XAxisIntervalProperty = DependencyProperty.Register("XAxisInterval", typeof(double), typeof(Graph3D), new UIPropertyMetadata(10.0));

        /// <summary>
        /// This value is both the requested spacing between X ticks and the smallest X span
        /// DrawAxis allows. It has no change callback, so a new value is drawn only at the next
        /// axis redraw, which happens when ItemsSource is replaced. The Y and Z interval properties
        /// below play the same roles for their axes.
        /// </summary>
        [Category("Features"), Description("X axis interval"), TypeConverter(typeof(LengthConverter))]
        public double XAxisInterval
        {
            get
            {
                return (double)this.GetValue(XAxisIntervalProperty);
            }

            set
            {
                this.SetValue(XAxisIntervalProperty, value);
            }
        }

        // Y axis interval
        public static readonly DependencyProperty YAxisIntervalProperty = DependencyProperty.Register("YAxisInterval", typeof(double), typeof(Graph3D), new UIPropertyMetadata(10.0));

        [Category("Features"), Description("Y axis interval"), TypeConverter(typeof(LengthConverter))]
        public double YAxisInterval
        {
            get
            {
                return (double)this.GetValue(YAxisIntervalProperty);
            }

            set
            {
                this.SetValue(YAxisIntervalProperty, value);
            }
        }

        // Z axis interval
        public static readonly DependencyProperty ZAxisIntervalProperty = DependencyProperty.Register("ZAxisInterval", typeof(double), typeof(Graph3D), new UIPropertyMetadata(10.0));

        [Category("Features"), Description("Z axis interval"), TypeConverter(typeof(LengthConverter))]
        public double ZAxisInterval
        {
            get
            {
                return (double)this.GetValue(ZAxisIntervalProperty);
            }

            set
            {
                this.SetValue(ZAxisIntervalProperty, value);
            }
        }

        // X axis min value

        public static readonly DependencyProperty XAxisMinValueProperty = DependencyProperty.Register("XAxisMinValue", typeof(double), typeof(Graph3D), new UIPropertyMetadata(double.NaN));

        /// <summary>
        /// NaN, the default, means the X minimum is taken from the data. Any other value replaces
        /// the data minimum, but only when there is at least one point. Like the intervals, it is
        /// read only when the axis is redrawn. The Y and Z minimum properties follow the same rule.
        /// </summary>
        [Category("Features"), Description("X axis minimum value"), TypeConverter(typeof(LengthConverter))]
        public double XAxisMinValue
        {
            get
            {
                return (double)this.GetValue(XAxisMinValueProperty);
            }

            set
            {
                this.SetValue(XAxisMinValueProperty, value);
            }
        }

        // Y axis min value

        public static readonly DependencyProperty YAxisMinValueProperty = DependencyProperty.Register("YAxisMinValue", typeof(double), typeof(Graph3D), new UIPropertyMetadata(double.NaN));

        [Category("Features"), Description("Y axis minimum value"), TypeConverter(typeof(LengthConverter))]
        public double YAxisMinValue
        {
            get
            {
                return (double)this.GetValue(YAxisMinValueProperty);
            }

            set
            {
                this.SetValue(YAxisMinValueProperty, value);
            }
        }

        // Z axis min value

        public static readonly DependencyProperty ZAxisMinValueProperty = DependencyProperty.Register("ZAxisMinValue", typeof(double), typeof(Graph3D), new UIPropertyMetadata(double.NaN));

        [Category("Features"), Description("Z axis minimum value"), TypeConverter(typeof(LengthConverter))]
        public double ZAxisMinValue
        {
            get
            {
                return (double)this.GetValue(ZAxisMinValueProperty);
            }

            set
            {
                this.SetValue(ZAxisMinValueProperty, value);
            }
        }

        // X axis max value

        public static readonly DependencyProperty XAxisMaxValueProperty = DependencyProperty.Register("XAxisMaxValue", typeof(double), typeof(Graph3D), new UIPropertyMetadata(double.NaN));

        /// <summary>
        /// NaN, the default, lets the data decide the X maximum; any other value replaces it. The
        /// result may still be raised so that the span covers at least one XAxisInterval. The Y and
        /// Z maximum properties below work the same way.
        /// </summary>
        [Category("Features"), Description("X axis maximum value"), TypeConverter(typeof(LengthConverter))]
        public double XAxisMaxValue
        {
            get
            {
                return (double)this.GetValue(XAxisMaxValueProperty);
            }

            set
            {
                this.SetValue(XAxisMaxValueProperty, value);
            }
        }

        // Y axis max value

        public static readonly DependencyProperty YAxisMaxValueProperty = DependencyProperty.Register("YAxisMaxValue", typeof(double), typeof(Graph3D), new UIPropertyMetadata(double.NaN));

        [Category("Features"), Description("Y axis maximum value"), TypeConverter(typeof(LengthConverter))]
        public double YAxisMaxValue
        {
            get
            {
                return (double)this.GetValue(YAxisMaxValueProperty);
            }

            set
            {
                this.SetValue(YAxisMaxValueProperty, value);
            }
        }

        // Z axis max value

        public static readonly DependencyProperty ZAxisMaxValueProperty = DependencyProperty.Register("ZAxisMaxValue", typeof(double), typeof(Graph3D), new UIPropertyMetadata(double.NaN));

        [Category("Features"), Description("Z axis maximum value"), TypeConverter(typeof(LengthConverter))]
        public double ZAxisMaxValue
        {
            get
            {
                return (double)this.GetValue(ZAxisMaxValueProperty);
            }

            set
            {
                this.SetValue(ZAxisMaxValueProperty, value);
            }
        }

        /// <summary>
        /// Called when data collection has changed.
        /// </summary>
        /// <param name="d">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered on Graph3D, so d is the Graph3D instance whose
            // ItemsSource changed.
            Graph3D view = d as Graph3D;
            // Remove handler for oldValue.CollectionChanged
            if (e.OldValue != null)
            {
                INotifyCollectionChanged oldValueINotifyCollectionChanged = (INotifyCollectionChanged)e.OldValue;
                // The handler is the same instance method on the same target that was added, so
                // delegate equality lets this removal succeed. A collection that has been swapped
                // out no longer redraws this graph.
                oldValueINotifyCollectionChanged.CollectionChanged -= new NotifyCollectionChangedEventHandler(view.ItemsSource_CollectionChanged);
            }

            // Add handler for newValue.CollectionChanged (if not null)
            if (e.NewValue != null)
            {
                ObservableCollection<Point3D> newValueINotifyCollectionChanged = (ObservableCollection<Point3D>)e.NewValue;
                newValueINotifyCollectionChanged.CollectionChanged += new NotifyCollectionChangedEventHandler(view.ItemsSource_CollectionChanged);
                // Drawing works from this array copy, not from the live collection, so the
                // collection can change without affecting a draw that is already in progress.
                view.points = newValueINotifyCollectionChanged.ToArray();

                // Apart from the constructor, this is the only place the axis is redrawn. Its
                // range therefore fits the points present when the collection was assigned, and
                // points added later are drawn but do not widen it.
                view.axisChild.Content = view.DrawAxis(); // Draws Axis
                view.dataChild.Content = view.DrawDataPoints();

            }
            else
            {
                // Assigning null clears the spheres but leaves the axis as it was last drawn.
                view.points = null;
                view.dataChild.Content = view.DrawDataPoints();
            }
        }

        /// <summary>
        /// Handles the CollectionChanged event of the itemsSource control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Handle ItemsSource_CollectionChanged event
            ObservableCollection<Point3D> newValueINotifyCollectionChanged = sender as ObservableCollection<Point3D>;
            //re-store points
            this.points = newValueINotifyCollectionChanged.ToArray();

            // Every change, even a single Add, copies the whole collection again and rebuilds all
            // spheres, so the cost of each change grows with the number of points. The axis is not
            // touched.
            this.dataChild.Content = this.DrawDataPoints(); //re-draws data
        }

        /// <summary>
        /// Used to refresh display
        /// </summary>
        /// <param name="d">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void Refresh(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph3D view = d as Graph3D;
            // Used only by PointColour. The spheres are rebuilt because the material is created
            // inside DrawDataPoints from the current colour.
            view.dataChild.Content = view.DrawDataPoints();
        }

        // sets points if provided
        private Point3D[] points;

        /// <summary>Draw the data points</summary>
        /// <returns>Model visual</returns>
        private Model3D DrawDataPoints()
        {
            // A fresh group is built on every call and replaces the previous content of dataChild
            // entirely.
            Model3DGroup graph = new Model3DGroup();

            // Create Material
            Material material = MaterialHelper.CreateMaterial(this.PointColour);

            // A null array, meaning no collection, and an empty collection both produce an empty
            // group.
            if (this.points != null && this.points.Length != 0)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    // Each point gets its own mesh and model, and all of them share one material.
                    // The radius is fixed at 2 in data units with 5 by 5 divisions, so markers do
                    // not scale with the axis range: on the default 200-wide range each sphere
                    // spans 1/50 of the width.
                    MeshBuilder builder = new MeshBuilder();
                    builder.AddSphere(points[i], 2, 5, 5);
                    // Setting the same material on the back faces keeps the coarse spheres visible
                    // from either side.
                    graph.Children.Add(new GeometryModel3D() { Geometry = builder.ToMesh(), Material = material, BackMaterial = material });
                }
            }

            return graph;
        }

        /// <summary>Actually draw the axis</summary>
        /// <returns>Model visual</returns>
        private Model3D DrawAxis()
        {
            Model3DGroup axis = new Model3DGroup();

            // Axis geometry calculation
            double xAxisMin = Double.MaxValue, yAxisMin = Double.MaxValue, zAxisMin = Double.MaxValue;
            // The minimum starts at Double.MaxValue and the maximum at Double.MinValue, which is
            // the most negative double. The first point therefore sets both bounds on every axis.
            double xAxisMax = Double.MinValue, yAxisMax = Double.MinValue, zAxisMax = Double.MinValue;

            if (this.points != null && this.points.Length != 0)
            {
                // This builds the bounding box of all points. For example, points (3,-1,0) and
                // (5,4,2) give X 3..5, Y -1..4 and Z 0..2.
                for (int i = 0; i < points.Length; i++)
                {
                    xAxisMin = Math.Min(xAxisMin, this.points[i].X);
                    yAxisMin = Math.Min(yAxisMin, this.points[i].Y);
                    zAxisMin = Math.Min(zAxisMin, this.points[i].Z);
                    xAxisMax = Math.Max(xAxisMax, this.points[i].X);
                    yAxisMax = Math.Max(yAxisMax, this.points[i].Y);
                    zAxisMax = Math.Max(zAxisMax, this.points[i].Z);
                }

                // Each override applies to one side only. Setting only XAxisMinValue to 0 keeps
                // the data maximum, so the example above becomes X 0..5.
                if (!double.IsNaN(this.XAxisMinValue)) { xAxisMin = this.XAxisMinValue; }
                if (!double.IsNaN(this.YAxisMinValue)) { yAxisMin = this.YAxisMinValue; }
                if (!double.IsNaN(this.ZAxisMinValue)) { zAxisMin = this.ZAxisMinValue; }
                if (!double.IsNaN(this.XAxisMaxValue)) { xAxisMax = this.XAxisMaxValue; }
                if (!double.IsNaN(this.YAxisMaxValue)) { yAxisMax = this.YAxisMaxValue; }
                if (!double.IsNaN(this.ZAxisMaxValue)) { zAxisMax = this.ZAxisMaxValue; }

                // This guarantees a span of at least one interval. With X 3..5 and interval 10,
                // the maximum becomes 13. If an override lifts the minimum above the maximum, for
                // example minimum 20 with a data maximum of 5, the maximum becomes 30.
                if (xAxisMin + this.XAxisInterval > xAxisMax) { xAxisMax = xAxisMin + this.XAxisInterval; }
                if (yAxisMin + this.YAxisInterval > yAxisMax) { yAxisMax = yAxisMin + this.YAxisInterval; }
                if (zAxisMin + this.ZAxisInterval > zAxisMax) { zAxisMax = zAxisMin + this.ZAxisInterval; }
            }
            else
            {
                // With no points, every axis spans -100 to 100, and the min and max overrides are
                // not applied.
                xAxisMin = -100.0; yAxisMin = -100.0; zAxisMin = -100.0;
                xAxisMax = 100.0; yAxisMax = 100.0; zAxisMax = 100.0;
            }

            // Both sizes come from the X span alone and are used for all three axes. A 200-wide X
            // span gives a grid-line thickness of 0.4 and a label height of 2.
            double xAxisThickness = (xAxisMax - xAxisMin) / 500, tagThickness = (xAxisMax - xAxisMin) / 100;

            Material gridMaterial = MaterialHelper.CreateMaterial(Colors.Gray);

            // X axis
            MeshBuilder xAxisBuilder = new MeshBuilder();
            // An inner diameter of 0 makes a solid rod, twice as thick as a grid line, with 8
            // sides. The rod runs through the origin along y=0, z=0 whatever the Y and Z ranges
            // are.
            xAxisBuilder.AddPipe(new Point3D(xAxisMin, 0, 0), new Point3D(xAxisMax, 0, 0), 0.0, xAxisThickness * 2.0, 8);
            axis.Children.Add(new GeometryModel3D() { Geometry = xAxisBuilder.ToMesh(), Material = MaterialHelper.CreateMaterial(Colors.Red), BackMaterial = MaterialHelper.CreateMaterial(Colors.Red) });

            // Y axis
            MeshBuilder yAxisBuilder = new MeshBuilder();
            yAxisBuilder.AddPipe(new Point3D(0, yAxisMin, 0), new Point3D(0, yAxisMax, 0), 0.0, xAxisThickness * 2.0, 8);
            axis.Children.Add(new GeometryModel3D() { Geometry = yAxisBuilder.ToMesh(), Material = MaterialHelper.CreateMaterial(Colors.Green), BackMaterial = MaterialHelper.CreateMaterial(Colors.Green) });

            // Z axis
            MeshBuilder zAxisBuilder = new MeshBuilder();
            zAxisBuilder.AddPipe(new Point3D(0, 0, zAxisMin), new Point3D(0, 0, zAxisMax), 0.0, xAxisThickness * 2.0, 8);
            axis.Children.Add(new GeometryModel3D() { Geometry = zAxisBuilder.ToMesh(), Material = MaterialHelper.CreateMaterial(Colors.Blue), BackMaterial = MaterialHelper.CreateMaterial(Colors.Blue) });

            // X axis lable
            axis.Children.Add(TextCreator.CreateTextLabelModel3D("X (uT)", Brushes.White, true, tagThickness, new Point3D(0, yAxisMin - tagThickness * 8, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0)));

            // Y axis lable
            axis.Children.Add(TextCreator.CreateTextLabelModel3D("Y (uT)", Brushes.White, true, tagThickness, new Point3D(xAxisMin - tagThickness * 8, 0, 0), new Vector3D(0, 1, 0), new Vector3D(1, 0, 0)));

            // X axis tage
            int count = (int)((xAxisMax - xAxisMin) / this.XAxisInterval);
            // The tick count truncates span/interval, and the spacing is then recomputed so the
            // ticks divide the span exactly; the spacing is never smaller than the requested
            // interval. For example, a span of 25 with interval 10 gives count 2 and spacing 12.5.
            double interval = (xAxisMax - xAxisMin) / count;
            double tick = xAxisMin;

            MeshBuilder xTagsBuilder = new MeshBuilder();
            // The loop runs count+1 times so that both ends of the range get a tick. In the
            // example above, ticks fall at min, min+12.5 and min+25.
            for (int i = 0; i < count + 1; i++)
            {
                // A tick that is exactly zero gets no grid line, because the green Y axis rod
                // already lies on x=0. Its label is still drawn.
                if (tick != 0)
                {
                    // X grid lines run parallel to Y across the whole Y range in the z=0 plane.
                    // They are half as thick as the axis rods and have 4 sides.
                    xTagsBuilder.AddPipe(new Point3D(tick, yAxisMin, 0), new Point3D(tick, yAxisMax, 0), 0.0, xAxisThickness, 4);
                }

                // The format "0.##" keeps at most two decimals, so 12.5 prints as "12.5" and 10/3
                // as "3.33". Labels sit three label heights below the Y minimum, and the two
                // vectors set the text's reading and up directions.
                axis.Children.Add(TextCreator.CreateTextLabelModel3D(tick.ToString("0.##"), Brushes.White, true, tagThickness, new Point3D(tick, yAxisMin - tagThickness * 3, 0), new Vector3D(0, 1, 0), new Vector3D(1, 0, 0)));

                // The tick value is built by repeated addition, so the last tick can differ from
                // the maximum by rounding. The two-decimal format hides this in the label.
                tick += interval;
            }

            // All X grid pipes go into one mesh, so the grid adds a single model no matter how
            // many ticks there are.
            axis.Children.Add(new GeometryModel3D() { Geometry = xTagsBuilder.ToMesh(), Material = gridMaterial, BackMaterial = gridMaterial });

            // Y axis tage
            count = (int)((yAxisMax - yAxisMin) / this.YAxisInterval);
            // Y ticks use the same rule: a truncated count, with spacing stretched to divide the Y
            // span exactly.
            interval = (yAxisMax - yAxisMin) / count;
            tick = yAxisMin;

            MeshBuilder yTagsBuilder = new MeshBuilder();
            for (int i = 0; i < count + 1; i++)
            {
                // A tick that is exactly zero is skipped for the grid line, because the red X axis
                // rod already lies on y=0. Its label is still drawn.
                if (tick != 0)
                {
                    // Y grid lines run parallel to X across the whole X range in the z=0 plane.
                    yTagsBuilder.AddPipe(new Point3D(xAxisMin, tick, 0), new Point3D(xAxisMax, tick, 0), 0.0, xAxisThickness, 4);
                }

                // Labels sit three label heights to the left of the X minimum, level with their
                // tick.
                axis.Children.Add(TextCreator.CreateTextLabelModel3D(tick.ToString("0.##"), Brushes.White, true, tagThickness, new Point3D(xAxisMin - tagThickness * 3, tick, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0)));

                tick += interval;
            }

            axis.Children.Add(new GeometryModel3D() { Geometry = yTagsBuilder.ToMesh(), Material = gridMaterial, BackMaterial = gridMaterial });

            // Z axis tage
            count = (int)((zAxisMax - zAxisMin) / this.ZAxisInterval);
            // Z ticks use the same count and spacing rule as X and Y.
            interval = (zAxisMax - zAxisMin) / count;
            tick = zAxisMin;

            MeshBuilder zTagsBuilder = new MeshBuilder();
            for (int i = 0; i < count + 1; i++)
            {
                // On Z, a tick that is exactly zero gets neither a grid line nor a label, unlike X
                // and Y, where the label is kept. The other labels are placed beside the Z axis at
                // x equal to minus three label heights and y=0.
                if (tick != 0)
                {
                    axis.Children.Add(TextCreator.CreateTextLabelModel3D(tick.ToString("0.##"), Brushes.White, true, tagThickness, new Point3D(-tagThickness * 3, 0, tick), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1)));
                }

                tick += interval;
            }

            axis.Children.Add(new GeometryModel3D() { Geometry = zTagsBuilder.ToMesh(), Material = gridMaterial, BackMaterial = gridMaterial });

            // The caller assigns this group to axisChild.Content, which replaces the whole
            // previous axis drawing.
            return axis;
        }
    }
}
