using System.Collections.Generic;

namespace JalvaRel.Data.PdDisplay
{
    /// <summary>
    /// The display settings of each device type. Devices that send pulses (with their arrival times, frequency and
    /// forms) get the defaults; the DALNORIO and RENVITOR units send matrices only, so their datasets have no
    /// pulses, arrival times, frequencies or reflectograms and empty PRPD views are hidden.
    /// </summary>
    public static class PdDisplaySettingsManager
    {
        private static readonly PdDisplaySettings MatrixOnly = new PdDisplaySettings
        {
            ContainsPulses = false,
            CanUseCustomFilters = false,
            IsTimeOfArrivalExists = false,
            IsFrequencyExists = false,
            IgnoreEmptyPrpd = true,
            ReflectogramNeeded = false,
            SeparateReflectogramNeeded = false,
        };

        private static readonly Dictionary<string, PdDisplaySettings> Items = new Dictionary<string, PdDisplaySettings>
        {
            { "DALNORIO", MatrixOnly },
            { "RENVITOR-DATMQTT", MatrixOnly },
        };

        public static PdDisplaySettings GetSettings(string deviceType)
        {
            return deviceType != null && Items.TryGetValue(deviceType, out var settings) ? settings : new PdDisplaySettings();
        }
    }
}
