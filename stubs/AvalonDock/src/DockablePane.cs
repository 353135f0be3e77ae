// Stand-in for AvalonDock.DockablePane (AvalonDock 1.3, not served): a pane of DockableContent items.
namespace AvalonDock
{
    public class DockablePane : Pane
    {
    }
}
