using JalvaRel.Data.TDMM4PDv3;
using JalvaRel.IO.F73;
using JalvaRel.UI;
using Modbus.Utility;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalvaRel.Devices.TDMM4V3
{
    /// <summary>
    /// The TDMM4PDv3 setup block as the window edits it: the PD channels, the sync source and the
    /// presets (the *.cfg resources of this folder). GetSetup writes the edits back into the block and
    /// closes it with its Modbus CRC.
    /// </summary>
    class TDMM4V3ViewModel : BaseViewModel
    {
        private stSetup _setup;

        public TDMM4V3ViewModel(byte[] data)
        {
            _setup = Deserialize<stSetup>(data);
            PD = new ObservableCollection<PdChannel>();
            for (int i = 0; i < _setup.Channels.Length; i++)
            {
                var ch = _setup.Channels[i];
                var filter = _setup.ChFilters[i];
                PD.Add(new PdChannel(this)
                {
                    Index = i,
                    IsEnabled = ch.On == 1,
                    CHPhase = ch.CHPhase,
                    Sens = ch.ChannelSensitivity,
                    RatedVoltage = ch.RatedVoltage,
                    F2 = ch.FreqLimts[1] / 1000f,
                    F1 = ch.FreqLimts[0] / 1000f,
                    UseFFilter = ch.EnableFreqFiltering == 1,
                    Filter = new PdFilter(filter.Sources, filter.EnabledFilters),
                    TPW = ch.P[1] / 10f,
                    TPA = ch.P[2] / 10f,
                    TAW = ch.P[4],
                    TAA = ch.P[5],
                    TAWp = ch.PpC[1],
                    TAAp = ch.PpC[2]
                });
            }
            Sync = new PdSync(_setup.SetupInfo);
        }

        public ObservableCollection<PdChannel> PD { get; }

        public PdSync Sync { get; }

        public ConfigSet[] ConfigSets { get; } = typeof(TDMM4V3ViewModel).Assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
            .Select(n => new ConfigSet { Resource = n })
            .ToArray();

        public byte[] GetSetup()
        {
            var setup = _setup;
            for (int i = 0; i < PD.Count; i++)
            {
                PD[i].Set(ref setup.Channels[i], ref setup.ChFilters[i], ref setup.CDMFilter);
            }
            Sync.Set(ref setup.SetupInfo);
            setup.CRC = 0;
            var bytes = Serialize(setup);
            var crc = ModbusUtility.CalculateCrc(bytes.Take(bytes.Length - 2).ToArray());
            bytes[bytes.Length - 2] = crc[0];
            bytes[bytes.Length - 1] = crc[1];
            return bytes;
        }

        public static byte[] GetResourceBytes(string resource)
        {
            using (var stream = typeof(TDMM4V3ViewModel).Assembly.GetManifestResourceStream(resource))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static byte[] Serialize<T>(T value) => Data.Extensions.Serialize(value);

        public static T Deserialize<T>(byte[] data) => Data.Extensions.Deserialize<T>(data);
    }
}
