/*
 * Defines an LED control whose shown brush, LedColour, follows LedOn and can be forced to the on
 * colour for a short flash. Setting LedOn picks ColourOn or ColourOff. Raising FlashNow to true
 * shows ColourOn and starts a DispatcherTimer of FlashTime milliseconds; the timer's tick restores
 * the colour for LedOn and stops it. The timer is created in OnInitialized, so a flash requested
 * before then is started there instead.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CustomControl
{
    public class Led : Control
    {

        /// <summary>
        /// Length of one flash in milliseconds, read only when a flash starts, so changing it does
        /// not alter a flash already running.
        /// </summary>
        public static readonly DependencyProperty FlashTimeProperty =
            DependencyProperty.Register("FlashTime", typeof(int),
            typeof(Led), new PropertyMetadata(500));

        [Description("Set the Flash On Time"),
       Category("Features")]

        public int FlashTime
        {
            get { return (int)GetValue(FlashTimeProperty); }
            set { SetValue(FlashTimeProperty, value); }
        }

        public static readonly DependencyProperty FlashCountProperty =
            DependencyProperty.Register("FlashCount", typeof(int),
            typeof(Led), new PropertyMetadata(1));

        [Description("Set the times to flash"),
        Category("Features")]

        public int FlashCount
        {
            get { return (int)GetValue(FlashCountProperty); }
            set { SetValue(FlashCountProperty, value); }
        }

        /// <summary>
        /// The callback acts only on a change, so FlashNow must go back to false before setting it
        /// to true can flash again.
        /// </summary>
        public static readonly DependencyProperty FlashNowProperty =
            DependencyProperty.Register("FlashNow", typeof(bool),
             typeof(Led), new PropertyMetadata(false, FlashNowCallBack));

        [Description("Trigger a flash"),
        Category("Features")]

        public bool FlashNow
        {
            get { return (bool)GetValue(FlashNowProperty); }
            set { SetValue(FlashNowProperty, value); }
        }


        public static readonly DependencyProperty ColourOnProperty =
           DependencyProperty.Register("ColourOn", typeof(Brush),
            typeof(Led), new PropertyMetadata(new SolidColorBrush(Colors.Green)));

        [Description("Set the on Colour"),
        Category("Features")]

        public Brush ColourOn
        {
            get { return (Brush)GetValue(ColourOnProperty); }
            set { SetValue(ColourOnProperty, value); }
        }


        public static readonly DependencyProperty ColourOffProperty =
           DependencyProperty.Register("ColourOff", typeof(Brush),
            typeof(Led), new PropertyMetadata(new SolidColorBrush(Colors.Gray)));

        [Description("Set the off Colour"),
        Category("Features")]

        public Brush ColourOff
        {
            get { return (Brush)GetValue(ColourOffProperty); }
            set { SetValue(ColourOffProperty, value); }
        }


        /// <summary>
        /// The brush currently shown; nothing here recomputes it when ColourOn or ColourOff
        /// changes, only when LedOn, FlashNow or the timer sets it.
        /// </summary>
        public static readonly DependencyProperty LedColourProperty =
            DependencyProperty.Register("LedColour", typeof(Brush),
            typeof(Led), new PropertyMetadata(new SolidColorBrush(Colors.Gray)));

        [Description("Set the Colour"),
        Category("Features")]

        public Brush LedColour
        {
            get { return (Brush)GetValue(LedColourProperty); }
            set { SetValue(LedColourProperty, value); }
        }

        public static readonly DependencyProperty LedOnProperty =
            DependencyProperty.Register("LedOn", typeof(bool),
             typeof(Led), new PropertyMetadata(false, LedOnCallBack));

        [Description("LED on off"),
        Category("Features")]

        public bool LedOn
        {
            get { return (bool)GetValue(LedOnProperty); }
            set { SetValue(LedOnProperty, value); }
        }

        DispatcherTimer timer;

        /// <summary>
        /// Points the default style lookup at this type, so a style keyed on Led supplies its look.
        /// </summary>
        static Led()
        {

            DefaultStyleKeyProperty.OverrideMetadata(typeof(Led),
                new FrameworkPropertyMetadata(typeof(Led)));
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += TimerTick;
            // Tag carries the control so the static tick handler can tell which Led its timer
            // belongs to.
            timer.Tag = this;

            // FlashNow may already be set by markup or a binding, before the timer existed.
            if (FlashNow)
            {
                timer.Interval = TimeSpan.FromMilliseconds(FlashTime);
                timer.Start();
            }
        }


        /// <summary>
        /// Ends a flash by showing the colour for LedOn.
        /// </summary>
        private static void TimerTick(object sender, EventArgs e)
        {
            var dispatcherTimer = sender as DispatcherTimer;

            var led = (Led)dispatcherTimer.Tag;

            // The colour is read at tick time, so a change of LedOn during the flash is honoured
            // when the flash ends.
            led.LedColour = led.LedOn ? led.ColourOn : led.ColourOff;

            // Stopping on the first tick makes each flash a single pulse of FlashTime.
            dispatcherTimer.Stop();
        }

        private static void LedOnCallBack(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var led = (Led)d;

            if (led.LedOn)
                led.LedColour = led.ColourOn;
            else
                led.LedColour = led.ColourOff;
        }

        private static void FlashNowCallBack(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var led = (Led)d;

            // Going to false does nothing; the LED keeps ColourOn until the tick.
            if (led.FlashNow)
            {
                led.LedColour = led.ColourOn ;
                
                // Before OnInitialized there is no timer yet; the colour is still set, and
                // OnInitialized starts the timer later.
                if (led.timer == null)
                    return;

                led.timer.Interval = TimeSpan.FromMilliseconds(led.FlashTime);
                led.timer.Start();
            }
                
        }
    }
}
