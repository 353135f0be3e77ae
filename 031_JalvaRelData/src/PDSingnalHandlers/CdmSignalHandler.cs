using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JalvaRel.Data.CDMv2;

namespace JalvaRel.Data.PDSingnalHandlers
{
    /// <summary>
    /// The signal handler of the CDM-family devices: header stParameters (CDMv2), pulse blocks CdmPulseBlock, source block
    /// (type 2) the pulse forms (PdWaveform), matrix block (type 4) the channels' PRPD tables, each a zlib-packed
    /// ushort[phase bin, amplitude bin] at PackedTableShift (PackedTableSize bytes) over ±MaxVoltage, reflectogram blocks
    /// (type 8, stTDRParam) the channels' Reflectogram. The TDMM4PD keeps its pulses in type 4 blocks and has no matrix
    /// (what the callers hand as its matrix is a pulse block); it and the TDMM4PDv2 need their setup block (the TDMM4PDv3
    /// stSetup: channels on, sensitivity, rated voltage). The CDM-15/30/45 keep headers of their own (CDM30/CDM45), which
    /// are not read, and their pulses in type 3 blocks.
    /// </summary>
    public class CdmSignalHandler : BasePdSignalHandler, IDeviceSignalHandlerDataBlock<IComplexPulse>
    {
        private readonly bool _setupNeeded;
        private readonly int _pulseBlockType;

        public CdmSignalHandler(string type, bool readsHeader, bool setupNeeded = false, int pulseBlockType = 3) : base(type, readsHeader)
        {
            _setupNeeded = setupNeeded;
            _pulseBlockType = pulseBlockType;
        }

        public override bool SetupNeeded => _setupNeeded;

        protected override uint GetStartTime(byte[] header) => header.Deserialize<stParameters>().StartTime;

        /// <summary>
        /// Header type 0, pulses types 1 and the type's older pulse block, source 2, matrix 4, setup the first block above
        /// 65535, the others (types 5 to 65535) as they are.
        /// </summary>
        public IPdDevice<IComplexPulse> FromDataBlocks(IEnumerable<IDataBlock> dataBlocks)
        {
            var blocks = dataBlocks.ToList();
            var header = blocks.FirstOrDefault(b => b.Type == 0);
            if (header == null)
                return null;
            return GetSignals(header.GetData(),
                blocks.Where(b => b.Type == 1 || b.Type == _pulseBlockType).Select(b => b.GetData()).ToList(),
                blocks.FirstOrDefault(b => b.Type > ushort.MaxValue)?.GetData(),
                blocks.FirstOrDefault(b => b.Type == 2)?.GetData(),
                blocks.FirstOrDefault(b => b.Type == 4)?.GetData(),
                blocks.Where(b => b.Type > 4 && b.Type <= ushort.MaxValue).Select(b => new SignalHandlerDataBlock(b.GetData(), b.Type)).ToList());
        }

        protected override PdChannelCollection<IComplexPulse> Decode(byte[] header, List<byte[]> pulseBlocks, byte[] setup, byte[] sourceData, byte[] matrix)
        {
            var device = new PdChannelCollection<IComplexPulse>();
            var parameters = ReadsHeader ? header.Deserialize<stParameters>() : default(stParameters);
            if (ReadsHeader)
            {
                device.Attributes.DeviceId = parameters.DeviceID;
                device.SyncType = parameters.SyncType;
                device.MaxChannels = stPDParameters.ChannelCount;
                for (int i = 0; i < stPDParameters.ChannelCount; i++)
                {
                    if (parameters.PDParameters.PDTableParam[i].On > 0)
                        SetHf(GetChannel(device, i), parameters.PDParameters.PDTableParam[i].ChannelSensitivity);
                }
            }
            var frequency = parameters.Frequency;
            if (_setupNeeded && setup != null)
            {
                var deviceSetup = setup.Deserialize<TDMM4PDv3.stSetup>();
                for (int i = 0; i < TDMM4PDv3.stSetup.ChannelCount; i++)
                {
                    if (deviceSetup.Channels[i].On == 0)
                        continue;
                    var channel = GetChannel(device, i);
                    SetHf(channel, deviceSetup.Channels[i].ChannelSensitivity);
                    channel.RatedVoltage = deviceSetup.Channels[i].RatedVoltage;
                }
                if (frequency <= 0)
                    frequency = deviceSetup.SetupInfo.SyncFrequency;
            }
            var forms = new List<IPulseSource>();
            foreach (var data in pulseBlocks)
            {
                var block = CdmPulseBlock.Read(data);
                var channel = GetChannel(device, block.Channel);
                SetHf(channel, block.Sensitivity);
                channel.MeasureLength = block.MeasureTime / 1000.0;
                if (frequency <= 0)
                    frequency = block.Frequency;
                var period = GetPeriod(block.Frequency);
                for (int i = 0; i < block.Periods.Length; i++)
                {
                    var pulse = new ComplexPulse(channel, block.Phases[i] / 100.0, block.Amplitudes[i], (block.Periods[i] + block.Phases[i] / 36000.0) * period * 1000);
                    channel.Add(pulse);
                    forms.Add(pulse);
                }
            }
            device.Period = GetPeriod(frequency);
            if (!ReadsHeader)
                device.MaxChannels = device.Values.Select(c => c.Number + 1).DefaultIfEmpty().Max();
            if (sourceData != null && sourceData.Length > 0 && forms.Count > 0)
                device.Waveform = new PdWaveform(forms) { Source = sourceData, PulseFormCount = forms.Count };
            if (ReadsHeader && _pulseBlockType != 4 && matrix != null && matrix.Length > 0)
                device.Matrix = ReadMatrix(parameters.PDParameters, matrix, device, 1 / device.Period);
            return device;
        }

