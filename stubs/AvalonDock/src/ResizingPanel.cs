// Stand-in for AvalonDock.ResizingPanel (AvalonDock 1.3, not served): lays its panes out along Orientation and keeps the
// ResizeWidth each pane asks for (a stack panel; no splitters).
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock
{
    public class ResizingPanel : StackPanel
    {
        public static readonly DependencyProperty ResizeWidthProperty = DependencyProperty.RegisterAttached("ResizeWidth",
            typeof(GridLength), typeof(ResizingPanel), new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static GridLength GetResizeWidth(DependencyObject element) => (GridLength)element.GetValue(ResizeWidthProperty);

        public static void SetResizeWidth(DependencyObject element, GridLength value) => element.SetValue(ResizeWidthProperty, value);
    }
}
