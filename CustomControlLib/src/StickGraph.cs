/*
 * A WPF control that draws two filled bars for Value1 and Value2 on a Min..Max scale, across its
 * width when Horizontal is true and up its height otherwise. Every registered property uses the
 * same change callback, which invalidates the visual, so any change to a bound, value, brush or
 * orientation leads WPF to call OnRender again. OnRender reads the current property values on each
 * pass and keeps no state between renders. The drawable length along the scale is the control's
 * actual size minus 2.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CustomControl
{
    public class StickGraph : Control
    {
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register("Min", typeof(double), typeof(StickGraph), new UIPropertyMetadata(0.0, PropertyChangedRedraw));
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(double), typeof(StickGraph), new UIPropertyMetadata(1.0, PropertyChangedRedraw));
        public static readonly DependencyProperty Value1Property = DependencyProperty.Register("Value1", typeof(double), typeof(StickGraph), new UIPropertyMetadata(0.1, PropertyChangedRedraw));
        public static readonly DependencyProperty Value2Property = DependencyProperty.Register("Value2", typeof(double), typeof(StickGraph), new UIPropertyMetadata(0.5, PropertyChangedRedraw));
        /// <summary>
        /// A default brush in metadata is a single object, shared by every StickGraph that has not
        /// set its own brush.
        /// </summary>
        public static readonly DependencyProperty Brush1Property = DependencyProperty.Register("Brush1", typeof(System.Windows.Media.Brush), typeof(StickGraph), new UIPropertyMetadata(new SolidColorBrush(Colors.Red), PropertyChangedRedraw));
        public static readonly DependencyProperty Brush2Property = DependencyProperty.Register("Brush2", typeof(System.Windows.Media.Brush), typeof(StickGraph), new UIPropertyMetadata(new SolidColorBrush(Colors.Green), PropertyChangedRedraw));
        public static readonly DependencyProperty HorizontalProperty = DependencyProperty.Register("Horizontal", typeof(bool), typeof(StickGraph), new UIPropertyMetadata(true, PropertyChangedRedraw));

        /// <summary>
        /// Description and Category set the tooltip text and the "Features" group in a designer's
        /// property grid.
        /// </summary>
        [System.ComponentModel.Description("Set the minimum"), System.ComponentModel.Category("Features")]
        public double Min
        {
            get { return (double)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }
        [System.ComponentModel.Description("Set the maximum"), System.ComponentModel.Category("Features")]
        public double Max
        {
            get { return (double)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
        [System.ComponentModel.Description("Set position 1"), System.ComponentModel.Category("Features")]
        public double Value1
        {
            get { return (double)GetValue(Value1Property); }
            set { SetValue(Value1Property, value); }
        }
        [System.ComponentModel.Description("Set position 2"), System.ComponentModel.Category("Features")]
        public double Value2
        {
            get { return (double)GetValue(Value2Property); }
            set { SetValue(Value2Property, value); }
        }
        [System.ComponentModel.Description("Set colour for 1"), System.ComponentModel.Category("Features")]
        public System.Windows.Media.Brush Brush1
        {
            get { return (System.Windows.Media.Brush)GetValue(Brush1Property); }
            set { SetValue(Brush1Property, value); }
        }
        [System.ComponentModel.Description("Set colour for 2"), System.ComponentModel.Category("Features")]
        public System.Windows.Media.Brush Brush2
        {
            get { return (System.Windows.Media.Brush)GetValue(Brush2Property); }
            set { SetValue(Brush2Property, value); }
        }
        [System.ComponentModel.Description("Set Orientaion"), System.ComponentModel.Category("Features")]
        public Boolean Horizontal
        {
            get { return (Boolean)GetValue(HorizontalProperty); }
            set { SetValue(HorizontalProperty, value); }
        }
        static StickGraph()
        {
            // Makes WPF look up the default style keyed by the StickGraph type rather than the one
            // for Control.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(StickGraph), new FrameworkPropertyMetadata(typeof(StickGraph)));
        }
        /// <summary>
        /// Calls InvalidateVisual, which queues a new render pass rather than drawing at once.
        /// </summary>
        private static void PropertyChangedRedraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StickGraph)d).InvalidateVisual();
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (Horizontal)
            {
                double value1 = Value1;
                double value2 = Value2;
                // If Min exceeds Max, the two clamps leave the value at Min. For example, Min 1,
                // Max 0 and value 0.5 is lowered to 0, then raised to 1.
                if (value1 > Max)
                {
                    value1 = Max;
                }
                if (value1 < Min)
                {
                    value1 = Min;
                }
                if (value2 > Max)
                {
                    value2 = Max;
                }
                if (value2 < Min)
                {
                    value2 = Min;
                }
                // Worked example: width 102, Min -1, Max 1 gives a scale of 50 px per unit and an
                // offset of 50, so zero sits mid-width and Value1 0.5 ends at 75. Bars start at
                // zero, or at the nearer end when zero is outside Min..Max. If Max equals Min, the
                // scale is infinite or NaN rather than an exception.
                double scale = (ActualWidth - 2) / (Max - Min);
                // This clamps zero into Min..Max and measures it from Min. With Min 2, Max 4 and
                // width 102, the scale is 50 and zero clamps to 2, so the offset is 0.
                double offset = scale * (Math.Min(Math.Max(0, Min), Max) - Min);
                double fillbar1 = Math.Abs(scale * (value1 - Min));
                double fillbar2 = Math.Abs(scale * (value2 - Min));
                // Comparisons with NaN are false, so these clamps let NaN through. When Max equals
                // Min, the clamped value equals Min, and infinity times 0 gives NaN.
                if (fillbar1 > ActualWidth - 2)
                {
                    fillbar1 = ActualWidth - 2;
                }
                if (fillbar1 < 0)
                {
                    fillbar1 = 0;
                }
                if (fillbar2 > ActualWidth - 2)
                {
                    fillbar2 = ActualWidth - 2;
                }
                if (fillbar2 < 0)
                {
                    fillbar2 = 0;
                }
                // Rect built from two points uses the smaller coordinates as its corner, so the
                // bar covers offset to fillbar1 whichever is larger, from y 1 to ActualHeight - 1.
                drawingContext.DrawRectangle(Brush1, null, new Rect(new Point(offset, 1), new Point(fillbar1, ActualHeight - 1)));
                // Drawn second, so where the two rectangles overlap, Brush2 paints over Brush1.
                drawingContext.DrawRectangle(Brush2, null, new Rect(new Point(offset, 1), new Point(fillbar2, ActualHeight - 1)));
            }
            else
            {
                // Value1 and Value2 are used here without the Min..Max clamping done in the
                // horizontal branch.
                double scaley = (ActualHeight - 2) / (Max - Min);
                double fillbar1y = Math.Max(0, scaley * (Value1 - Min));
                // Rect throws ArgumentException on a negative width or height, so a Value1 below
                // Min draws nothing and ActualWidth must be at least 2. Height 102, Min 0, Max 1:
                // Value1 0.3 is 30 px tall, top at 70.
                drawingContext.DrawRectangle(Brush1, null, new Rect(1, ActualHeight - 2 - fillbar1y, ActualWidth - 2, fillbar1y));

                // No floor at 0 is needed because bar 2 is drawn only when this exceeds fillbar1y,
                // which is at least 0.
                double fillbar2y = scaley * (Value2 - Min);
                // Bar 2 is drawn only when its scaled height exceeds bar 1's, stacked on top of
                // bar 1; otherwise only bar 1 shows.
                if (fillbar1y < fillbar2y)
                {
                    // Bar 2's rectangle keeps only the part above bar 1. With height 102, Min 0
                    // and Max 1, Value1 0.3 and Value2 0.5 give 30 and 50. Bar 2 becomes 20 tall,
                    // with its top at 100 - 30 - 20 = 50.
                    fillbar2y -= fillbar1y;
                    drawingContext.DrawRectangle(Brush2, null, new Rect(1, ActualHeight - 2 - fillbar1y - fillbar2y, ActualWidth - 2, fillbar2y));
                }
            }
        }
    }
}
