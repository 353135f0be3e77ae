/*
 * Holds one shared MemoryCacheManader for the whole program, created once on first use of the
 * class.
 */
using netExtensionLib.net4.Cache;

namespace JalvaRel.CommonObjects
{
    public static class DataChace
    {
        private static readonly MemoryCacheManader instance =
            new MemoryCacheManader(128, 20, 30);

        public static MemoryCacheManader Instance => instance;
    }
}
