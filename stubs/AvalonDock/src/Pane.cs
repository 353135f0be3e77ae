// Stand-in for AvalonDock.Pane (AvalonDock 1.3, not served): a pane that keeps its contents as its items.
using System.Windows.Controls;

namespace AvalonDock
{
    public abstract class Pane : ItemsControl
    {
    }
}
