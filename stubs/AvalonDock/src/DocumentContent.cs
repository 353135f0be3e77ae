// Stand-in for AvalonDock.DocumentContent (AvalonDock 1.3, not served): content of a DocumentPane.
namespace AvalonDock
{
    public class DocumentContent : ManagedContent
    {
    }
}
