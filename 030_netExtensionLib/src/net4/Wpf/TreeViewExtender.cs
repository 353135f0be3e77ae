using System.Windows.Controls;

namespace netExtensionLib.net4.Wpf
{
    /// <summary>
    /// Finding the item containers of a tree.
    /// </summary>
    public static class TreeViewExtender
    {
        /// <summary>
        /// The container (e.g. TreeViewItem) of the data item content, searched through the containers that exist
        /// (expanded levels); null when none shows it.
        /// </summary>
        public static T GetChildByContent<T>(ItemsControl root, object content) where T : ItemsControl
        {
            if (root == null)
                return null;
            if (root.ItemContainerGenerator.ContainerFromItem(content) is T found)
                return found;
            foreach (var item in root.Items)
            {
                var child = root.ItemContainerGenerator.ContainerFromItem(item) as ItemsControl;
                var result = GetChildByContent<T>(child, content);
                if (result != null)
                    return result;
            }
            return null;
        }
    }
}