        /// <summary>
        /// The reflectograms of the family whose header is read (type 8 blocks); the other blocks have no layout here.
        /// </summary>
        protected override void ReadOtherBlocks(PdChannelCollection<IComplexPulse> device, List<SignalHandlerDataBlock> blocks)
        {
            if (!ReadsHeader)
                return;
            foreach (var block in blocks.Where(b => b.Type == 8))
                ReadReflectogram(device, block.Data);
        }

        /// <summary>
        /// A type 8 block as 021's OnlineTDRWindowViewModel writes it: stTDRParam (channel one-based, dt in s, Coeff mV a
        /// count), then CountRFM signals of SizeRFM 16-bit counts. The channel's Reflectogram gets them in V, Dt in ns.
        /// </summary>
        private static void ReadReflectogram(PdChannelCollection<IComplexPulse> device, byte[] data)
        {
            var size = Marshal.SizeOf(typeof(stTDRParam));
            var parameters = data.Deserialize<stTDRParam>();
            if (parameters.NumChan == 0 || size + parameters.CountRFM * (long)parameters.SizeRFM * 2 > data.Length)
                throw new InvalidDataException("Not a reflectogram block.");
            var reflectogram = new Reflectogram { Dt = parameters.dt * 1e9 };
            for (int i = 0; i < parameters.CountRFM; i++)
            {
                var signal = new double[parameters.SizeRFM];
                for (int k = 0; k < signal.Length; k++)
                    signal[k] = BitConverter.ToInt16(data, size + (i * signal.Length + k) * 2) * parameters.Coeff / 1000.0;
                reflectogram.Items.Add(new RfmDataItem(reflectogram) { Signal = signal });
            }
            GetChannel(device, parameters.NumChan - 1).Reflectogram = reflectogram;
        }

        private static void SetHf(PdChannel<IComplexPulse> channel, float sensitivity)
        {
            channel.IsHF = true;
            channel.MeasurementType = MeasurementType.HF;
            channel.Sens = sensitivity;
        }

        private static MatrixCollection ReadMatrix(stPDParameters parameters, byte[] data, PdChannelCollection<IComplexPulse> device, double frequency)
        {
            var result = new MatrixCollection(device) { Frequency = frequency };
            int mx = parameters.PRPDTablePhaseResolution, my = parameters.PRPDTableAmplResolution;
            for (int i = 0; i < parameters.PDTableParam.Length; i++)
            {
                var table = parameters.PDTableParam[i];
                if (table.On == 0 || table.PackedTableSize == 0)
                    continue;
                if (table.PackedTableShift + (long)table.PackedTableSize > data.Length)
                    throw new InvalidDataException("PRPD table past the end of the matrix block.");
                var packed = new byte[table.PackedTableSize];
                Buffer.BlockCopy(data, (int)table.PackedTableShift, packed, 0, packed.Length);
                var counts = Ionic.Zlib.ZlibStream.UncompressBuffer(packed);
                var pattern = new DevicePdMatrix(result)
                {
                    Channel = i,
                    IsEnabled = true,
                    IsHf = true,
                    MeasurementType = MeasurementType.HF,
                    Sens = table.ChannelSensitivity,
                    Mx = mx,
                    My = my,
                    MinAmp = -table.MaxVoltage,
                    MaxAmp = table.MaxVoltage,
                    PDI = table.PDI,
                    Q02mV = table.Q02mV,
                    Freq = frequency,
                    MeasurementLenght = table.PRPDAvgs / frequency
                };
                for (int cell = 0; cell < mx * my && cell * 2 + 1 < counts.Length; cell++)
                {
                    var count = BitConverter.ToUInt16(counts, cell * 2);
                    if (count > 0)
                        pattern.Items.Add(new DevicePdMatrixItem { X = cell / my, Y = cell % my, Count = count });
                }
                result.Add(pattern);
            }
            return result;
        }
    }
}
