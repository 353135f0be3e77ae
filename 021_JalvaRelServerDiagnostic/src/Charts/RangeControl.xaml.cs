/*
 * The band is kept as fractions of the width and Arrange turns them into canvas positions from
 * ActualWidth. The thumb handlers only record which thumb is held, and Move does the dragging.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// A band selector over 0..1 of its width with two thumbs. A thumb is dragged from its mouse
    /// down until Release; the owner forwards mouse moves (Move) so the drag goes on outside the
    /// control. Each drag step raises RangeChanged; setting From/To does not.
    /// </summary>
    public partial class RangeControl : UserControl
    {
        /// <summary>
        /// The band starts as the whole width, 0 to 1.
        /// </summary>
        private double _from;
        private double _to = 1;
        /// <summary>
        /// The thumb being dragged, or null when no drag is in progress.
        /// </summary>
        private Rectangle _dragged;

        public RangeControl()
        {
            InitializeComponent();
        }

        public event RangeEventHandler RangeChanged;

        public double From
        {
            get { return _from; }
            // Each setter clamps only its own value. If From ends up above To, Arrange draws a
            // zero-width band.
            set { _from = Clamp(value); Arrange(); }
        }

        public double To
        {
            get { return _to; }
            set { _to = Clamp(value); Arrange(); }
        }

        public void Release()
        {
            _dragged = null;
        }

        public void Move(MouseEventArgs e)
        {
            // A move with the left button up, or before layout gives a width, ends the drag
            // instead of moving.
            if (_dragged == null || e.LeftButton != MouseButtonState.Pressed || ActualWidth <= 0)
            {
                _dragged = null;
                return;
            }
            // Converts the pointer to a fraction. On a 300-pixel control, x 150 gives 0.5, and x
            // -20 is clamped to 0.
            var x = Clamp(e.GetPosition(canvas).X / ActualWidth);
            // Each thumb stops at the other, so the drag cannot invert the band.
            if (_dragged == fromThumb)
                _from = Math.Min(x, _to);
            else
                _to = Math.Max(x, _from);
            Arrange();
            RangeChanged?.Invoke(this, new RangeEventArgs(_from, _to));
        }

        private static double Clamp(double value)
        {
            // NaN, for example from a zero width, becomes 0, and every other value is kept within
            // 0..1.
            return double.IsNaN(value) ? 0 : Math.Min(1, Math.Max(0, value));
        }

        private void Arrange()
        {
            // Before layout ActualWidth is 0 and everything sits at the left edge, so SizeChanged
            // calls Arrange again.
            var w = ActualWidth;
            Canvas.SetLeft(band, _from * w);
            band.Width = Math.Max(0, (_to - _from) * w);
            // The thumb's centre sits on the value, so half of it extends past each end of the
            // range.
            Canvas.SetLeft(fromThumb, _from * w - fromThumb.Width / 2);
            Canvas.SetLeft(toThumb, _to * w - toThumb.Width / 2);
        }

        private void fromThumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragged = fromThumb;
        }

        private void toThumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragged = toThumb;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Arrange();
        }
    }
}
