/*
 * Builds a 3D model from scattered points: they are snapped onto a rectangular grid, the grid
 * becomes a triangle mesh surface, and a grey frame, labels on three axes and a faint blue box are
 * added around it. Setting Points, SurfaceBrush or Resolution rebuilds the whole model and
 * replaces the Content of the one child visual. X and Y are drawn in grid-cell units (data offset
 * divided by Resolution), while Z keeps data units, negated so larger values sit lower. Nearest4
 * walks the same row-major grid layout, y * width + x.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace UI.ISA500HydroSurvey
{
    public class SurfacePlotVisual3D : ModelVisual3D
    {
        /// <summary>
        /// The only child this visual adds; UpdateModel swaps its Content, so rebuilds never stack
        /// models.
        /// </summary>
        private readonly ModelVisual3D visualChild;

        public static readonly DependencyProperty PointsProperty =
    DependencyProperty.Register(
    "Points",
    typeof(Point3D[]),
    typeof(SurfacePlotVisual3D),
    new UIPropertyMetadata(null, ModelChanged));

        public static readonly DependencyProperty SurfaceBrushProperty =
    DependencyProperty.Register(
    "SurfaceBrush",
    typeof(Brush),
    typeof(SurfacePlotVisual3D),
    new UIPropertyMetadata(null, ModelChanged));

        /// <summary>
        /// Grid cell size in data units, default 10; a smaller value gives more cells and a finer
        /// surface.
        /// </summary>
        public static readonly DependencyProperty ResolutionProperty =
    DependencyProperty.Register(
    "Resolution",
    typeof(double),
    typeof(SurfacePlotVisual3D),
    new UIPropertyMetadata(10.0, ModelChanged));



        public Point3D[] Points
        {
            get
            {
                return (Point3D[])GetValue(PointsProperty);
            }
            set
            {
                SetValue(PointsProperty, value);
            }
        }

        public Brush SurfaceBrush
        {
            get
            {
                return (Brush)GetValue(SurfaceBrushProperty);
            }
            set
            {
                SetValue(SurfaceBrushProperty, value);
            }
        }

        public double Resolution
        {
            get
            {
                return (double)GetValue(ResolutionProperty);
            }
            set
            {
                SetValue(ResolutionProperty, value);
            }
        }

        public SurfacePlotVisual3D()
        {
            this.visualChild = new ModelVisual3D();
            this.Children.Add(this.visualChild);
        }

        /// <summary>
        /// All three properties route here, so any change rebuilds the full model at once.
        /// </summary>
        private static void ModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SurfacePlotVisual3D)d).UpdateModel();
        }

        private void UpdateModel()
        {
            this.visualChild.Content = this.CreateModel();
        }

        private Model3D CreateModel()
        {
            // With no data, the child's Content becomes null, clearing whatever was shown before.
            if (this.Points == null || this.Points.Length == 0)
            {
                return null;
            }

            //make grid only from data with end plate
            Model3DGroup group = new Model3DGroup();
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            double minZ = 0;
            // minZ stays 0, so depth labels and the base box start at the surface; maxZ collects
            // the largest Z, the deepest point.
            double maxZ = double.MinValue;

            //Points contains scatter data
            for (int i = 0; i < Points.Length; i++)
            {
                double x = Points[i].X;
                double y = Points[i].Y;
                double z = Points[i].Z;
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                maxZ = Math.Max(maxZ, z);
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
            }

            double xStep = Resolution;
            double yStep = Resolution;

            //to know how many points we need, add 1 to get last index, then loop by stepsize
            int xCount = 1 + (int)((maxX - minX) / xStep + .5);
            // Counts round the range to whole steps and add one for the end: X from 0 to 95 with
            // step 10 gives 1 + (int)(9.5 + 0.5) = 11 columns, indices 0 to 10.
            int yCount = 1 + (int)((maxY - minY) / yStep + .5);

            //create rectangular grid
            Point3D[] gridPoints = new Point3D[xCount * yCount];
            // Cells start one unit below the deepest point, so cells without data drop under the
            // frame instead of leaving holes; the layout is row-major, index y * xCount + x, which
            // CreateMesh relies on.
            int pos = 0;
            for (int y = 0; y < yCount; y++)
            {
                for (int x = 0; x < xCount; x++)
                {
                    gridPoints[pos++] = new Point3D(x, y, -(maxZ + 1));
                }
            }

            //fill in scatter points
            for (int i = 0; i < Points.Length; i++)
            {
                // Each point goes to its nearest cell with the same rounding as the counts, so
                // maxX lands on the last index; X 94 with step 10 gives cell 9. When points share
                // a cell, the later one in the array wins.
                int x = (int)((Points[i].X - minX) / xStep + .5);
                int y = (int)((Points[i].Y - minY) / yStep + .5);
                gridPoints[y * xCount + x].Z = -Points[i].Z;
            }

            //build x y axis labels
            double axisThickness = (maxX - minX) / 500;
            double tagThickness = (maxX - minX) / 100;
            double zheight = -maxZ;
            axisThickness = .50;
            tagThickness = .50;

            Material axisMaterial = MaterialHelper.CreateMaterial(Colors.Gray);
            //x-axis
            int xStepCount = (int)((maxX - minX) / xStep);
            // Labels split the range into whole steps: range 95 and step 10 give 9 intervals of
            // about 10.56, so ten labels read 0, 11, 21 up to 95 and sit at grid positions 0 to
            // 9.5.
            double xStepDiv = (maxX - minX) / xStepCount;
            double xCur = minX;
            MeshBuilder mb = new MeshBuilder();
            // xCur still equals minX here, so this pipe runs along the X edge at y = 0, in the
            // plane of the deepest point.
            mb.AddPipe(new Point3D(0, 0, zheight), new Point3D(((maxX - minX) / xStep), ((xCur - minX) / xStep), zheight), 0, axisThickness, 4);
            for (int f = 0; f <= xStepCount; f++)
            {
                group.Children.Add(TextCreator.CreateTextLabelModel3D(xCur.ToString("0"), Brushes.White, true, tagThickness, new Point3D(((xCur - minX) / xStep), tagThickness * -5, zheight), new Vector3D(0, 1, 0), new Vector3D(1, 0, 0)));
                xCur += xStepDiv;
            }

            //Y-Axis
            mb.AddPipe(new Point3D(0, ((maxY - minY) / yStep), zheight), new Point3D(((maxX - minX) / xStep), ((maxY - minY) / yStep), zheight), 0, axisThickness, 4);
            group.Children.Add(new GeometryModel3D() { Geometry = mb.ToMesh(), Material = axisMaterial, BackMaterial = axisMaterial });

            int yStepCount = (int)((maxY - minY) / yStep);
            double yStepDiv = (maxY - minY) / yStepCount;
            double yCur = minY;
            mb = new MeshBuilder();
            // A fresh builder takes the two edges parallel to Y, here at x = 0 and below at the
            // far X end, closing the rectangle.
            mb.AddPipe(new Point3D(0, 0, zheight), new Point3D((yCur - minY) / yStep, ((maxY - minY) / yStep), zheight), 0, axisThickness, 4);
            for (int f = 0; f <= yStepCount; f++)
            {
                group.Children.Add(TextCreator.CreateTextLabelModel3D(yCur.ToString("0"), Brushes.White, true, tagThickness, new Point3D(tagThickness * -5, (yCur - minY) / yStep, zheight), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0)));
                yCur += yStepDiv;
            }

            //x-plane
            mb.AddPipe(new Point3D(((maxX - minX) / xStep), 0, zheight), new Point3D(((maxX - minX) / xStep), ((maxY - minY) / yStep), zheight), 0, axisThickness, 4);
            group.Children.Add(new GeometryModel3D() { Geometry = mb.ToMesh(), Material = axisMaterial, BackMaterial = axisMaterial });

            //z-axis
            int zStepCount = (int)(maxZ - minZ+0.5);
            double zStepDiv = (maxZ - minZ) / zStepCount;
            mb = new MeshBuilder();
            // Depth labels are whole numbers from 0 to maxZ rounded, each at its own depth: maxZ
            // 12.4 gives labels 0 to 12 at z = 0 to -12.
            for (int f = 0; f <= zStepCount; f++)
            {
                group.Children.Add(TextCreator.CreateTextLabelModel3D(f.ToString("0.##"), Brushes.White, true, tagThickness, new Point3D(tagThickness * -3, tagThickness * -3, -f), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1)));
            }
            // Vertical pipe at the grid origin from the surface plane z = 0 down to the deepest
            // point.
            mb.AddPipe(new Point3D(0, 0, 0), new Point3D(0, 0, -maxZ), 0, axisThickness, 4);
            group.Children.Add(new GeometryModel3D() { Geometry = mb.ToMesh(), Material = axisMaterial, BackMaterial = axisMaterial });

            //x-axis label
            group.Children.Add(TextCreator.CreateTextLabelModel3D("Longitude (meters)", Brushes.White, true, tagThickness, new Point3D((((maxX - minX) / xStep) / 2), tagThickness * -10, zheight), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0)));
            //y-axis label
            group.Children.Add(TextCreator.CreateTextLabelModel3D("Latitude (meters)", Brushes.White, true, tagThickness, new Point3D(tagThickness * -10, (((maxY - minY) / yStep) / 2), zheight), new Vector3D(0, 1, 0), new Vector3D(1, 0, 0)));
            //z-axis label
            group.Children.Add(TextCreator.CreateTextLabelModel3D("Depth (meters)", Brushes.White, true, tagThickness, new Point3D(tagThickness * -8, tagThickness * -3, -((maxZ - minZ) / 2)), new Vector3D(0, 0, 1), new Vector3D(1, 0, 0)));

            // The mesh takes its colour from SurfaceBrush through depth-based texture coordinates,
            // and using the same material on the back face keeps it visible from below.
            GeometryModel3D surface = new GeometryModel3D(CreateMesh(gridPoints, xCount, yCount), MaterialHelper.CreateMaterial(this.SurfaceBrush, 100, 255, true));
            surface.BackMaterial = surface.Material;
            MeshBuilder baseMeshBuilder = new MeshBuilder();
            // The box spans the whole grid from z = -maxZ up to 0, in blue at 0.1 opacity so the
            // surface shows through.
            baseMeshBuilder.AddBox(new Rect3D(0, 0, -maxZ, ((maxX - minX) / xStep), ((maxY - minY) / yStep), (maxZ - minZ)));
            GeometryModel3D surfBase = new GeometryModel3D(baseMeshBuilder.ToMesh(), MaterialHelper.CreateMaterial(Colors.Blue, 0.1));
            surfBase.BackMaterial = surfBase.Material;

            group.Children.Add(surface);
            group.Children.Add(surfBase);

            return group;
        }

        /// <summary>
        /// Returns the mean Z of the given points, so Z values 2, 4 and 6 give 4; the list may hold
        /// at most four points, the length of distances.
        /// </summary>
        private double Interpolate(List<Point3D> nearest, int x, int y)
        {
            double[] distances = new double[4];
            double dist = 0;
            double density = 0;
            for (int index = 0; index < nearest.Count; ++index)
            {
                double deltaX = x - nearest[index].X;
                double deltaY = y - nearest[index].Y;
                distances[index] = Math.Sqrt((deltaX) * (deltaX) + (deltaY) * (deltaY));
                dist += distances[index];
            }
            for (int index = 0; index < nearest.Count; ++index)
            {
                distances[index] = distances[index] / dist;
                density += nearest[index].Z;
            }
            density = density / nearest.Count;
            return density;
        }

        private List<Point3D> Nearest4(Point3D[] points, int x, int y, int xSpan, int ySpan)
        {
            //load first four points closest to the x,y
            //cycle through the data points starting at the given position in the end plate
            //cycling left and right and up and down one data point for each cycle 
            //ignoring data that does not exist because it is off the edge of the
            //surface
            //this links the xSpan, ySpan and endplate with the gap fill down 

            List<Point3D> NearestResultList = new List<Point3D>();
            int curXPosition = x;
            int curYPosition = y;
            int shift = 1;
            int curIndex;
            int maxIndex = Math.Max(xSpan, ySpan) * 2 - 1;
            bool[] quadrantFilled = new bool[4];

            // Each turn walks i steps along x, then i along y, then reverses: 1 step +x, 1 step
            // +y, 2 steps -x, 2 steps -y, 3 steps +x, tracing a square spiral out from (x, y).
            for (int i = 1; i < maxIndex; i++)
            {
                for (int s = 0; s < i; s++)
                {
                    curXPosition += shift;
                    if (curXPosition >= 0 && curXPosition < xSpan && curYPosition >= 0 && curYPosition < ySpan)
                    {
                        curIndex = (curYPosition * xSpan) + curXPosition;
                        if (points[curIndex].Z > 0)
                        {
                            // Only in-bounds cells with positive Z count, and only the first hit
                            // in each quadrant is kept, so the result holds at most four points in
                            // spiral order.
                            int q = quadrant(curXPosition, curYPosition, x, y);
                            if (!quadrantFilled[q])
                            {
                                NearestResultList.Add(new Point3D(curXPosition, curYPosition, points[curIndex].Z));
                                quadrantFilled[q] = true;
                            }
                        }
                    }
                }

                for (int s = 0; s < i; s++)
                {
                    curYPosition += shift;
                    if (curXPosition >= 0 && curXPosition < xSpan && curYPosition >= 0 && curYPosition < ySpan)
                    {
                        curIndex = (curYPosition * xSpan) + curXPosition;
                        if (points[curIndex].Z > 0)
                        {
                            int q = quadrant(curXPosition, curYPosition, x, y);
                            if (!quadrantFilled[q])
                            {
                                NearestResultList.Add(new Point3D(curXPosition, curYPosition, points[curIndex].Z));
                                quadrantFilled[q] = true;
                            }
                        }
                    }
                }
                shift *= -1;
            }
            return NearestResultList;
        }

        /// <summary>
        /// Sorts a cell into one of four sectors around (x, y): around (5, 5), (6, 5) is 0, (5, 6)
        /// is 1, (4, 5) is 2, and (5, 4), (6, 4) and the centre itself are 3.
        /// </summary>
        int quadrant(int xPos, int yPos, int x, int y)
        {
            int q;
            if (xPos > x && yPos >= y) q = 0;
            else if (xPos <= x && yPos > y) q = 1;
            else if (xPos < x && yPos <= y) q = 2;
            else q = 3;
            return q;
        }

        /// <summary>
        /// Clamping keeps the next column and row inside the grid: with xSpan 10, x 9 becomes 8, so
        /// x + 1 stays below xSpan.
        /// </summary>
        private static Point3D BilinearInterpolation(Point3D[] p, int x, int y, int xSpan, int ySpan)
        {
            //get bilinear interpolation of points
            if (x + 1 >= xSpan) x = xSpan - 2;
            if (y + 1 >= ySpan) y = ySpan - 2;
            double reducedX = x - x;
            double reducedY = y - y;
            Vector3D u00 = p[x + y * xSpan].ToVector3D();//top left
            Vector3D u01 = p[x + y * xSpan + 1].ToVector3D();//top right
            Vector3D u10 = p[x * ySpan + 1 + y].ToVector3D();//bottom left
            Vector3D u11 = p[x * ySpan + 1 + y + 1].ToVector3D();//bottom right

            Vector3D uL = (u00 * (1 - reducedX)) + (u10 * reducedX);
            Vector3D uR = (u01 * (1 - reducedX)) + (u11 * reducedX);
            Vector3D uM = (uL * (1 - reducedY)) + (uR * reducedY);//bilinear interpolation of weighted values

            return uM.ToPoint3D();

        }

        /// <summary>
        /// Vertices go in row by row from the row-major grid, and each cell becomes two triangles,
        /// so a width-by-height grid yields 2 * (width - 1) * (height - 1) triangles, none if
        /// either is 1.
        /// </summary>
        private MeshGeometry3D CreateMesh(Point3D[] points, int width, int height)
        {
            MeshGeometry3D mesh = new MeshGeometry3D();

            int columns = width;
            int rows = height;

            //build mesh vertices
            int pos = 0;
            for (var i = 0; i < rows; ++i)
            {
                for (var j = 0; j < columns; ++j)
                {
                    mesh.Positions.Add(new Point3D(points[pos].X, points[pos].Y, points[pos].Z));
                    // U is the vertex's Z and V is fixed at 0, so brush colour varies with depth
                    // only.
                    mesh.TextureCoordinates.Add(new Point(points[pos].Z, 0));

                    pos++;
                }
            }

            //wire faces.  Two triangles for every face (model facing down)
            //Clockwise wind -Render Clockwise winde when camera in front looking right
            pos = 0;
            for (var i = 0; i < rows - 1; ++i)
            {
                for (var j = 0; j < columns - 1; ++j)
                {
                    // The first triangle uses this row's left and right vertices and the next
                    // row's left; the second uses this row's right and the next row's right and
                    // left.
                    mesh.TriangleIndices.Add(pos + 0);
                    mesh.TriangleIndices.Add(pos + 1);
                    mesh.TriangleIndices.Add(pos + columns);

                    mesh.TriangleIndices.Add(pos + 1);
                    mesh.TriangleIndices.Add(pos + 1 + columns);
                    mesh.TriangleIndices.Add(pos + columns);
                    pos++;
                }
                // pos tracks the cell's top-left vertex; this extra step skips the row's last
                // vertex: with width 3, pos ends row 0 at 2 and moves to 3, the start of row 1.
                pos++;
            }

            return mesh;
        }
    }
}
