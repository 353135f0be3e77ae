/*
 * Draws twelve ticks around the centre, lighting a count that follows Value or, when
 * indeterminate, a run of three that a 100 ms dispatcher timer moves on one tick per step. The
 * IsIndeterminate change callback starts or stops that timer. Each timer step advances the shared
 * phase and forces a redraw, and OnRender reads that phase. Value and TickColor changes redraw
 * through AffectsRender.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A ring of ticks: the share Value of 100 is lit in TickColor; when indeterminate a short run of
    /// lit ticks goes round instead.
    /// </summary>
    public class CircleProgress : FrameworkElement
    {
        private const int TickCount = 12;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// Index of the first lit tick while indeterminate, kept in 0..11 by the modulo in the Tick
        /// handler.
        /// </summary>
        private int _phase;

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(CircleProgress),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TickColorProperty = DependencyProperty.Register("TickColor", typeof(Color), typeof(CircleProgress),
            new FrameworkPropertyMetadata(Colors.Green, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(CircleProgress),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, IsIndeterminateChanged));

        public CircleProgress()
        {
            _timer.Tick += (s, e) =>
            {
                _phase = (_phase + 1) % TickCount;
                InvalidateVisual();
            };
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Color TickColor
        {
            get => (Color)GetValue(TickColorProperty);
            set => SetValue(TickColorProperty, value);
        }

        public bool IsIndeterminate
        {
            get => (bool)GetValue(IsIndeterminateProperty);
            set => SetValue(IsIndeterminateProperty, value);
        }

        /// <summary>
        /// The timer runs only while indeterminate; left running, it would keep redrawing the
        /// control after it switched back to showing a value.
        /// </summary>
        private static void IsIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var timer = ((CircleProgress)d)._timer;
            if ((bool)e.NewValue)
            {
                timer.Start();
            }
            else
            {
                timer.Stop();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // A zero-sized element draws nothing; otherwise ticks span 0.55 to 0.9 of the largest
            // centred circle.
            var radius = Math.Min(ActualWidth, ActualHeight) / 2;
            if (radius <= 0)
            {
                return;
            }
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // At least one pixel thick: radius 20 gives 4, radius 3 gives 1.
            var lit = new Pen(new SolidColorBrush(TickColor), Math.Max(1, radius / 5));
            var unlit = new Pen(Brushes.LightGray, lit.Thickness);
            // Value is clamped to 0..100 and rounded to twelfths: 50 lights 6 ticks, 40 lights
            // round(4.8) = 5.
            var litCount = (int)Math.Round(Math.Min(Math.Max(Value, 0), 100) / 100 * TickCount);
            for (int i = 0; i < TickCount; i++)
            {
                // Adding TickCount keeps the difference non-negative before the modulo: with
                // _phase 11, ticks 11, 0 and 1 are lit.
                var on = IsIndeterminate ? (i - _phase + TickCount) % TickCount < 3 : i < litCount;
                // Subtracting π/2 puts tick 0 at the top, and because screen Y grows downward,
                // rising i runs clockwise.
                var angle = 2 * Math.PI * i / TickCount - Math.PI / 2;
                var direction = new Vector(Math.Cos(angle), Math.Sin(angle));
                drawingContext.DrawLine(on ? lit : unlit, center + direction * radius * 0.55, center + direction * radius * 0.9);
            }
        }
    }
}
