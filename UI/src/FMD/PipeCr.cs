/*
 * Draws a circular pipe cross-section, sized to the smaller side of the control, with water up to
 * a level. Level shares its unit with PipeDiameter and is scaled so that PipeDiameter spans the
 * circle's pixel diameter. The water is the circular segment below that line, an optional
 * translucent triangle marks the line, and the pipe wall is stroked last. Only PipeDiameter and
 * Level trigger a redraw when set.
 */
using System.Windows;
using System.Windows.Media;

namespace UI.FMD
{
    public class PipeCr : System.Windows.Controls.Control
    {
        public PipeCr() : base()
        {
        }

        public static readonly DependencyProperty PipeDiameterProperty = DependencyProperty.Register("PipeDiameter", typeof(double), typeof(PipeCr), new UIPropertyMetadata(2.0, OnValueChange));

        public double PipeDiameter


        {


            get { return (double)GetValue(PipeDiameterProperty); }


            set { SetValue(PipeDiameterProperty, value); }


        }
        /// <summary>
        /// Water height above the pipe bottom, default 0.5; values above PipeDiameter are drawn as
        /// a full pipe.
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(double), typeof(PipeCr), new UIPropertyMetadata(.50, OnValueChange));

        public double Level


        {


            get { return (double)GetValue(LevelProperty); }


            set { SetValue(LevelProperty, value); }


        }

        /// <summary>
        /// Neither this property nor the three below registers a change callback, so setting them
        /// alone does not invalidate the drawing.
        /// </summary>
        public static readonly DependencyProperty PipeThicknessProperty = DependencyProperty.Register("PipeThickness", typeof(double), typeof(PipeCr), new UIPropertyMetadata(10.0));


        public double PipeThickness


        {


            get { return (double)GetValue(PipeThicknessProperty); }


            set { SetValue(PipeThicknessProperty, value); }


        }


        public static readonly DependencyProperty ShowBeamProperty = DependencyProperty.Register("ShowBeam", typeof(bool), typeof(PipeCr), new UIPropertyMetadata(false));


        public bool ShowBeam


        {


            get { return (bool)GetValue(ShowBeamProperty); }


            set { SetValue(ShowBeamProperty, value); }


        }

        public static readonly DependencyProperty WaterBrushProperty = DependencyProperty.Register(
            "WaterBrush",
            typeof(Brush), typeof(PipeCr), new PropertyMetadata(new SolidColorBrush(Colors.DarkBlue)));

        public Brush WaterBrush
        {
            get { return (Brush)GetValue(WaterBrushProperty); }
            set { SetValue(WaterBrushProperty, value); }
        }

        public static readonly DependencyProperty PipeBrushProperty = DependencyProperty.Register(
            "PipeBrush",
            typeof(Brush), typeof(PipeCr), new PropertyMetadata(new SolidColorBrush(Colors.Gray)));

        public Brush PipeBrush
        {
            get { return (Brush)GetValue(PipeBrushProperty); }
            set { SetValue(PipeBrushProperty, value); }
        }


        private static void OnValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PipeCr).InvalidateVisual();
        }

        /// <summary>
        /// Example in a 200x100 control with PipeDiameter 2 and Level 0.5: Radius is 50, LevelY is
        /// 100 - 0.5 * 50 = 75, and the circle sits at the left, centred at (50, 50).
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            double Radius;

            var level = Level;
            if (level > PipeDiameter)
                level = PipeDiameter;

            if (ActualHeight>ActualWidth)
            {
                Radius = ActualWidth / 2;
            }
            else
            {
                Radius = ActualHeight / 2;
            }

            // 2 times the Radius is at PipeDiameter 
            // so multiple with ActualHeight 

            var LevelY = Radius * 2 - (level * (Radius * 2 / PipeDiameter));

            // At LevelY 0 both chord ends would meet at the top and the arc would draw nothing, so
            // a full pipe needs this floor; a zero level gives LevelY of twice Radius, an empty
            // pipe.
            if (LevelY < 0.1) LevelY = 0.1;

            var dY = Radius - LevelY;


            if (dY < 0) dY *= -1;
            // circleT is how far each chord end sits in from the circle's side: with dY 25 it is
            // 50 - sqrt(2500 - 625), about 6.7.
            var circleT = Radius - System.Math.Sqrt((Radius * Radius) - (dY * dY));


            StreamGeometry arcSegment = new StreamGeometry();
            using (StreamGeometryContext ctx = arcSegment.Open())
            {
                ctx.BeginFigure(new Point(circleT, LevelY), true, false);
                // Large arc when the line is at or above the centre; the counterclockwise sweep
                // goes from left through the bottom to the right, so the fill lies below the line.
                ctx.ArcTo(new Point(Radius * 2 - circleT, LevelY), new Size(Radius, Radius), 0, LevelY <= Radius, SweepDirection.Counterclockwise, true, false);
            }
            
            drawingContext.DrawGeometry(WaterBrush, null, arcSegment);


            if (ShowBeam)
            {
                StreamGeometry beamSegment = new StreamGeometry();
                using (StreamGeometryContext ctx = beamSegment.Open())
                {


                    // A triangle from the pipe's bottom centre to a 40-pixel span of the water
                    // line, white at alpha 64.
                    ctx.BeginFigure(new Point(Radius, Radius * 2 ), true, false);
                    ctx.LineTo(new Point(Radius - 20, LevelY), true, true);
                    ctx.LineTo(new Point(Radius + 20, LevelY), true, true);
                }

                drawingContext.DrawGeometry(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), null, beamSegment);
            }

            Pen p = new Pen(PipeBrush, PipeThickness);

            // The stroke is centred on the circle, so half of PipeThickness falls outside it.
            drawingContext.DrawEllipse(null, p, new Point(Radius, Radius), Radius, Radius);

        }



    }
}
