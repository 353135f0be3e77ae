/*
 * Computes how large a canvas must be to hold its children, from each child's attached
 * Left/Right/Top/Bottom offsets and its measured desired size; the nullable max/min helpers make
 * an empty canvas measure as zero.
 */
using netExtensionLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Circuit
{
    public static class CanvasTools
    {
        /// <summary>
        /// Returns null rather than throwing on an empty sequence; the sequence is enumerated
        /// twice.
        /// </summary>
        public static T? MaxOrNullable<T>(this IEnumerable<T> that) where T : struct, IComparable
            => that.Any() ? that.Max() : default(T?);

        public static T? MinOrNullable<T>(this IEnumerable<T> that) where T : struct, IComparable
            => that.Any() ? that.Min() : default(T?);

        public static Size MeasureCanvas(this Canvas source, Size constraint)
        {
            var size = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // Unlimited space lets DesiredSize report each child's natural size before extents are
            // computed.
            foreach (UIElement child in source.Children) child.Measure(size);
            var maxWidth = 0.0;
            // Width starts at the farthest right edge of left-anchored children; children without
            // Left or Right add nothing.
            maxWidth = source.Children.Cast<UIElement>().Where(child => !double.IsNaN(Canvas.GetLeft(child))).Select(child => Canvas.GetLeft(child) + child.DesiredSize.Width).MaxOrNullable() ?? 0;
            // Right-anchored children are placed against that width, and a negative position
            // widens it. Example: width 100, Right 30 and child width 90 give -20, so width
            // becomes 120.
            var left = source.Children.Cast<UIElement>().Where(child => !double.IsNaN(Canvas.GetRight(child))).Select(child => maxWidth - Canvas.GetRight(child) - child.DesiredSize.Width).MinOrNullable() ?? 0;
            if (left < 0) maxWidth += Math.Abs(left);
            var maxHeight = 0.0;
            maxHeight = source.Children.Cast<UIElement>().Where(child => !double.IsNaN(Canvas.GetTop(child))).Select(child => Canvas.GetTop(child) + child.DesiredSize.Height).MaxOrNullable() ?? 0;
            // The same rule applies vertically, so bottom-anchored children reaching above the top
            // add that overflow to the height.
            var bottom = source.Children.Cast<UIElement>().Where(child => !double.IsNaN(Canvas.GetBottom(child))).Select(child => maxHeight - Canvas.GetBottom(child) - child.DesiredSize.Height).MinOrNullable() ?? 0;
            if (bottom < 0) maxHeight += Math.Abs(bottom);
            return new Size(maxWidth, maxHeight);
        }
    }
}
