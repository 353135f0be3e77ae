using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Privilix.Portable
{
    /// <summary>
    /// Visual-tree helpers for locating elements and pushing pending binding values to their
    /// sources.
    /// </summary>
    public static class UIHelpers
    {
        /// <summary>
        /// Finds a parent of a given item on the visual tree.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="child">A direct or indirect child of the
        /// queried item.</param>
        /// <returns>The first parent item that matches the submitted
        /// type parameter. If not matching item can be found, a null
        /// reference is being returned.</returns>
        public static T TryFindParent<T>(DependencyObject child)
          where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = GetParentObject(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                //use recursion to proceed with next level
                return TryFindParent<T>(parentObject);
            }
        }

        /// <summary>
        /// This method is an alternative to WPF's
        /// <see cref="VisualTreeHelper.GetParent"/> method, which also
        /// supports content elements. Do note, that for content elements,
        /// this method falls back to the logical tree of the element.
        /// </summary>
        /// <param name="child">The item to be processed.</param>
        /// <returns>The submitted item's parent, if available. Otherwise
        /// null.</returns>
        public static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null) return null;

            //handle content elements separately
            ContentElement contentElement = child as ContentElement;
            if (contentElement != null)
            {
                // Content elements such as text runs have no visual parent. Their content parent
                // is tried first, then the logical parent. Any other ContentElement with neither
                // gives null.
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;

                FrameworkContentElement fce = contentElement as FrameworkContentElement;
                return fce != null ? fce.Parent : null;
            }

            //if it's not a ContentElement, rely on VisualTreeHelper
            return VisualTreeHelper.GetParent(child);
        }

        /// <summary>
        /// Updates the binding sources for dependency properties
        /// that are provided as parameters.
        /// </summary>
        /// <param name="obj">Type <see cref="DependencyObject"/>.
        /// The element whose children's binding sources should
        /// be updated.</param>
        /// <param name="properties">Type <see cref="DependencyProperty"/>
        /// A list of properties to be updated. Those properties must
        /// exist on the given control.</param>
        /// <remarks>This method is most useful for Validation where
        /// data-bound elements do not have their binding sources updated
        /// until they lose focus an event. This method facilitates updating
        /// those controls.</remarks>
        public static void UpdateBindingSources(DependencyObject obj, params DependencyProperty[] properties)
        {
            foreach (DependencyProperty dp in properties)
            {
                BindingExpression be = BindingOperations.GetBindingExpression(obj, dp);
                if (be != null) be.UpdateSource();
            }

            // Walks every visual descendant. A child without one of the properties simply has no
            // binding expression, and is skipped.
            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
                UpdateBindingSources(VisualTreeHelper.GetChild(obj, i), properties);
        }

        /// <summary>
        /// The point is in the coordinates of reference. Returns the hit element itself when it is
        /// a T, otherwise its nearest T ancestor. Returns null when nothing is hit.
        /// </summary>
        public static T TryFindFromPoint<T>(UIElement reference, Point point)
            where T : DependencyObject
        {
            DependencyObject element = reference.InputHitTest(point) as DependencyObject;

            if (element == null) return null;
            else if (element is T) return (T)element;
            else return TryFindParent<T>(element);
        }
    }
}
