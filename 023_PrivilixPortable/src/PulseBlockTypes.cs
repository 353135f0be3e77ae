/*
 * Four integer block type codes; as a struct, each return is a copy.
 */
namespace Privilix.Portable
{
    public struct PulseBlockTypes
    {
        public int Header { get; set; }
        public int Pulse { get; set; }
        public int Source { get; set; }
        public int Matrix { get; set; }
    }
}
