using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace netExtensionLib.net4.Wpf
{
    /// <summary>
    /// Walks the WPF visual tree up or down from an element.
    /// </summary>
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T, or null.
        /// </summary>
        public static T FindVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var parent = child == null ? null : VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// Every descendant of type T, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    yield return found;
                foreach (var item in FindVisualChildren<T>(child))
                    yield return item;
            }
        }

        /// <summary>
        /// The first descendant of type T, or null.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            foreach (var child in FindVisualChildren<T>(parent))
                return child;
            return null;
        }
    }
}
