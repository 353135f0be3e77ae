/*
 * Finds the item container of type ItemContainer under a point in an ItemsControl by hit testing
 * and walking up the visual tree; it returns null when nothing is hit or no ancestor matches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Privilix.Portable
{
    public static class Utils
    {
        public static ItemContainer GetContainerAtPoint<ItemContainer>(this ItemsControl control, Point p)
            where ItemContainer : DependencyObject
        {
            var container = VisualTreeHelper.HitTest(control, p)?.VisualHit;
            if (container == null) return null;
            while (VisualTreeHelper.GetParent(container) != null && !(container is ItemContainer))
                container = VisualTreeHelper.GetParent(container);
            return container as ItemContainer;
        }
    }
}
