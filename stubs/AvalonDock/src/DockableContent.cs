// Stand-in for AvalonDock.DockableContent (AvalonDock 1.3, not served): content of a DockablePane.
namespace AvalonDock
{
    public class DockableContent : ManagedContent
    {
    }
}
