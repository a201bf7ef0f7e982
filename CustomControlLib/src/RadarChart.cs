/*
 * Draws a round WPF radar display: a white ring, a bitmap disc coloured from sector data, and a
 * sweep line from the centre at CurrentAngle. Each RadarChartData covers an angle range measured
 * clockwise from straight up. Its data array is sampled from the centre (first entry) outward to
 * give each pixel's green level. The constructor fills the chart with generated sectors and makes
 * them ItemsSource. Setting another collection, or changing the current one, stores that
 * collection by reference and invalidates the control, and OnRender then rebuilds the whole bitmap
 * pixel by pixel.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CustomControl
{
	public class RadarChart : Control
	{
		/// <summary>
		/// Refers to the same collection object as ItemsSource, not a copy. A null ItemsSource is
		/// replaced here by an empty collection, so GetColor always has a list to scan.
		/// </summary>
		private ObservableCollection<RadarChartData> radarChartData;
		private Typeface typeface;

		/// <summary>
		/// OnDataChanged adopts a newly set collection immediately.
		/// </summary>
		[Description("Data"), Category("Features")]
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<RadarChartData>),
			typeof(RadarChart), new PropertyMetadata(null, OnDataChanged));

		public static readonly DependencyProperty LineColourProperty = DependencyProperty.Register("LineColour", typeof(Brush), typeof(RadarChart),
			new UIPropertyMetadata(new SolidColorBrush(Colors.Red), PropertyChangedRedraw));

		/// <summary>
		/// Degrees clockwise from straight up: 0 points up and 90 points right.
		/// </summary>
		public static readonly DependencyProperty CurrentAngleProperty = DependencyProperty.Register("CurrentAngle", typeof(double), typeof(RadarChart),
			new UIPropertyMetadata(0d, PropertyChangedRedraw));

		public ObservableCollection<RadarChartData> ItemsSource
		{
			get { return (ObservableCollection<RadarChartData>)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		[Description("Set colour of line"), Category("Features")]
		public Brush LineColour
		{
			get { return (Brush)GetValue(LineColourProperty); }
			set { SetValue(LineColourProperty, value); }
		}

		[Description("Set angle of line"), Category("Features")]
		public double CurrentAngle
		{
			get { return (double)GetValue(CurrentAngleProperty); }
			set { SetValue(CurrentAngleProperty, value); }
		}

		[Description("axis minimum value"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double AxisMinValue
		{
			get { return (double)GetValue(AxisMinValueProperty); }
			set { SetValue(AxisMinValueProperty, value); }
		}

		public static readonly DependencyProperty AxisMinValueProperty = DependencyProperty.Register("AxisMinValue", typeof(double), typeof(RadarChart),
			new UIPropertyMetadata(double.NaN));

		[Description("axis maximum value"), Category("Features"), System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double AxisMaxValue
		{
			get { return (double)GetValue(AxisMaxValueProperty); }
			set { SetValue(AxisMaxValueProperty, value); }
		}

		public static readonly DependencyProperty AxisMaxValueProperty = DependencyProperty.Register("AxisMaxValue", typeof(double), typeof(RadarChart),
			new UIPropertyMetadata(double.NaN));

		//dependencyProperty PropertyChangedCallback
		private static void PropertyChangedRedraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var ctrl = (RadarChart)d;
			ctrl.InvalidateVisual();
		}

		private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var ctrl = d as RadarChart;
			if (e.OldValue != null)
			{
				((INotifyCollectionChanged)e.OldValue).CollectionChanged -= ctrl.ItemsSource_CollectionChanged;
			}

			if (e.NewValue != null)
			{
				var newdata = (ObservableCollection<RadarChartData>)e.NewValue;
				newdata.CollectionChanged += ctrl.ItemsSource_CollectionChanged;
				ctrl.ItemsSource_CollectionChanged(newdata, null);
			}
			else
			{
				// With no sectors, every disc pixel comes out transparent, but the ring and sweep
				// line are still drawn.
				ctrl.radarChartData = new ObservableCollection<RadarChartData>();
				ctrl.InvalidateVisual();
			}
		}

		private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			var collection = sender as ObservableCollection<RadarChartData>;
			// Keeps the collection itself, so later edits to its items are seen on the next
			// render.
			this.radarChartData = collection;
			this.InvalidateVisual();
		}

		public RadarChart()
		{
			this.ClipToBounds = true;
			radarChartData = new ObservableCollection<RadarChartData>();
			// The constructor fills radarChartData with generated sectors, which show until
			// ItemsSource is set. They are this chart's own ItemsSource until then, so what is
			// added to it is drawn too.
			TestData();
			// Runs OnDataChanged, which subscribes to this collection.
			ItemsSource = radarChartData;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			DrawGraph(drawingContext);
		}

		public void DrawGraph(DrawingContext drawingContext)
		{
			Point center = new Point(this.ActualWidth / 2, this.ActualHeight / 2);
			// The diameter is the smaller side of the control. Nothing is drawn at 2 px or less.
			double diameter = Math.Min(this.ActualWidth, this.ActualHeight);
			double radius = diameter / 2;
			if (diameter > 2)
			{
				Brush backgroundBrush = new SolidColorBrush(Color.FromArgb(255, 30, 30, 30));
				Pen ringPen = new Pen();
				ringPen.Brush = new SolidColorBrush(Colors.White);
				ringPen.Thickness = 2;

				Pen linePen = new Pen();
				linePen.Brush = LineColour;
				linePen.Thickness = 1;

				// The ring is drawn first, so the disc image covers the inner half of its 2 px
				// stroke.
				drawingContext.DrawEllipse(null, ringPen, center, radius, radius);

				// The diameter is truncated to whole pixels for the bitmap. The bitmap is then
				// stretched over the exact diameter.
				drawingContext.DrawImage(RenderImageData((int)diameter), new Rect(center.X - radius, center.Y - radius, diameter, diameter));
				drawingContext.DrawLine(linePen, center, GetPoint(center, radius, CurrentAngle));
			}
		}

		private WriteableBitmap RenderImageData(int diameter)
		{
			WriteableBitmap image;
			// Pbgra32 is premultiplied. GetColor gives either full alpha or all zeros, so its
			// colours are stored as they are.
			image = new WriteableBitmap(diameter, diameter, 96, 96, PixelFormats.Pbgra32, null);
			int half = diameter / 2;
			int count = diameter * diameter;
			int r2 = half * half;

			image.Lock();
			int x;
			int y;
			int argb;
			unsafe
			{
				int* pixels = (int*)image.BackBuffer;
				for (int i = 0; i < count; i++)
				{
					// The buffer is row-major. For diameter 200, i = 0 is row 0, column 0, which
					// gives x = -100 and y = 100, a corner outside the circle.
					y = Math.DivRem(i, diameter, out x);
					x -= half;
					y = half - y;
					// The strict < leaves pixels exactly on the radius unpainted.
					if (((x * x) + (y * y)) < r2)
					{
						argb = GetColor(x, y, diameter);
						*pixels = argb;
					}
					++pixels;
				}
			}
			// Marking the dirty rect before Unlock makes WPF pick up the new back buffer contents.
			image.AddDirtyRect(new Int32Rect(0, 0, diameter, diameter));
			image.Unlock();
			return image;
		}

		private void Save(BitmapSource image)
		{

			// Create an image file with a PNG encoder.
			using (System.IO.FileStream stream = new System.IO.FileStream(@"D:\pic.png", System.IO.FileMode.Create))
			{
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(image));
				encoder.Save(stream);
			}
		}

		private int GetColor(int x, int y, int diameter)
		{
			// r is 0 at the centre and stays below 1 inside the painted circle.
			double r = Math.Sqrt(x * x + y * y) / (diameter / 2.0);
			// Passing (x, y) rather than (y, x) measures clockwise from straight up. For example,
			// x = half and y = 0 gives 90°, matching GetPoint.
			double t = Math.Atan2(x, y);
			if (t < 0)
				t += Math.PI * 2;
			t *= 180 / Math.PI;

			for (int i = 0; i < radarChartData.Count; i++)
			{
				// Both limits are inclusive, so a shared boundary angle goes to the earlier sector
				// in the list.
				if (t >= radarChartData[i].startAngle && t <= radarChartData[i].endAngle)
				{
					// Scales radius to a sample index. With 200 samples, r = 0.5 gives index 99.
					int index = (int)((radarChartData[i].data.Length - 1) * r);
					// Sets the alpha byte to 255 and puts the sample in the green byte.
					return -16777216 | (radarChartData[i].data[index] << 8);
				}
			}
			// An angle outside every sector gives 0, a fully transparent pixel.
			return 0;
		}

		private static Point GetPoint(Point center, double radius, double angle)
		{
			// Same convention as GetColor, so CurrentAngle lines up with the sectors.
			var theta = angle * (Math.PI / 180);

			var x = center.X + (radius * Math.Sin(theta));
			var y = center.Y - (radius * Math.Cos(theta));

			return new Point(x, y);
		}

		private void TestData()
		{
			// Nine 10° sectors starting at 45° cover 45° to 135°.
			float startAngle = 45;
			float step = 10;
			int count = 9;
			for (int loop = 0; loop < count; loop++)
			{
				RadarChartData data = new RadarChartData();
				data.startAngle = startAngle + (loop * step);
				data.endAngle = data.startAngle + step;
				// Neighbouring sectors get opposite phases of the alternating pattern.
				data.data = GenTestData(200, (loop & 1) == 1);
				radarChartData.Add(data);
			}
		}

		private int[] GenTestData(int length, bool oddPhase)
		{
			int[] data = new int[length];
			int segment = 1;
			for (int loop = 0; loop < length; loop++)
			{
				if (oddPhase)
				{
					// With segment 1 this alternates 0 and 255 sample by sample; oddPhase chooses
					// which phase starts.
					if ((loop & segment) == segment)
						data[loop] = 255;
					else
						data[loop] = 0;
				}
				else
				{
					if ((loop & segment) == segment)
						data[loop] = 0;
					else
						data[loop] = 255;
				}
			}
			return data;
		}
	}
}
