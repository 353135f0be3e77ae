// Stand-in for the Odyssey.Graphics.Charts and Odyssey.Graphics.Charts.Animation namespaces (Odyssey, not served):
// 021 DiLinWindow.xaml.cs imports both and uses none of their types; this empty marker makes both namespaces exist.
namespace Odyssey.Graphics.Charts.Animation
{
    internal static class NamespaceDoc
    {
    }
}
