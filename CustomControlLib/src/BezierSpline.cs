/*
 * Computes cubic Bezier control points that join a run of knots into one smooth curve.
 * GetCurveControlPoints builds a right-hand side for each coordinate, and GetFirstControlPoints
 * solves it for the first control point of every segment. The second control points are then
 * derived from those. The result has one pair per segment, so n+1 knots give n pairs, and segment
 * i runs from knots[i] to knots[i+1].
 */
using System;
using System.Windows;

namespace CustomControl
{
    public static class BezierSpline
    {
        public static void GetCurveControlPoints(Point[] knots, out Point[] firstControlPoints, out Point[] secondControlPoints)
        {
            if (knots == null) throw new ArgumentNullException("knots");
            int n = knots.Length - 1;
            if (n < 1) throw new ArgumentException("At least two knot points required", "knots");
            // With two knots there is no system to solve, and the control points sit at one and
            // two thirds of the chord; knots (0,0) and (3,6) give (1,2) and (2,4).
            if (n == 1)
            { // Special case: Bezier curve should be a straight line.
                firstControlPoints = new Point[1];
                // 3P1 = 2P0 + P3
                firstControlPoints[0].X = (2 * knots[0].X + knots[1].X) / 3;
                firstControlPoints[0].Y = (2 * knots[0].Y + knots[1].Y) / 3;

                secondControlPoints = new Point[1];
                // P2 = 2P1 - P0
                secondControlPoints[0].X = 2 * firstControlPoints[0].X - knots[0].X;
                secondControlPoints[0].Y = 2 * firstControlPoints[0].Y - knots[0].Y;
                return;
            }

            // Calculate first Bezier control points
            // Right hand side vector
            double[] Xrhs = new double[n];
            double[] Yrhs = new double[n];

            // Set right hand side X values
            for (int i = 1; i < n - 1; ++i)
            {
                // Interior rows read P1[i-1] + 4·P1[i] + P1[i+1] = 4·K[i] + 2·K[i+1].
                Xrhs[i] = 4 * knots[i].X + 2 * knots[i + 1].X;
            }

            // The end rows are 2·P1[0] + P1[1] = K0 + 2·K1, and P1[n-2] + 3.5·P1[n-1] = (8·K[n-1]
            // + K[n])/2, which is halved so its off-diagonal stays 1.
            Xrhs[0] = knots[0].X + 2 * knots[1].X;
            Xrhs[n - 1] = (8 * knots[n - 1].X + knots[n].X) / 2.0;

            // Set right hand side Y values
            for (int i = 1; i < n - 1; ++i)
            {
                Yrhs[i] = 4 * knots[i].Y + 2 * knots[i + 1].Y;
            }
            Yrhs[0] = knots[0].Y + 2 * knots[1].Y;
            Yrhs[n - 1] = (8 * knots[n - 1].Y + knots[n].Y) / 2.0;

            // Get first control points X-values        
            double[] X = GetFirstControlPoints(Xrhs);
            double[] Y = GetFirstControlPoints(Yrhs);

            // Set control points 
            firstControlPoints = new Point[n];
            secondControlPoints = new Point[n];
            // Inside the curve, each second control point mirrors the next segment's first control
            // point about the shared knot, which keeps the joints smooth. The last segment has no
            // successor, so its second point is the midpoint of the end knot and its own first
            // point.
            for (int i = 0; i < n; ++i)
            {
                // First control point
                firstControlPoints[i] = new Point(X[i], Y[i]);

                // Second control point
                if (i < n - 1)
                    secondControlPoints[i] = new Point(2 * knots[i + 1].X - X[i + 1], 2 * knots[i + 1].Y - Y[i + 1]);
                else
                    secondControlPoints[i] = new Point((knots[n].X + X[n - 1]) / 2, (knots[n].Y + Y[n - 1]) / 2);
            }
        }

        /// <summary>
        /// Forward elimination then back substitution on a tridiagonal system with unit
        /// off-diagonals and diagonals of 2, 4 and 3.5. tmp keeps each row's factor for the back
        /// pass. With rhs [r0, r1]: x0 = r0/2; b becomes 3 and x1 = (r1 - x0)/3; then x0 -= x1/2.
        /// </summary>
        private static double[] GetFirstControlPoints(double[] rhs)
        {
            int n = rhs.Length;
            double[] x = new double[n]; // Solution vector.
            double[] tmp = new double[n]; // Temp workspace.

            double b = 2.0;
            x[0] = rhs[0] / b;
            for (int i = 1; i < n; i++) // Decomposition and forward substitution.
            {
                tmp[i] = 1 / b;
                b = (i < n - 1 ? 4.0 : 3.5) - tmp[i];
                x[i] = (rhs[i] - x[i - 1]) / b;
            }
            for (int i = 1; i < n; i++)
                x[n - i - 1] -= tmp[n - i] * x[n - i]; // Backsubstitution.

            return x;
        }
    }
}
