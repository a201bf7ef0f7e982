/*
 * Lays out children in a horizontal row and slides the whole row by the Scroll offset, with the
 * first child centered when Scroll is 0. Each later child starts one child width plus half the
 * panel's leftover width after the one before it. Setting ScrollIndex works out the offset that
 * centers that child and animates Scroll to it over 400 ms. Because Scroll affects arrange, each
 * animation frame runs ArrangeOverride again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CustomControl
{
    public class Carousel : Panel
    {
        /// <summary>
        /// Horizontal offset added to every child's x position; AffectsArrange makes each change,
        /// including each animation frame, start a new arrange pass.
        /// </summary>
        public static readonly DependencyProperty ScrollProperty
            = DependencyProperty.Register("Scroll", typeof(double), typeof(Carousel),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// A change starts the scroll animation; setting the same value again raises no change and
        /// starts nothing.
        /// </summary>
        public static readonly DependencyProperty ScrollIndexProperty
            = DependencyProperty.Register("ScrollIndex", typeof(int), typeof(Carousel),
                new FrameworkPropertyMetadata(0, OnScrollIndexChanged));



        public Carousel()
        {
            // Hides children that have been scrolled outside the panel.
            ClipToBounds = true;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            InvalidateArrange();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size largest = new Size();

            foreach (var child in Children)
            {
                UIElement c = (UIElement)child;

                // Each child is offered the whole available size, so its desired size is never
                // limited by its neighbours.
                c.Measure(availableSize);
                largest.Width = Math.Max(largest.Width, c.DesiredSize.Width);
                largest.Height = Math.Max(largest.Height, c.DesiredSize.Height);
            }

            // An unbounded side, as in a StackPanel or ScrollViewer, takes the largest child's size.
            return new Size(double.IsInfinity(availableSize.Width) ? largest.Width : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? largest.Height : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var marginX = 0.0;

            var actualx = 0.0;

            var y = 0.0;

            for (int i = 0; i < Children.Count; i++)
            {
                UIElement child = Children[i];

                if (i == 0)
                {
                    // The gap is half the space left beside the first child, which centers it;
                    // e.g. panel width 300 and child width 100 give a gap of 100.
                    marginX = (finalSize.Width - child.DesiredSize.Width) / 2.0;
                    y = (finalSize.Height - child.DesiredSize.Height) / 2.0;
                    actualx = marginX;
                }

                var x = actualx + Scroll;
                var p = new Point(x, y);
                // Each child gets a slot the size of the whole panel starting at its offset, not a
                // slot of its own width.
                Rect rect = new Rect(p, finalSize);

                child.Arrange(rect);

                // With the numbers above, children start at 100, 300 and 500 before scrolling.
                actualx += child.DesiredSize.Width + marginX;
            }

            return finalSize;
        }

        public double Scroll
        {
            get { return (double)GetValue(ScrollProperty); }
            set { SetValue(ScrollProperty, value); }
        }

        public int ScrollIndex
        {
            get { return (int)GetValue(ScrollIndexProperty); }
            set { SetValue(ScrollIndexProperty, value); }
        }

        static void OnScrollIndexChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as Carousel).AnimateScroll((obj as Carousel).ScrollIndex);
        }

        void AnimateScroll(int index)
        {
            // An index equal to Children.Count passes and sums every child; a negative index skips
            // the loop and targets 0.
            if (index > Children.Count)
                return;

            DoubleAnimation animation = new DoubleAnimation();

            var oldsum = 0.0;

            for (int i = 0; i < index; i++)
            {
                var child = Children[i];

                // Each earlier child adds its width plus its own centering gap; with panel width
                // 300 and children of 100, index 1 gives 200, and Scroll -200 moves the second
                // child from 300 to the centered 100.
                oldsum += child.DesiredSize.Width + (DesiredSize.Width - child.DesiredSize.Width) / 2.0;
            }

            // Starting from the current value lets a new index take over smoothly from a scroll
            // still in progress.
            animation.From = Scroll;
            animation.To = -(oldsum);

            animation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 400));
            // Speeding up for half the time and slowing down for the other half gives an
            // ease-in-out with no constant-speed phase.
            animation.AccelerationRatio = 0.5;
            animation.DecelerationRatio = 0.5;

            Storyboard story = new Storyboard();
            story.Children.Add(animation);

            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(ScrollProperty));

            story.Begin();
        }
    }
}
