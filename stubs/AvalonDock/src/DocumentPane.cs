// Stand-in for AvalonDock.DocumentPane (AvalonDock 1.3, not served): a pane of DocumentContent items.
namespace AvalonDock
{
    public class DocumentPane : Pane
    {
    }
}
