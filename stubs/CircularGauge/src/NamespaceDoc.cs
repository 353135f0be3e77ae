// Stand-in for the CircularGauge.Core and CircularGauge.Core.TickMarkCaptions namespaces (CircularGauge, not served):
// 023 GisDMBrowser.cs imports both and uses none of their types; this empty marker makes both namespaces exist.
namespace CircularGauge.Core.TickMarkCaptions
{
    internal static class NamespaceDoc
    {
    }
}
