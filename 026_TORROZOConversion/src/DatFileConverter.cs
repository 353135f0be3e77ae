/*
 * Serializes partial-discharge measurements into a binary dat-file layout: a header block, a
 * sequence of pattern blocks each followed by its raw payload, and a closing end block. ConvertAC
 * writes four acoustic patterns (feature values, phase/amplitude pairs, flight-time pairs and a
 * downsampled waveform), ConvertPRPD writes a phase-resolved histogram, an optional per-period
 * amplitude grid and an optional zlib-compressed waveform block, and ConvertEmpty writes only a
 * header. Each converter fills every block from the same system and logical-node metadata, and
 * sets the header's pattern count to match the blocks it actually writes. All three finish the
 * same way: the total byte length is written into the first 4 bytes, then a CRC32 over everything
 * except the last 4 bytes is written into those last 4 bytes. Scale and GetPeriod are the shared
 * helpers that turn measurements into clamped grid indices and period numbers.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using Ionic.Zlib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TORROZO.Conversion.ZaltadexOld;

namespace TORROZO.Conversion
{
    /// <summary>
    /// Stateless converters; each call builds its whole file in memory and returns it as one byte
    /// array.
    /// </summary>
    public static class DatFileConverter
    {
        /// <summary>
        /// NaN written into the lower and higher frequency fields of the pattern blocks, for
        /// patterns that carry no frequency band.
        /// </summary>
        static readonly float NOFREQ = float.NaN;


        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps the result to
        /// that range, so callers can use it directly as an array index without a bounds check.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            // Example: Scale(90, 0, 360, 0, 255) = 0 + 90 / 360 * 255 = 63.75.
            var res = minScale + (value - min) / (max - min) * (maxScale - minScale);
            // When min equals max the division gives NaN or infinity; returning minScale puts such
            // values into the first bin, e.g. a one-column matrix maps to its MinX.
            if (double.IsNaN(res) || double.IsInfinity(res))
                return minScale;
            if (res < minScale)
                return minScale;
            if (res > maxScale)
                return maxScale;
            return res;
        }

        /// <summary>
        /// Turns a pulse's arrival time into a fractional period number; callers truncate it to an
        /// int row index.
        /// </summary>
        static double GetPeriod(IComplexPulse complexPulse, int periodCount, double periodLenght)
        {
            // Arrival time is divided by 1000 before the period length. Example: arrival 45 with
            // period length 0.02 gives 45 / 1000 / 0.02 = 2.25, so row 2.
            var x = (double)complexPulse.ActualTimeOfArrival / 1000 / periodLenght;

            // Clamps into [0, periodCount] inclusive, so the result can equal periodCount; the
            // caller skips rows past its grid.
            if (x < 0)
                x = 0;
            else if (x >= periodCount)
                x = periodCount;

            return x;
        }

        /// <summary>
        /// Builds an acoustic dat file for one channel. peak, rms, f1 and f2 are stored multiplied
        /// by 1000 in a feature pattern, and the channel's pulses feed the phase and flight-time
        /// patterns. The waveform comes from the acoustic channel whose Number equals
        /// channel.Number, taking every downsample-th point.
        /// </summary>
        public static byte[] ConvertAC(IPdDevice<IComplexPulse> data, 
                                        PdChannel<IComplexPulse> channel, 
                                        AcousticDevice acDEvice, 
                                        UserCodeICU sys, 
                                        LogicalNode ln, 
                                        DateTime time, 
                                        Dictionary<PDType, byte> pdexpert, 
                                        float peak, 
                                        float rms, 
                                        float f1, 
                                        float f2, 
                                        Weather weather = Weather.Default, 
                                        byte hum = 50, 
                                        float tem = 25.0f,
                                        int downsample = 4)
        {
            // Header fields shared by all converters; strings are written into fixed-size fields
            // of 32 or 128.
            DatfileHeader header = Utils.DatFileUtils.Create<DatfileHeader>();
            header.deviceFirmwareVersion = Utils.DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            header.deviceManufacturer = Utils.DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            header.deviceModel = Utils.DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            header.deviceSerialNo = Utils.DatFileUtils.ToUnicode(sys.DeviceSerialNo, 32);
            header.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            // Line frequency is the reciprocal of the device period, e.g. Period 0.02 gives 50.
            header.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            header.humidity = hum;
            header.temperature = FloatMarshal.ToBytes(tem);
            // Four patterns follow: feature, phase, flight-time and waveform, in that order.
            header.patternCount = 4;
            header.standardVersion = Utils.DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            header.substationCode = Utils.DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            header.substationName = Utils.DatFileUtils.ToUnicode(sys.SubstationName, 128);
            header.weather = (byte)weather;
            Utils.DatFileUtils.Fill(header.reserved, 255);

            ACFeaturePattern featurePattern = Utils.DatFileUtils.Create<ACFeaturePattern>();
            featurePattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            featurePattern.bandwidth = 255;
            featurePattern.channel = (short)channel.Number;
            featurePattern.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, featurePattern.HVEquipmentCode.Length);
            featurePattern.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, featurePattern.HVEquipmentName.Length);
            featurePattern.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            featurePattern.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            featurePattern.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            featurePattern.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            featurePattern.patternType = (byte)PatternType.AC_Feature;
            featurePattern.dataType = (int)DataType.FLOAT;
            featurePattern.maxLimit = FloatMarshal.ToBytes(5000);
            featurePattern.minLimit = FloatMarshal.ToBytes(-5000);
            featurePattern.signalSource = 1;
            featurePattern.n = 4;
            featurePattern.sensorType = 255;
            // The feature pattern has no payload, so its length is just the struct size.
            featurePattern.dataLength = Marshal.SizeOf(featurePattern);
            // Amplitude values are multiplied by 1000 to match the mV unit set above.
            featurePattern.signalPeak = FloatMarshal.ToBytes(peak * 1000);
            featurePattern.signalRMS = FloatMarshal.ToBytes(rms * 1000);
            featurePattern.signalF1 = FloatMarshal.ToBytes(f1 * 1000);
            featurePattern.signalF2 = FloatMarshal.ToBytes(f2 * 1000);
            Utils.DatFileUtils.Fill(featurePattern.reserved, 255);
            featurePattern.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            featurePattern.higherFrequency = FloatMarshal.ToBytes(NOFREQ);

            // Each PD type's probability byte is written at the index equal to the enum value;
            // types absent from the dictionary keep whatever Create left there. The same copy is
            // repeated for every pattern below.
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                {
                    featurePattern.PDTypeProbability[(int)pair.Key] = pair.Value;
                }
            }
            Utils.DatFileUtils.CheckPrpb(featurePattern.PDTypeProbability);


            ACPhasePattern phasePattern = Utils.DatFileUtils.Create<ACPhasePattern>();
            phasePattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            phasePattern.channel = (short)channel.Number;
            phasePattern.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, phasePattern.HVEquipmentCode.Length);
            phasePattern.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, phasePattern.HVEquipmentName.Length);
            phasePattern.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            phasePattern.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            phasePattern.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            phasePattern.patternType = (byte)PatternType.AC_Phase;
            phasePattern.dataType = (int)DataType.FLOAT;
            phasePattern.maxLimit = FloatMarshal.ToBytes(5000);
            phasePattern.minLimit = FloatMarshal.ToBytes(-5000);
            phasePattern.signalSource = 1;
            phasePattern.n = channel.Count;
            phasePattern.sensorType = 255;
            // Each pulse contributes two 4-byte floats (phase, amplitude), so the payload is 8
            // bytes per pulse.
            phasePattern.dataLength = Marshal.SizeOf(phasePattern) + 2 * phasePattern.n * 4;
            Utils.DatFileUtils.Fill(phasePattern.reserved, 255);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                {
                    phasePattern.PDTypeProbability[(int)pair.Key] = pair.Value;
                }
            }
            Utils.DatFileUtils.CheckPrpb(phasePattern.PDTypeProbability);

            byte[] phaseData;
            // Writes the pulses in enumeration order as float pairs via BitConverter, so byte
            // order follows the running machine.
            using (var ms = new MemoryStream())
            {
                foreach(var pulse in channel)
                {
                    ms.Write(BitConverter.GetBytes((float)pulse.Phase), 0, 4);
                    ms.Write(BitConverter.GetBytes((float)pulse.ActualAmplitude * 1000), 0, 4);
                }

                phaseData = ms.ToArray();
            }



            // Accumulates the channel's pulses into a count grid with axis ranges MinX..MaxX and
            // MinY..MaxY.
            FlyTimeMatrix flyTimeSource = new FlyTimeMatrix();
            flyTimeSource.Append(channel);

            ACFlyPattern flyPattern = Utils.DatFileUtils.Create<ACFlyPattern>();
            flyPattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            flyPattern.channel = (short)channel.Number;
            flyPattern.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, flyPattern.HVEquipmentCode.Length);
            flyPattern.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, flyPattern.HVEquipmentName.Length);
            flyPattern.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            flyPattern.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            flyPattern.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            flyPattern.patternType = (byte)PatternType.AC_Flytime;
            flyPattern.dataType = (int)DataType.FLOAT;
            flyPattern.maxLimit = FloatMarshal.ToBytes(5000);
            flyPattern.minLimit = FloatMarshal.ToBytes(-5000);
            flyPattern.signalSource = 1;
            flyPattern.n = channel.Count;
            flyPattern.sensorType = 255;
            // Provisional values; both dataLength and n are replaced once the flight-time payload
            // is built and its pair count is known.
            flyPattern.dataLength = Marshal.SizeOf(phasePattern) + 2 * phasePattern.n * 4;
            flyPattern.intervalUnit = 3;
            Utils.DatFileUtils.Fill(flyPattern.reserved, 255);
            if(pdexpert != null)
            {
                foreach (var pair in pdexpert)
                {
                    flyPattern.PDTypeProbability[(int)pair.Key] = pair.Value;
                }
            }
            Utils.DatFileUtils.CheckPrpb(flyPattern.PDTypeProbability);

            int flycount = 0;

            byte[] flyData;
            using (var ms = new MemoryStream())
            {
                // Walks the grid column by column. Every non-empty cell is expanded back into that
                // many identical (fly, interval) pairs, so the payload has one pair per counted
                // entry.
                int w = flyTimeSource.Matrix.GetLength(0);
                int h = flyTimeSource.Matrix.GetLength(1);
                for(int x = 0; x < w; x++)
                {
                    // Column index mapped to the X range. Example: w = 100, MinX 0, MaxX 20, x =
                    // 50 gives 50 / 99 * 20 ≈ 10.1.
                    float fly = (float)Scale(x, 0, w - 1, flyTimeSource.MinX, flyTimeSource.MaxX);
                    for (int y = 0; y < h; y++)
                    {
                        // The Y axis value is scaled by 1000 like the other amplitude-type values
                        // in this method.
                        float iv = (float)(Scale(y, 0, h - 1, flyTimeSource.MinY, flyTimeSource.MaxY) * 1000);
                        if(flyTimeSource.Matrix[x,y] > 0)
                        {
                            for(int cnt = 0; cnt < flyTimeSource.Matrix[x,y]; cnt++)
                            {
                                ms.Write(BitConverter.GetBytes(fly), 0, 4);
                                ms.Write(BitConverter.GetBytes(iv), 0, 4);
                                flycount++;
                            }
                        }
                    }
                }

                flyData = ms.ToArray();
            }

            // Final length and count reflect the expanded pairs, e.g. a grid holding 3 entries in
            // one cell yields n = 3 and 24 payload bytes.
            flyPattern.dataLength = Marshal.SizeOf(flyPattern) + flyData.Length;
            flyPattern.n = flycount;

            // The acoustic device must contain a channel with the same number, because its Points
            // and SamplingRate are read unconditionally below.
            AcousticChannel acChannel = acDEvice.FirstOrDefault(d => d.Number == channel.Number);

            ACWaveform waveformPattern = Utils.DatFileUtils.Create<ACWaveform>();
            waveformPattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            waveformPattern.channel = (short)channel.Number;
            waveformPattern.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, waveformPattern.HVEquipmentCode.Length);
            waveformPattern.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, waveformPattern.HVEquipmentName.Length);
            waveformPattern.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            waveformPattern.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            waveformPattern.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            waveformPattern.patternType = (byte)PatternType.AC_Waveform;
            waveformPattern.dataType = (int)DataType.FLOAT;
            waveformPattern.maxLimit = FloatMarshal.ToBytes(5000);
            waveformPattern.minLimit = FloatMarshal.ToBytes(-5000);
            waveformPattern.signalSource = 1;
            // Provisional count over all points; it is recomputed after downsampling.
            waveformPattern.n = acChannel.Points.Count;
            waveformPattern.sensorType = 255;
            waveformPattern.dataLength = Marshal.SizeOf(waveformPattern) + waveformPattern.n * 4;
            Utils.DatFileUtils.Fill(waveformPattern.reserved, 255);
            // The stored sample rate is divided by the same factor used to thin the points, so
            // time spacing stays consistent.
            waveformPattern.sampleRate = acChannel.SamplingRate / downsample;

            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                {
                    waveformPattern.PDTypeProbability[(int)pair.Key] = pair.Value;
                }
            }
            Utils.DatFileUtils.CheckPrpb(waveformPattern.PDTypeProbability);


            var wform = new List<float>();
            // Keeps indices 0, downsample, 2·downsample, …; downsample must be at least 1.
            // Example: 1000 points with downsample 4 give 250 samples, and 1001 points give 251.
            for (int i = 0; i < acChannel.Points.Count; i += downsample)
            {
                wform.Add(acChannel.Points[i].Amplitude);
            }
            waveformPattern.n = wform.Count;
            waveformPattern.dataLength = Marshal.SizeOf(waveformPattern) + waveformPattern.n * 4;

            var wformData = wform.ToArray();
            byte[] wformByteData = new byte[wformData.Length * 4];
            // Copies the float array as raw bytes in machine order, 4 bytes per sample.
            Buffer.BlockCopy(wformData, 0, wformByteData, 0, wformByteData.Length);



            // Blocks must be written in this order, each pattern struct immediately followed by
            // its payload. The feature pattern has none, and the end block comes last because the
            // CRC is placed in its final 4 bytes.
            byte[] data2 = null;
            using (var ms = new MemoryStream())
            {
                data2 = header.Serialize();
                ms.Write(data2, 0, data2.Length);

                data2 = featurePattern.Serialize();
                ms.Write(data2, 0, data2.Length);

                data2 = phasePattern.Serialize();
                ms.Write(data2, 0, data2.Length);


                ms.Write(phaseData, 0, phaseData.Length);

                data2 = flyPattern.Serialize();
                ms.Write(data2, 0, data2.Length);

                ms.Write(flyData, 0, flyData.Length);

                data2 = waveformPattern.Serialize();
                ms.Write(data2, 0, data2.Length);

                ms.Write(wformByteData, 0, wformByteData.Length);

                data2 = END().Serialize();
                ms.Write(data2, 0, data2.Length);
                data2 = ms.ToArray();
            }

            // The total file length overwrites the first 4 bytes of the serialized header.
            byte[] lendata = BitConverter.GetBytes(data2.Length);
            Buffer.BlockCopy(lendata, 0, data2, 0, 4);

            // The CRC is computed after the length patch, so it covers the length field. It spans
            // every byte except the last 4, which then receive it.
            byte[] crc32data = BitConverter.GetBytes(Utils.CRC32.Calculate(data2, data2.Length - 4));
            Buffer.BlockCopy(crc32data, 0, data2, data2.Length - 4, 4);

            return data2;
        }

        /// <summary>
        /// Wraps the data as a zlib stream using DotNetZip; ConvertPRPD uses it for the waveform
        /// user-data payload.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            return ZlibStream.CompressBuffer(data);
        }

        /// <summary>
        /// Builds a PRPD/PRPS dat file for one channel. The histogram comes either from the
        /// device's precomputed matrix for that channel or, without one, from the channel's usable
        /// pulses. The PRPS grid always comes from the pulses, and a synchronized waveform appendix
        /// adds a compressed user-data block.
        /// </summary>
        public static byte[] ConvertPRPD(IPdDevice<IComplexPulse> data,
                                        PdChannel<IComplexPulse> channel,
                                        UserCodeICU sys,
                                        LogicalNode ln,
                                        DateTime time,
                                        Dictionary<PDType, byte> pdexpert,
                                        Weather weather = Weather.Default,
                                        byte hum = 50,
                                        float tem = 25.0f)
        {
            DatfileHeader header = Utils.DatFileUtils.Create<DatfileHeader>();
            header.deviceFirmwareVersion = Utils.DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            header.deviceManufacturer = Utils.DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            header.deviceModel = Utils.DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            header.deviceSerialNo = Utils.DatFileUtils.ToUnicode(sys.DeviceSerialNo, 32);
            header.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            // Frequency is stored as float bytes and read back later to size the PRPS grid.
            header.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            header.humidity = hum;
            header.temperature = FloatMarshal.ToBytes(tem);
            // Starts at PRPD plus PRPS; it is lowered when there are no usable pulses and raised
            // when a waveform appendix exists.
            header.patternCount = 2;
            header.standardVersion = Utils.DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            header.substationCode = Utils.DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            header.substationName = Utils.DatFileUtils.ToUnicode(sys.SubstationName, 128);
            header.weather = (byte)weather;
            Utils.DatFileUtils.Fill(header.reserved, 255);

            // Null when the device has no matrix list or no matrix for this channel; that choice
            // drives both the unit selection and the histogram source below.
            IPdMatrix devMatrix = data.Matrix?.FirstOrDefault(i => i.Channel == channel.Number);

            // Defaults used when no matrix type applies: UHF patterns in dBm over -75..0.
            float minAmp = -75;
            float maxAmp = 0;
            PatternType prpdType = PatternType.UHF_PRPD;
            PatternType prpsType = PatternType.UHF_PRPS;
            AmplitudeUnit ampUnit = AmplitudeUnit.dBm;

            // Only pulses accepted by CanUsePulse feed the HF amplitude range, the fallback
            // histogram and the PRPS grid.
            var pulses = channel.Where((c) => ComplexPulseTools.CanUsePulse(c)).ToArray();
            if (pulses.Length == 0)
                header.patternCount--; // PRPS pattern is not written

            if (devMatrix != null)
            {
                // The matrix's measurement type picks the unit and pattern types, and its
                // MinAmp/MaxAmp become the stored amplitude limits.
                switch (devMatrix.MeasurementType)
                {
                    case MeasurementType.HF:
                        ampUnit = AmplitudeUnit.V;
                        prpdType = PatternType.HF_PRPD;
                        prpsType = PatternType.HF_PRPS;
                        maxAmp = (float)devMatrix.MaxAmp;
                        minAmp = (float)devMatrix.MinAmp;
                        break;
                    case MeasurementType.PD_AC:
                        ampUnit = AmplitudeUnit.mV;
                        prpdType = PatternType.AC_PRPD;
                        prpsType = PatternType.AC_PRPS;
                        maxAmp = (float)devMatrix.MaxAmp;
                        minAmp = (float)devMatrix.MinAmp;
                        break;
                    // PD_AV shares the AC pattern types with PD_AC but is stored in dBuV.
                    case MeasurementType.PD_AV:
                        ampUnit = AmplitudeUnit.dBuV;
                        prpdType = PatternType.AC_PRPD;
                        prpsType = PatternType.AC_PRPS;
                        maxAmp = (float)devMatrix.MaxAmp;
                        minAmp = (float)devMatrix.MinAmp;
                        break;
                    case MeasurementType.TeV:
                        ampUnit = AmplitudeUnit.dBmV;
                        prpdType = PatternType.TEV_PRPD;
                        prpsType = PatternType.TEV_PRPS;
                        maxAmp = (float)devMatrix.MaxAmp;
                        minAmp = (float)devMatrix.MinAmp;
                        break;
                    // Other measurement types keep the UHF defaults, including the -75..0 range.
                    default:
                        break;
                }
            }
            else
            {
                // Without a matrix, only HF channels change the defaults; any other channel stays
                // UHF/dBm.
                if(channel.IsHF || channel.MeasurementType == MeasurementType.HF)
                {
                    ampUnit = AmplitudeUnit.V;
                    prpdType = PatternType.HF_PRPD;
                    prpsType = PatternType.HF_PRPS;
                    maxAmp = 5;
                    minAmp = -5;

                    // With usable pulses the range is fitted to their actual amplitudes, replacing
                    // the ±5 fallback.
                    if (pulses.Length > 0)
                    {
                        maxAmp = (float)pulses.Max(i => i.ActualAmplitude);
                        minAmp = (float)pulses.Min(i => i.ActualAmplitude);
                    }
                }
            }

            PRPD_PRPS prpd = Utils.DatFileUtils.Create<PRPD_PRPS>();
            prpd.amplitudeUnit = (byte)ampUnit;
            prpd.bandwidth = 255;
            prpd.channel = (short)channel.Number;
            prpd.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, prpd.HVEquipmentCode.Length);
            prpd.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, prpd.HVEquipmentName.Length);
            prpd.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            prpd.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            prpd.patternGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            prpd.patternType = (byte)prpdType;
            prpd.dataType = (int)DataType.INT32;
            prpd.maxLimit = FloatMarshal.ToBytes(maxAmp);
            prpd.minLimit = FloatMarshal.ToBytes(minAmp);
            prpd.signalSource = 1;
            // Grid dimensions default to 256×256 and are only ever lowered to the matrix's Mx and
            // My, never raised.
            prpd.m = 256;
            prpd.n = 256;
            if (devMatrix != null && devMatrix.Mx < prpd.m)
                prpd.m = devMatrix.Mx;
            if (devMatrix != null && devMatrix.My < prpd.n)
                prpd.n = devMatrix.My;
            // Payload is m·n 32-bit counts after the struct.
            prpd.dataLength = prpd.m * prpd.n * 4 + Marshal.SizeOf(prpd);
            Utils.DatFileUtils.Fill(prpd.reserved, 255);
            prpd.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            prpd.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                {
                    prpd.PDTypeProbability[(int)pair.Key] = pair.Value;
                }
            }
            Utils.DatFileUtils.CheckPrpb(prpd.PDTypeProbability);

            // Indexed [phase bin, amplitude bin]; all counts start at zero.
            int[,] prpdData = new int[prpd.m, prpd.n];

            if(devMatrix == null)
            {
                foreach (var pulse in pulses)
                {
                    // Phase 0..360 maps to 0..m-1 with banker's rounding. Example: m = 256, phase
                    // 180 gives 127.5, which Math.Round turns into 128. Clamping in Scale keeps
                    // both indices in range.
                    var phd = (int)Math.Round(Scale(pulse.Phase, 0, 360, 0, prpd.m - 1));
                    // The limits are read back from their float bytes, so binning uses exactly the
                    // values stored in the file.
                    var ampd = (int)Math.Round(Scale(pulse.ActualAmplitude, FloatMarshal.ToFloat(prpd.minLimit), FloatMarshal.ToFloat(prpd.maxLimit), 0, prpd.n - 1));
                    prpdData[phd, ampd]++;
                }
            }
            else
            {
                // An existing matrix with no items leaves the histogram all zeros.
                if(devMatrix.Items.Count > 0)
                {
                    foreach (var c in devMatrix.Items)
                    {
                        // Matrix column index is first converted to degrees so the phase shifts
                        // can be applied in degrees.
                        double x = Scale(c.X, 0, devMatrix.Mx - 1, 0, 360);
                        x = ComplexPulseTools.ShiftPhase(x, devMatrix.ChannelShift); // mask phase shift
                        if (devMatrix.AdditionalShift.HasValue)
                            x = ComplexPulseTools.ShiftPhase(x, devMatrix.AdditionalShift.Value); // mask phase shift
                        if (devMatrix.ChannelPhase != devMatrix.ChannelPhaseUser)
                            x = ComplexPulseTools.ShiftPhase(x, devMatrix.ChannelPhase, devMatrix.ChannelPhaseUser); // user phaseshift


                        var phd = (int)Math.Round(Scale(x, 0, 360, 0, prpd.m - 1));
                        // Row index is mapped to the matrix's own amplitude range, then to the
                        // stored limits, then onto the n amplitude bins. When the limits equal
                        // MinAmp/MaxAmp this amounts to a proportional mapping from My-1 rows onto
                        // n-1 bins.
                        var ampd = (int)Math.Round(Scale(Scale(c.Y, 0, devMatrix.My - 1, devMatrix.MinAmp, devMatrix.MaxAmp), FloatMarshal.ToFloat(prpd.minLimit), FloatMarshal.ToFloat(prpd.maxLimit), 0, prpd.n - 1));
                        // Matrix cells carry counts, so they are added rather than incremented;
                        // cells landing in the same bin after reduction or shifting accumulate.
                        prpdData[phd, ampd] += c.Count;
                    }
                }
            }

            byte[] prpdDataBytes = new byte[prpd.m * prpd.n * 4];
            // Multidimensional arrays are copied row-major, so all amplitude bins for phase bin 0
            // come first, then phase bin 1, and so on.
            Buffer.BlockCopy(prpdData, 0, prpdDataBytes, 0, prpdDataBytes.Length);

            PRPD_PRPS prps = Utils.DatFileUtils.Create<PRPD_PRPS>();
            prps.amplitudeUnit = (byte)ampUnit;
            prps.bandwidth = 255;
            prps.channel = (short)channel.Number;
            prps.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, prps.HVEquipmentCode.Length);
            prps.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, prps.HVEquipmentName.Length);
            prps.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            prps.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            prps.patternGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            prps.patternType = (byte)prpsType;
            prps.dataType = (int)DataType.FLOAT;
            prps.maxLimit = FloatMarshal.ToBytes(maxAmp);
            prps.minLimit = FloatMarshal.ToBytes(minAmp);
            prps.signalSource = 1;

            // PRPS uses the same phase-bin cap as PRPD but has no amplitude axis; its second
            // dimension is periods.
            prps.m = 256;
            if (devMatrix != null && devMatrix.Mx < prps.m)
                prps.m = devMatrix.Mx;

            // Number of periods stored, from measurement length times frequency. Example:
            // MeasureLength 1 at 50 gives p = 50.
            prps.p = (int)Math.Round(channel.MeasureLength * FloatMarshal.ToFloat(header.frequency));

            prps.dataLength = prps.m * prps.p * 4 + Marshal.SizeOf(prps);
            Utils.DatFileUtils.Fill(prps.reserved, 255);
            prps.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            prps.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                {
                    prps.PDTypeProbability[(int)pair.Key] = pair.Value;
                }
            }
            Utils.DatFileUtils.CheckPrpb(prps.PDTypeProbability);

            // Indexed [period, phase bin], holding an amplitude per cell rather than a count.
            float[,] prpsData = new float[prps.p, prps.m];

            double measlenght = data.Period;
            // Separate period count used only for clamping in GetPeriod, at least 1. It is derived
            // from the period itself rather than the rounded float frequency, so it need not equal
            // p.
            int periodCount = (int)Math.Max(Math.Round(channel.MeasureLength / measlenght), 1);

            // NaN marks cells with no pulse.
            for (int y = 0; y < prps.p; y++)
            {
                for (int x = 0; x < prps.m; x++)
                {
                    prpsData[y, x] = float.NaN;
                }
            }

            foreach (var pulse in pulses)
            {
                // GetPeriod can return periodCount, which may reach or exceed p; such pulses are
                // dropped by the check below.
                int py = (int)GetPeriod(pulse, periodCount, measlenght);
                // Phase bin is truncated here rather than rounded as in the PRPD histogram.
                // Example: m = 256, phase 180 gives 127.5, so bin 127.
                int px = (int)Scale(pulse.Phase, 0, 360, 0, prps.m - 1);

                if (py >= prps.p)
                    continue;

                // One amplitude per cell; a later pulse in the same period and phase bin replaces
                // an earlier one.
                prpsData[py, px] = (float)pulse.ActualAmplitude;
            }


            byte[] prpsDataBytes = new byte[prps.m * prps.p * 4];
            // Row-major copy, so the stored order is period by period, each row holding m phase
            // values.
            Buffer.BlockCopy(prpsData, 0, prpsDataBytes, 0, prpsDataBytes.Length);



            // Default struct that is serialized only when the appendix branch below fills it in.
            USER_DATA prpsPattern = new USER_DATA();

            byte[] usrData = null;


            // Only an appendix item of WaveformSync type that is also a WaveformAppendixSync
            // produces the user-data block; a null device or appendix skips it.
            var ap = data?.Appendix?.Items.FirstOrDefault(i => i.Type == AppendixType.WaveformSync);
            if (ap is WaveformAppendixSync wav)
            {
                // Counts the user-data block that is written after PRPS.
                header.patternCount++; // User data pattern
                usrData = Compress(wav.ToArray());


                prpsPattern = Utils.DatFileUtils.Create<USER_DATA>();
                prpsPattern.amplitudeUnit = (byte)ampUnit;
                prpsPattern.bandwidth = 255;
                prpsPattern.channel = (short)channel.Number;
                prpsPattern.HVEquipmentCode = Utils.DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, prps.HVEquipmentCode.Length);
                prpsPattern.HVEquipmentName = Utils.DatFileUtils.ToUnicode(ln.HVEquipmentName, prps.HVEquipmentName.Length);
                prpsPattern.testPositionCode = Utils.DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
                prpsPattern.testPositionName = Utils.DatFileUtils.ToUnicode(ln.TestPositionName, 128);
                prpsPattern.patternGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
                prpsPattern.patternType = 144;// predefined user data
                prpsPattern.dataType = (int)DataType.Byte; // compressed byte data
                prpsPattern.maxLimit = FloatMarshal.ToBytes(maxAmp);
                prpsPattern.minLimit = FloatMarshal.ToBytes(minAmp);
                prpsPattern.signalSource = 1;
                // Payload size is the compressed length, and dataLength adds the struct size to
                // it.
                prpsPattern.PayloadSize = usrData.Length;
                prpsPattern.UserDataType = USER_DATA_Type.CompressedSuncWaveform;
                prpsPattern.dataLength = prpsPattern.PayloadSize + Marshal.SizeOf(prpsPattern);
                Utils.DatFileUtils.Fill(prpsPattern.reserved, 255);
                prpsPattern.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
                prpsPattern.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            }


            // Order: header, PRPD struct plus counts, then optional PRPS and user-data blocks,
            // then the end block.
            byte[] data2 = null;

            using (var ms = new MemoryStream())
            {
                data2 = header.Serialize();
                ms.Write(data2, 0, data2.Length);

                data2 = prpd.Serialize();
                ms.Write(data2, 0, data2.Length);

                ms.Write(prpdDataBytes, 0, prpdDataBytes.Length);



                // The PRPS pattern is written only when usable pulses exist; patternCount was
                // lowered to match when the pulses were filtered.
                if (pulses.Length > 0)
                {
                    data2 = prps.Serialize();
                    ms.Write(data2, 0, data2.Length);

                    ms.Write(prpsDataBytes, 0, prpsDataBytes.Length);
                }

                if (usrData != null)
                {
                    data2 = prpsPattern.Serialize();
                    ms.Write(data2, 0, data2.Length);
                    ms.Write(usrData, 0, usrData.Length);
                }




                data2 = END().Serialize();
                ms.Write(data2, 0, data2.Length);
                data2 = ms.ToArray();
            }

            // Same finishing steps as ConvertAC: length into bytes 0..3 first, then CRC over all
            // but the last 4 bytes.
            byte[] lendata = BitConverter.GetBytes(data2.Length);
            Buffer.BlockCopy(lendata, 0, data2, 0, 4);

            byte[] crc32data = BitConverter.GetBytes(Utils.CRC32.Calculate(data2, data2.Length - 4));
            Buffer.BlockCopy(crc32data, 0, data2, data2.Length - 4, 4);

            return data2;
        }

        /// <summary>
        /// Produces a valid file with no patterns: only the header and end block, with the same
        /// length and CRC finishing steps.
        /// </summary>
        public static byte[] ConvertEmpty(UserCodeICU sys,
                                        DateTime time,
                                        Weather weather = Weather.Default,
                                        byte hum = 50,
                                        float tem = 25.0f)
        {
            DatfileHeader header = Utils.DatFileUtils.Create<DatfileHeader>();
            header.deviceFirmwareVersion = Utils.DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            header.deviceManufacturer = Utils.DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            header.deviceModel = Utils.DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            header.deviceSerialNo = Utils.DatFileUtils.ToUnicode(sys.DeviceSerialNo, 32);
            header.fileGenerationTime = Utils.DatFileUtils.ToTORROZOTime(time);
            // No device period is available here, so the frequency is fixed at 50.
            header.frequency = FloatMarshal.ToBytes(50);
            header.humidity = hum;
            header.temperature = FloatMarshal.ToBytes(tem);
            // Zero patterns, matching the fact that only the header and end block are written.
            header.patternCount = 0;
            header.standardVersion = Utils.DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            header.substationCode = Utils.DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            header.substationName = Utils.DatFileUtils.ToUnicode(sys.SubstationName, 128);
            header.weather = (byte)weather;
            Utils.DatFileUtils.Fill(header.reserved, 255);

            byte[] data = null;

            using (var ms = new MemoryStream())
            {
                data = header.Serialize();
                ms.Write(data, 0, data.Length);

                data = END().Serialize();
                ms.Write(data, 0, data.Length);
                data = ms.ToArray();
            }

            // Length patch must come before the CRC so the checksum includes it.
            byte[] lendata = BitConverter.GetBytes(data.Length);
            Buffer.BlockCopy(lendata, 0, data, 0, 4);

            byte[] crc32data = BitConverter.GetBytes(Utils.CRC32.Calculate(data, data.Length - 4));
            Buffer.BlockCopy(crc32data, 0, data, data.Length - 4, 4);

            return data;
        }
        /// <summary>
        /// Builds the closing block that every converter appends last; its final 4 bytes are
        /// overwritten with the CRC after serialization.
        /// </summary>
        private static DatFileEnd END()
        {
            var end = Utils.DatFileUtils.Create<DatFileEnd>();
            Utils.DatFileUtils.Fill(end.reserved, 255);

            return end;
        }
    }
}
