using System;
using System.Collections.Generic;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// The live reader of each device type that has one.
    /// </summary>
    public static class MonitoringDataReaderPlugins
    {
        private static readonly Dictionary<string, Func<IMonitoringDataReader>> Readers = new Dictionary<string, Func<IMonitoringDataReader>>(StringComparer.OrdinalIgnoreCase)
        {
            { "CDM-6/15/30/45", () => new Cdm6153045OnlineReader() },
            { "CDM-15", () => new Cdm6153045OnlineReader() },
            { "CDM-30", () => new Cdm6153045OnlineReader() },
            { "CDM-45", () => new Cdm6153045OnlineReader() },
        };

        /// <summary>
        /// A new reader for the device type; NotSupportedException for a type without live data.
        /// </summary>
        public static IMonitoringDataReader GetMonitorDataReader(string deviceType)
        {
            Func<IMonitoringDataReader> create;
            if (deviceType == null || !Readers.TryGetValue(deviceType, out create))
                throw new NotSupportedException($"No live data reader for device type {deviceType}.");
            return create();
        }
    }
}
