/*
 * Resolves the header, pulse, source and matrix block type codes for a device type. A plugin
 * derived from BaseParamFeedbackPDAdd supplies the codes with Header fixed at 0, and the result is
 * cached per device type. Otherwise fixed defaults are returned without caching, so later calls
 * query the plugin again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins;

namespace Privilix.Portable
{
    public static class PulseBlockTypeHelper
    {
        static readonly ConcurrentDictionary<string, PulseBlockTypes> types = new ConcurrentDictionary<string, PulseBlockTypes>();
        public static PulseBlockTypes GetPulseBlockTypes(string deviceType)
        {
            // A cache hit returns before any plugin lookup.
            if (types.TryGetValue(deviceType, out PulseBlockTypes blockTypes))
                return blockTypes;
            var plugin = DeviceBrowserManager.GetPlugin(deviceType) as BaseParamFeedbackPDAdd;
            // Default codes 0, 1, 2 and 4 are used for devices without a matching plugin and are
            // never cached.
            if (plugin == null)
                return new PulseBlockTypes()
                {
                    Header = 0,
                    Matrix = 4,
                    Pulse = 1,
                    Source = 2,
                };
            blockTypes = new PulseBlockTypes()
            {
                Header = 0,
                Matrix = plugin.MatrixBlockType,
                Pulse = plugin.PulseBlockType,
                Source =plugin.SourceBlockType
            };
            if (!types.ContainsKey(deviceType))
                types.TryAdd(deviceType, blockTypes);
            return blockTypes;
        }

        /// <summary>
        /// Extension form that resolves by the device type of the measurement's parent.
        /// </summary>
        public static PulseBlockTypes GetPulseBlockTypes(this MeasureInfo info) => GetPulseBlockTypes(info.Parent.DeviceType);
    }
}
