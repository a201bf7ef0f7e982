/*
 * Draws a radar-style sweep display in WPF 3D. A flat disc mesh is textured with a 6400x256 BGRA
 * image, where each column is a bearing from 0 to 360 degrees and each row is a range step from
 * the centre outwards; a thin red quad is rotated to the current sweep angle. DrawRadarChart first
 * derives the clamp and scale state (dmin, dmax, rangeScale) from the data properties. It then
 * either repaints the whole shared texture buffer from a list of sectors or paints one sector over
 * the existing buffer, and sets a new frozen bitmap as the disc's front and back material. Because
 * every render writes into the same int array, an update keeps earlier sectors until a full redraw
 * clears it to black.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.IO;
using System.ComponentModel;

using HelixToolkit.Wpf;

namespace CustomControl
{
    public class RadarChartGPU : ModelVisual3D
    {
        #region Properties

        /// <summary>
        /// Default is a solid red brush; each instance shares this default through the property
        /// metadata.
        /// </summary>
        public static readonly DependencyProperty LineColourProperty =
            DependencyProperty.Register("LineColour", typeof(Brush), typeof(RadarChartGPU),
            new UIPropertyMetadata(new SolidColorBrush(Colors.Red)));

        [Description("Set colour of line"), Category("Features")]
        public Brush LineColour
        {
            get { return (Brush)GetValue(LineColourProperty); }
            set { SetValue(LineColourProperty, value); }
        }

        /// <summary>
        /// AxisMinValue and AxisMaxValue give the range shown from texture row 0 (near the centre)
        /// to the last row (at the rim). RenderImageLine reads them on every call.
        /// </summary>
        public static readonly DependencyProperty AxisMinValueProperty =
            DependencyProperty.Register("AxisMinValue", typeof(Double), typeof(RadarChartGPU), new UIPropertyMetadata(0.0));

        [Description("axis minimum value"), Category("Features")]
        public Double AxisMinValue
        {
            get { return (Double)GetValue(AxisMinValueProperty); }
            set { SetValue(AxisMinValueProperty, value); }
        }

        public static readonly DependencyProperty AxisMaxValueProperty =
            DependencyProperty.Register("AxisMaxValue", typeof(Double), typeof(RadarChartGPU), new UIPropertyMetadata(1.0));

        [Description("axis maximum value"), Category("Features")]
        public Double AxisMaxValue
        {
            get { return (Double)GetValue(AxisMaxValueProperty); }
            set { SetValue(AxisMaxValueProperty, value); }
        }

        /// <summary>
        /// DataMinValue and DataMaxValue are the limits that sample values are clamped to before
        /// they are mapped onto 0..255 intensity. With the defaults of 0 and 255, the mapping is
        /// one to one.
        /// </summary>
        public static readonly DependencyProperty DataMinValueProperty =
            DependencyProperty.Register("DataMinValue", typeof(int), typeof(RadarChartGPU), new UIPropertyMetadata(0));

        [Description("data minimum value"), Category("Features")]
        public int DataMinValue
        {
            get { return (int)GetValue(DataMinValueProperty); }
            set { SetValue(DataMinValueProperty, value); }
        }

        public static readonly DependencyProperty DataMaxValueProperty =
            DependencyProperty.Register("DataMaxValue", typeof(int), typeof(RadarChartGPU), new UIPropertyMetadata(255));

        [Description("data maximum value"), Category("Features")]
        public int DataMaxValue
        {
            get { return (int)GetValue(DataMaxValueProperty); }
            set { SetValue(DataMaxValueProperty, value); }
        }

        /// <summary>
        /// A value of 0 takes the 8-bit path in DrawRadarChart; any other value takes the 16-bit
        /// path.
        /// </summary>
        public static readonly DependencyProperty DataTypeProperty =
            DependencyProperty.Register("DataType", typeof(int), typeof(RadarChartGPU), new UIPropertyMetadata(0));

        [Description("data minimum value"), Category("Features")]
        public int DataType
        {
            get { return (int)GetValue(DataTypeProperty); }
            set { SetValue(DataTypeProperty, value); }
        }
        #endregion

        private double radius = 1.0;
        private readonly ModelVisual3D radarImage;
        private Model3DGroup model;
        private GeometryModel3D chartGeometryModel3D;

        private MeshGeometry3D mesh;
        private BitmapPalette palette;
        /// <summary>
        /// Pixel buffer reused by every render, width times height ints in Bgra32 order. Its size
        /// must match the width and height used in DrawRadarChart, or the indexing in
        /// RenderImageLine and RenderAxis runs past its end.
        /// </summary>
        private int[] texture;
        private float rangeScale;
        /// <summary>
        /// Set by DrawRadarChart before any pixels are painted, and read by RenderImageLine, so
        /// rendering only sees limits from the current call.
        /// </summary>
        private int dmax, dmin;

        public RadarChartGPU()
        {

            // 6400 columns give about 17.8 columns per degree; 256 rows give one row per sample of
            // the test data.
            this.texture = new int[6400 * 256]; // w x h
            var colors = new List<Color>();
            for (int i = 0; i < 256; i++)
            {
                colors.Add(Color.FromArgb(255, 0, (byte)i, (byte)i));
            }

            this.palette = new BitmapPalette(colors);
            this.rangeScale = 1.0f;

            this.radarImage = new ModelVisual3D();

            this.Children.Add(this.radarImage);

            var chartGeometryMeshBuilder = new MeshBuilder();
            // 1600 sections give a smooth rim; the texture's 6400 columns work out to four columns
            // per section.
            CreateCircle(chartGeometryMeshBuilder, new Point3D(0, 0, 0), radius, 1600);
            this.mesh = chartGeometryMeshBuilder.ToMesh(false);

            this.chartGeometryModel3D = new GeometryModel3D();
            this.chartGeometryModel3D.Geometry = this.mesh;

            this.model = new Model3DGroup();
            this.model.Children.Add(this.chartGeometryModel3D);

            var lineBuilder = new MeshBuilder();
            var chartDefinition = new List<Point3D>();

            chartDefinition.Add(new Point3D(-0.1, 0.0, 0.0));
            chartDefinition.Add(new Point3D(0.1, 0.0, 0.0));
            chartDefinition.Add(new Point3D(0.1, radius, 0.0));
            chartDefinition.Add(new Point3D(-0.1, radius, 0.0));

            var halfwidth = 0.001;
            // A strip 0.002 wide running from the centre up the +Y axis to the rim, which is
            // bearing 0 on the disc.
            lineBuilder.AddQuad(new Point3D(-halfwidth, 0.0, 0.0), new Point3D(halfwidth, 0.0, 0.0), new Point3D(halfwidth, radius, 0), new Point3D(-halfwidth, radius, 0.0));

            this.model.Children.Add(
                new GeometryModel3D
                {
                    Geometry = lineBuilder.ToMesh(false),
                    Material = MaterialHelper.CreateMaterial(Colors.Red),
                    BackMaterial = MaterialHelper.CreateMaterial(Colors.Red),
                    });

            // Ten sectors of 0.9 degrees each, from 45 to 54 degrees, with alternating stripe
            // phase. Their range uses the axis values in effect here, 0 and 1 by default.
            var data = TestData(45, 0.9f, 10);

            DrawRadarChart(data, null, 0);
        }

        /// <summary>
        /// Takes heading, pitch and roll in degrees. Each angle is halved because a unit quaternion
        /// encodes a rotation by half angles. For example, pitch -90 with the others 0 gives z =
        /// sin(-45°) ≈ -0.707 and w ≈ 0.707, a -90° turn about Z.
        /// </summary>
        private Quaternion EulerToQuaternion(double h, double p, double r)
        {

            // converts from euler angles to quaternion
            const double DegToRadFactor = 0.017453292519943295; // = 1.0 / 180.0 * PI

            // angles in radians
            h *= DegToRadFactor;
            p *= DegToRadFactor;
            r *= DegToRadFactor;

            // half angles
            double ch = Math.Cos(h / 2.0);
            double cp = Math.Cos(p / 2.0);
            double cr = Math.Cos(r / 2.0);
            double sh = Math.Sin(h / 2.0);
            double sp = Math.Sin(p / 2.0);
            double sr = Math.Sin(r / 2.0);

            double w = ch * cp * cr - sh * sp * sr;
            double x = sh * sp * cr + ch * cp * sr;
            double y = sh * cp * cr + ch * sp * sr;
            double z = ch * sp * cr - sh * cp * sr;

            return new Quaternion(x, y, z, w);
        }

        /// <summary>
        /// When update is non-null, only that sector is painted over the previous image and data is
        /// ignored; otherwise the buffer is cleared and every sector in data is painted.
        /// currentAngle is in degrees.
        /// </summary>
        public void DrawRadarChart(List<RadarChartData> data, RadarChartData update, double currentAngle)
        {
            int width = 6400;
            int height = 256;
            if (DataType == 0)
            { // int8
                dmax = DataMaxValue;
                dmin = DataMinValue;
                // With the defaults 0 and 255, rangeScale is 1.0, so a sample of 200 stays 200.
                rangeScale = 255.0f / (dmax - dmin);
            }
            else
            {                // int16
                // The 16-bit limits are divided by 128. For example, -32768..32767 gives dmin =
                // -256, dmax = 255 (truncated from 255.99), and rangeScale = 255 / 511.99 ≈ 0.498.
                dmax = (int)(DataMaxValue / 128.0f);
                dmin = (int)(DataMinValue / 128.0f);
                rangeScale = 255.0f / (DataMaxValue/128.0f - DataMinValue/128.0f);
            }
            
            Material material;
 
            if (update != null)
            {
                material = UpdateMaterial(update, ref texture, width, height);
            }
            else
            {
                material = CreateMaterial(data, ref texture, width, height);
            }
            // Setting BackMaterial too keeps the disc textured when it is viewed from behind.
            this.chartGeometryModel3D.Material = material;
            this.chartGeometryModel3D.BackMaterial = material;
            model.Children[0] = this.chartGeometryModel3D;
            // With only pitch set, EulerToQuaternion gives a turn about Z. Negating the angle turns
            // the line clockwise from +Y toward +X, matching the disc's bearing layout.
            model.Children[1].Transform = new RotateTransform3D(new QuaternionRotation3D(EulerToQuaternion(0, -currentAngle, 0)));
            this.radarImage.Content = model;
        }

        #region Create Material

        /// <summary>
        /// Builds the disc as one triangle strip that alternates an outer-rim vertex (v = 1) and an
        /// inner vertex at radius thickness (v = 0). Angle 0 points along +Y and angles grow toward
        /// +X, and u = n / sections, so u times 360 is the bearing in degrees. This matches the
        /// column mapping in RenderImageLine.
        /// </summary>
        private void CreateCircle(MeshBuilder mb, Point3D centre, double radius, int sections)
        {
            var circle = new System.Windows.Point[sections];
            var normCollection = new Vector3DCollection();
            var pointCollection = new Point3DCollection();
            var texCoords = new PointCollection();

            double x;
            double y;

            // Inner radius of the ring. The tiny hole keeps each strip segment a quad instead of
            // collapsing to the centre point.
            var thickness = 0.001;

            var delta = (2.0 * Math.PI) / sections;

            for (int n = 0; n < sections; ++n)
            {
                // Sin feeds X and cos feeds Y, so section 0 lies on +Y and the sweep runs
                // clockwise when viewed down -Z.
                circle[n].X = Math.Sin(delta * n); //z
                circle[n].Y = Math.Cos(delta * n); //y
            }

            for (int n = 0; n < circle.Length; n++)
            {

                x = circle[n].X * radius + centre.X;
                y = circle[n].Y * radius + centre.Y;

                pointCollection.Add(new Point3D(x, y, centre.Z));
                normCollection.Add(new Vector3D(0.0, 0.0, 1.0));
                texCoords.Add(new System.Windows.Point((float)n / circle.Length, 1.0));

                x = circle[n].X * thickness + centre.X;
                y = circle[n].Y * thickness + centre.Y;

                pointCollection.Add(new Point3D(x, y, centre.Z));
                normCollection.Add(new Vector3D(0.0, 0.0, 1.0));
                texCoords.Add(new System.Windows.Point((float)n / circle.Length, 0.0));
            }

            // The first pair is repeated with u = 1.0 instead of 0 to close the ring. Without it,
            // the last segment would interpolate u from near 1 back to 0 and smear the whole
            // texture across one sliver. For 1600 sections the strip has 3202 vertices.
            pointCollection.Add(new Point3D(circle[0].X * radius + centre.X, circle[0].Y * radius + centre.Y, centre.Z));
            normCollection.Add(new Vector3D(0.0, 0.0, 1.0));
            texCoords.Add(new System.Windows.Point(1.0, 1.0));

            pointCollection.Add(new Point3D(circle[0].X * thickness + centre.X, circle[0].Y * thickness + centre.Y, centre.Z));
            normCollection.Add(new Vector3D(0.0, 0.0, 1.0));
            texCoords.Add(new System.Windows.Point(1.0, 0.0));

            mb.AddTriangleStrip(pointCollection, normCollection, texCoords);
        }

        /// <summary>
        /// Clears the buffer to opaque black, paints each sector in list order so later sectors
        /// overwrite earlier ones where they overlap, then draws the range rings last so they stay
        /// on top. A null data list gives just the black image with rings.
        /// </summary>
        private Material CreateMaterial(List<RadarChartData> data, ref int[] img, int width, int height)
        {
            int total = width * height;
            // 6400 / 360 ≈ 17.78 columns per degree.
            double xScale = width / 360.0;

            for (var x = 0; x < total; x++)
                img[x] = unchecked((int)0xff000000);

            if (data != null)
            {
                for (var x = 0; x < data.Count; x++)
                {
                    RenderImageLine(data[x], ref img, width, height, xScale);
                }
            }

            RenderAxis(ref img, width, height);

            // The stride is width * 4 because each Bgra32 pixel is one 4-byte int.
            BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, img, width * 4);
            // Freezing makes the bitmap immutable so it can be used by the brush without change
            // tracking.
            image.Freeze();
            var material = new DiffuseMaterial(new ImageBrush(image));

            return material;
        }

        /// <summary>
        /// Does not clear the buffer first, so everything painted before stays visible except where
        /// this sector overwrites it. The rings are then redrawn over it.
        /// </summary>
        private Material UpdateMaterial(RadarChartData data, ref int[] img, int width, int height)
        {
            double xScale = width / 360.0;

            RenderImageLine(data, ref img, width, height, xScale);

            RenderAxis(ref img, width, height);

            BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, img, width * 4);
            image.Freeze();
            var material = new DiffuseMaterial(new ImageBrush(image));

            return material;
        }
        #endregion

        #region Render

        /// <summary>
        /// Draws five grey rows at multiples of height / 5. With height 256 these are rows 51, 102,
        /// 153, 204 and 255, so the last lands on the final row, inside the buffer. Row 0 gets no
        /// ring.
        /// </summary>
        private void RenderAxis(ref int[] img, int width, int height)
        {
            int col = unchecked((int)0x00404040);
            int axisWidth = height/5;
            for (int x = 5; x > 0; x--)
            {
                var index = axisWidth * x * width;
                for (var y = 0; y < width; y++)
                {
                    img[index + y] = unchecked((int)(0xff000000|col));
                }
            }
        }
        /// <summary>
        /// Each texture row y stands for a range distance; rows inside the sector's [minRange,
        /// maxRange) take one sample, which is clamped, scaled and written as the same value into
        /// the blue and green bytes across the sector's columns.
        /// </summary>
        private void RenderImageLine(RadarChartData data, ref int[] img, int width, int height, double xScale)
        {
            int startColumn;
            int endColumn;
            int wrapEndColumn = 0;
            // Samples per range unit. For example, 256 samples over 0..1 gives 256, so distance
            // 0.5 reads sample 128.
            double stepSize = (double)data.data.Length / (data.maxRange - data.minRange);
            // Range units per row. With the axis at 0..1 and 256 rows this is 1/256, so row y maps
            // to distance y/256.
            var yScale = (AxisMaxValue - AxisMinValue) / height;
            // Sector crossing 360 degrees: fill from the start column to the right edge, then
            // columns 0..wrapEndColumn. For example, 350 to 10 gives startColumn = 6222, endColumn =
            // 6400 and wrapEndColumn = 178.
            if (data.endAngle < data.startAngle)
            {
                startColumn = (int)((data.startAngle * xScale) + 0.5);
                endColumn = width;
                wrapEndColumn = (int)((data.endAngle * xScale) + 0.5);
            }
            else
            {
                startColumn = (int)((data.startAngle * xScale) + 0.5);
                endColumn = (int)((data.endAngle * xScale) + 0.5);
            }

            for (var y = 0; y < height; y++)
            {
                var distance = (y * yScale) + AxisMinValue;

                // The upper bound is exclusive, so a distance equal to maxRange never indexes one
                // past the last sample.
                if ((distance >= data.minRange) && (distance < data.maxRange)) 
                {
                    int idx = (int)((distance - data.minRange) * stepSize);
                    int dataValue = data.data[idx];
                    // For example, with the 8-bit defaults a sample of 300 becomes 255; with dmin
                    // = 10 a sample of 5 becomes 0.
                    if (dataValue > dmax) dataValue = dmax;

                    dataValue -= dmin;
                    if (dataValue < 0) dataValue = 0;
                    dataValue = (int)(dataValue * rangeScale);
                    if (dataValue > 255) dataValue = 255;

                    var rowStart = y * width;
                    for (var x = startColumn; x < endColumn; x++)
                    {
                        // In Bgra32 the lowest byte is blue and the next is green, so the pixel is
                        // an opaque blue-green whose brightness is dataValue.
                        img[rowStart + x] = unchecked((int)(0xff000000 | (dataValue) | (dataValue << 8)));
                    }

                    // A wrapEndColumn of 0 also means a wrapping sector whose end rounds to column
                    // 0, which has nothing to fill on the left side.
                    if (wrapEndColumn != 0)
                    {
                        for (var x = 0; x < wrapEndColumn; x++)
                        {
                            img[rowStart + x] = unchecked((int)(0xff000000 | (dataValue) | (dataValue << 8)));
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Encodes the bitmap as a single-frame PNG and writes it to a fixed file path, replacing
        /// any existing file.
        /// </summary>
        private void Save(BitmapSource image)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));

            using (FileStream stream = new FileStream("D:\\pic.png", FileMode.Create))
            {
                encoder.Save(stream);
            }
        }
        #endregion Render

        #region Create Test Data

        /// <summary>
        /// Sector i starts at startAngle + i * sectorSize and spans sectorSize degrees. Each covers
        /// the current axis range with 256 samples, and odd-numbered sectors use the opposite
        /// stripe phase so neighbouring sectors form a checkerboard.
        /// </summary>
        private List<RadarChartData> TestData(float startAngle, float sectorSize, int segCount)
        {
            List<RadarChartData> sectors = new List<RadarChartData>();

            for (int i = 0; i < segCount; i++)
            {
                var sector = new RadarChartData();

                sector.startAngle = startAngle + (i * sectorSize);
                sector.endAngle = sector.startAngle + sectorSize;
                sector.minRange = (float)AxisMinValue;
                sector.maxRange = (float)AxisMaxValue;
                sector.data = GenTestData(256, (i & 1) == 1);
                sectors.Add(sector);
            }

            return sectors;
        }

        /// <summary>
        /// In the even phase, samples 0–3 are 255, 4–7 are 0, 8–11 are 255 and so on; the odd phase
        /// gives the reverse.
        /// </summary>
        private int[] GenTestData(int length, bool oddPhase)
        {
            int[] data = new int[length];
            // Bit 2 toggles every 4 samples, giving stripes 4 samples wide. oddPhase swaps which
            // stripes are 255 and which are 0.
            int mask = 4;
            for (int n = 0; n < length; n++)
            {
                if (oddPhase)
                {
                    if ((n & mask) == mask)
                    {
                        data[n] = 255;
                    }
                    else
                    {
                        data[n] = 0;
                    }
                }
                else
                {
                    if ((n & mask) == mask)
                    {
                        data[n] = 0;
                    }
                    else
                    {
                        data[n] = 255;
                    }
                }
            }
            return data;
        }
        #endregion
    }
}
