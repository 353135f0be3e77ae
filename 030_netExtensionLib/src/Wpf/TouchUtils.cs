using System;
using System.Windows;
using System.Windows.Input;

namespace netExtensionLib.Wpf
{
    /// <summary>
    /// Recognises a double tap: a second touch down on the same element within half a second (the
    /// default double click time) and near the first one.
    /// </summary>
    public class TouchUtils
    {
        private const double MaxDistance = 40;
        private const double MaxInterval = 500;
        private DateTime _lastTime = DateTime.MinValue;
        private Point _lastPoint;
        private IInputElement _lastElement;

        public bool IsDoubleTap(IInputElement element, TouchEventArgs e)
        {
            var point = e.GetTouchPoint(element).Position;
            var now = DateTime.Now;
            var isDouble = ReferenceEquals(element, _lastElement)
                && (now - _lastTime).TotalMilliseconds <= MaxInterval
                && (point - _lastPoint).Length <= MaxDistance;
            // A recognised double tap starts a new pair, so a third tap is not a second double tap.
            _lastTime = isDouble ? DateTime.MinValue : now;
            _lastPoint = point;
            _lastElement = element;
            return isDouble;
        }
    }
}
