/*
 * Serializes partial-discharge measurements into binary .dat images held in memory. Each image is
 * a header record, then pattern records each followed by its raw payload, then an end record.
 * Every converter writes the same trailer: the first four bytes become the total length, and a
 * CRC32 of everything except the last four bytes goes into those last four bytes. ConvertAC writes
 * four acoustic patterns, and ConvertPRPD writes a phase-resolved histogram plus optional pulse,
 * appendix and time-domain patterns. ConvertEmpty writes a header with no patterns. The header's
 * patternCount must equal the number of pattern records actually written, so every optional branch
 * adjusts it.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using Ionic.Zlib;
using TORROZO.Conversion.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace TORROZO.Conversion.NorreLixTransform
{
    public static class DatFileConverter
    {
        /// <summary>
        /// Written into the lowerFrequency/higherFrequency fields of every pattern, so those fields
        /// hold NaN rather than a real band edge.
        /// </summary>
        private static readonly float NOFREQ = float.NaN;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (((value - min) / (max - min)) *
                                               (maxScale - minScale));
            if (double.IsNaN(result) || double.IsInfinity(result))
                return minScale;
            if (result < minScale)
                return minScale;
            if (result > maxScale)
                return maxScale;
            return result;
        }

        /// <summary>
        /// Turns a pulse's arrival time into a fractional period index: ActualTimeOfArrival / 1000
        /// / periodLenght. Negative results clamp to 0, and anything at or above periodCount clamps
        /// to periodCount itself, not periodCount - 1, so callers must still drop indices beyond
        /// their array. Example: arrival 30000 with period 20 gives 30000/1000/20 = 1.5, which a
        /// caller truncating to int reads as row 1.
        /// </summary>
        private static double GetPeriod(IComplexPulse complexPulse, int periodCount, double periodLenght)
        {
            var period = complexPulse.ActualTimeOfArrival / 1000.0 / periodLenght;
            if (period < 0)
                period = 0;
            else
            if (period >= periodCount)
                period = periodCount;
            return period;
        }

        /// <summary>
        /// Builds a four-pattern acoustic image: scalar features, a phase/amplitude scatter, a
        /// flight-time scatter expanded from a FlyTimeMatrix, and a decimated waveform from the
        /// acoustic device. The header, the pattern records and their payloads are serialized in
        /// that order, and the length and CRC are patched in last. peak, rms, f1 and f2 are
        /// multiplied by 1000 before storing, and the declared unit is mV.
        /// </summary>
        public static byte[] ConvertAC(
            IPdDevice<IComplexPulse> data,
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
            float tem = 25,
            int downsample = 4)
        {
            var datfileheader = DatFileUtils.Create<DatfileHeader>();
            datfileheader.deviceFirmwareVersion = DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            datfileheader.deviceManufacturer = DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            datfileheader.deviceModel = DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            datfileheader.deviceSerialNo = DatFileUtils.ToUnicode(sys.DeviceSerialNo, 32);
            datfileheader.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            // Header frequency is the reciprocal of the device period; a Period of 0.02 gives 50.
            datfileheader.frequency = FloatMarshal.ToBytes((float)(1.0 / data.Period));
            datfileheader.humidity = hum;
            datfileheader.temperature = FloatMarshal.ToBytes(tem);
            // Must stay equal to the four pattern records written below: feature, phase,
            // flight-time and waveform.
            datfileheader.patternCount = 4;
            datfileheader.standardVersion = DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            datfileheader.substationCode = DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            datfileheader.substationName = DatFileUtils.ToUnicode(sys.SubstationName, 128);
            datfileheader.weather = (byte)weather;
            DatFileUtils.Fill(datfileheader.reserved, 255);
            var pattern1 = DatFileUtils.Create<ACFeaturePattern>();
            pattern1.amplitudeUnit = (byte)(AmplitudeUnit.mV);
            pattern1.bandwidth = 255;
            pattern1.channel = (short)channel.Number;
            pattern1.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, pattern1.HVEquipmentCode.Length);
            pattern1.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, pattern1.HVEquipmentName.Length);
            pattern1.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            pattern1.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            pattern1.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            pattern1.frequency = FloatMarshal.ToBytes((float)(1.0 / data.Period));
            pattern1.patternType = (byte)(PatternType.AC_Feature);
            pattern1.dataType = 6;
            pattern1.maxLimit = FloatMarshal.ToBytes(5000);
            pattern1.minLimit = FloatMarshal.ToBytes(-5000);
            pattern1.signalSource = 1;
            pattern1.n = 4;
            pattern1.sensorType = 255;
            // The feature pattern carries no payload after its record, so dataLength is just the
            // record size.
            pattern1.dataLength = Marshal.SizeOf<ACFeaturePattern>();
            pattern1.signalPeak = FloatMarshal.ToBytes((float)(peak * 1000));
            pattern1.signalRMS = FloatMarshal.ToBytes((float)(rms * 1000));
            pattern1.signalF1 = FloatMarshal.ToBytes((float)(f1 * 1000));
            pattern1.signalF2 = FloatMarshal.ToBytes((float)(f2 * 1000));
            DatFileUtils.Fill(pattern1.reserved, 255);
            pattern1.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            pattern1.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            // Each PD type's enum byte value is used as the index into the probability array. A
            // null dictionary leaves the array as Create produced it, and the same loop repeats
            // for every pattern.
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                    pattern1.PDTypeProbability[((byte)pair.Key)] = (pair.Value);
            }

            DatFileUtils.CheckPrpb(pattern1.PDTypeProbability);
            var pattern2 = DatFileUtils.Create<ACPhasePattern>();
            pattern2.amplitudeUnit = (byte)(AmplitudeUnit.mV);
            pattern2.channel = (short)channel.Number;
            pattern2.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, pattern2.HVEquipmentCode.Length);
            pattern2.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, pattern2.HVEquipmentName.Length);
            pattern2.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            pattern2.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            pattern2.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            pattern2.patternType = (byte)(PatternType.AC_PhaseDistribution);
            pattern2.dataType = 6;
            pattern2.maxLimit = FloatMarshal.ToBytes(5000);
            pattern2.minLimit = FloatMarshal.ToBytes(-5000);
            pattern2.signalSource = 1;
            // One scatter point per pulse in the channel. The payload is two 4-byte floats per
            // point, which the dataLength below accounts for.
            pattern2.n = channel.Count;
            pattern2.sensorType = 255;
            pattern2.dataLength = Marshal.SizeOf<ACPhasePattern>() + 2 * pattern2.n * 4;
            DatFileUtils.Fill(pattern2.reserved, 255);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                    pattern2.PDTypeProbability[((byte)pair.Key)] = (pair.Value);
            }

            DatFileUtils.CheckPrpb(pattern2.PDTypeProbability);
            byte[] pattern2ByteData;
            using (MemoryStream ms = new MemoryStream())
            {
                // Writes phase, then amplitude times 1000, as native-order floats. This fixed
                // 8-byte stride per pulse is what makes dataLength = record size + 2 * n * 4 hold.
                foreach (IComplexPulse complexPulse in channel)
                {
                    ms.Write(BitConverter.GetBytes((float)complexPulse.Phase), 0, 4);
                    ms.Write(BitConverter.GetBytes((float)complexPulse.ActualAmplitude * 1000), 0, 4);
                }

                pattern2ByteData = ms.ToArray();
            }

            // The matrix is filled from the channel before its dimensions and axis ranges
            // (MinX/MaxX, MinY/MaxY) are read below.
            var matrix = new FlyTimeMatrix();
            matrix.Append(channel);
            var pattern3 = DatFileUtils.Create<ACFlyPattern>();
            pattern3.amplitudeUnit = (byte)(AmplitudeUnit.mV);
            pattern3.channel = (short)channel.Number;
            pattern3.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, pattern3.HVEquipmentCode.Length);
            pattern3.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, pattern3.HVEquipmentName.Length);
            pattern3.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            pattern3.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            pattern3.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            pattern3.patternType = (byte)(PatternType.AC_FlightTimeMatrix);
            pattern3.dataType = 6;
            pattern3.maxLimit = FloatMarshal.ToBytes(5000);
            pattern3.minLimit = FloatMarshal.ToBytes(-5000);
            pattern3.signalSource = 1;
            pattern3.n = channel.Count;
            pattern3.sensorType = 255;
            // Provisional values; both dataLength and n are replaced once the expanded payload is
            // known.
            pattern3.dataLength = Marshal.SizeOf<ACPhasePattern>() + 2 * pattern2.n * 4;
            pattern3.intervalUnit = 3;
            DatFileUtils.Fill(pattern3.reserved, 255);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                    pattern3.PDTypeProbability[((byte)pair.Key)] = (pair.Value);
            }

            DatFileUtils.CheckPrpb(pattern3.PDTypeProbability);
            // Counts every (time, amplitude) pair written, and becomes the final pattern3.n.
            var num = 0;
            byte[] pattern3ByteData;
            // The flight-time grid is expanded into a flat scatter list. Each cell with count c
            // emits c identical (time, amplitude) pairs. Example: with 11 rows spanning MinX 0 to
            // MaxX 100, row 2 maps to time 20, and a cell count of 3 there emits three pairs at
            // that time.
            using (MemoryStream ms = new MemoryStream())
            {
                // получаем размеры матрицы
                var rowsCount = matrix.Matrix.GetLength(0);
                var columnsCount = matrix.Matrix.GetLength(1);
                // перебираем строки матрицы
                for (int i = 0; i < rowsCount; i++)
                {
                    // преобразуем индекс на строку в значение на временной шкале
                    var time1 = (float)Scale(i, 0, rowsCount - 1, matrix.MinX, matrix.MaxX);
                    // Amplitude is scaled by 1000 to match the mV unit declared on the pattern.
                    for (int j = 0; j < columnsCount; j++)
                    {
                        // преобразуем индекс столбца в значение на шкале амплитуд
                        var amp = (float)(Scale(j, 0, columnsCount - 1, matrix.MinY, matrix.MaxY) * 1000);
                        // Empty or negative cells produce no points at all.
                        if (matrix.Matrix[i, j] <= 0)
                            continue;

                        for (int k = 0; k < matrix.Matrix[i, j]; k++)
                        {
                            ms.Write(BitConverter.GetBytes(time1), 0, 4);
                            ms.Write(BitConverter.GetBytes(amp), 0, 4);
                            num++;
                        }
                    }
                }

                pattern3ByteData = ms.ToArray();
            }

            // Final length and count come from the bytes actually produced: 8 bytes per emitted
            // pair.
            pattern3.dataLength = Marshal.SizeOf<ACFlyPattern>() + pattern3ByteData.Length;
            pattern3.n = num;
            // The acoustic device must contain a channel with the same number as the PD channel,
            // because its Points and SamplingRate are read directly below.
            var acCHannel = acDEvice.FirstOrDefault(d => d.Number == channel.Number);
            var acWaveForMPattern = DatFileUtils.Create<ACWaveform>();
            acWaveForMPattern.amplitudeUnit = (byte)(AmplitudeUnit.mV);
            acWaveForMPattern.channel = (short)channel.Number;
            acWaveForMPattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, acWaveForMPattern.HVEquipmentCode.Length);
            acWaveForMPattern.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, acWaveForMPattern.HVEquipmentName.Length);
            acWaveForMPattern.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            acWaveForMPattern.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            acWaveForMPattern.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            acWaveForMPattern.patternType = (byte)(PatternType.AC_Waveform);
            acWaveForMPattern.dataType = 6;
            acWaveForMPattern.maxLimit = FloatMarshal.ToBytes(5000);
            acWaveForMPattern.minLimit = FloatMarshal.ToBytes(-5000);
            acWaveForMPattern.signalSource = 1;
            // Provisional; n and dataLength are recomputed after decimation.
            acWaveForMPattern.n = acCHannel.Points.Count;
            acWaveForMPattern.sensorType = 255;
            acWaveForMPattern.dataLength = Marshal.SizeOf<ACWaveform>() + acWaveForMPattern.n * 4;
            DatFileUtils.Fill(acWaveForMPattern.reserved, 255);
            // The declared sample rate is divided by the same step used to decimate the points, so
            // a rate of 100000 with downsample 4 becomes 25000. downsample must be at least 1.
            acWaveForMPattern.sampleRate = acCHannel.SamplingRate / downsample;
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                    acWaveForMPattern.PDTypeProbability[((byte)pair.Key)] = (pair.Value);
            }

            DatFileUtils.CheckPrpb(acWaveForMPattern.PDTypeProbability);
            var list = new List<float>();
            // Keeps indices 0, downsample, 2*downsample and so on. Ten points with step 4 keep
            // indices 0, 4 and 8, giving 3 samples.
            for (int i = 0; i < acCHannel.Points.Count; i += downsample)
            {
                list.Add(acCHannel.Points[i].Amplitude);
            }

            acWaveForMPattern.n = list.Count;
            acWaveForMPattern.dataLength = Marshal.SizeOf<ACWaveform>() + acWaveForMPattern.n * 4;
            var waveForm = list.ToArray();
            var waveFormBytes = new byte[waveForm.Length * 4];
            // Copies the float array's raw bytes in the platform's native byte order, the same
            // order BitConverter produces for the other payloads.
            Buffer.BlockCopy(waveForm, 0, waveFormBytes, 0, waveFormBytes.Length);
            byte[] bytes = null;
            byte[] data1;
            // Write order is header, then each record immediately followed by its payload, then
            // the end record. A reader walks records by dataLength, so each record's dataLength
            // must match the bytes that follow it.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                bytes = datfileheader.Serialize<DatfileHeader>();
                memoryStream.Write(bytes, 0, bytes.Length);
                bytes = pattern1.Serialize<ACFeaturePattern>();
                memoryStream.Write(bytes, 0, bytes.Length);
                bytes = pattern2.Serialize<ACPhasePattern>();
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Write(pattern2ByteData, 0, pattern2ByteData.Length);
                bytes = pattern3.Serialize<ACFlyPattern>();
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Write(pattern3ByteData, 0, pattern3ByteData.Length);
                bytes = acWaveForMPattern.Serialize<ACWaveform>();
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Write(waveFormBytes, 0, waveFormBytes.Length);
                bytes = END().Serialize<DatFileEnd>();
                memoryStream.Write(bytes, 0, bytes.Length);
                data1 = memoryStream.ToArray();
            }

            // The first four bytes of the image are overwritten with its total length. The CRC32
            // is then computed over every byte except the last four and stored in those four
            // bytes, so the length must be patched before the CRC is taken.
            var fliesize = BitConverter.GetBytes(data1.Length);
            Buffer.BlockCopy(fliesize, 0, data1, 0, 4);
            var crc = BitConverter.GetBytes(CRC32.Calculate(data1, data1.Length - 4));
            Buffer.BlockCopy(crc, 0, data1, data1.Length - 4, 4);
            return data1;
        }

        /// <summary>
        /// Compresses with zlib framing through Ionic.Zlib. ConvertPRPD uses it for the waveform
        /// appendix payload.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            return ZlibStream.CompressBuffer(data);
        }

        /// <summary>
        /// Builds a PRPD/PRPS image for one channel. Amplitude units, pattern types and limits are
        /// chosen from the device matrix, or from the channel when no matrix exists. A
        /// phase/amplitude count histogram is filled, and, when usable pulses exist, a
        /// period-by-phase amplitude grid. An optionally compressed waveform appendix and a
        /// reflectogram time-domain pattern are appended when present. Returns the image together
        /// with the pulse statistics computed for both patterns.
        /// </summary>
        public static Result ConvertPRPD(
            IPdDevice<IComplexPulse> data,
            PdChannel<IComplexPulse> channel,
            UserCodeICU sys,
            LogicalNode ln,
            DateTime time,
            Dictionary<PDType, byte> pdexpert,
            Weather weather = Weather.Default,
            byte hum = 50,
            float tem = 25)
        {
            var datfileheader = DatFileUtils.Create<DatfileHeader>();
            datfileheader.deviceFirmwareVersion = DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            datfileheader.deviceManufacturer = DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            datfileheader.deviceModel = DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            datfileheader.deviceSerialNo = DatFileUtils.ToUnicode(sys.DeviceSerialNo, 32);
            datfileheader.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            datfileheader.frequency = FloatMarshal.ToBytes((float)(1.0 / data.Period));
            datfileheader.humidity = hum;
            datfileheader.temperature = FloatMarshal.ToBytes(tem);
            // Starts at PRPD + PRPS. It is decremented when there are no usable pulses and
            // incremented for the appendix and the reflectogram, mirroring the conditional writes
            // further down.
            datfileheader.patternCount = 2;
            datfileheader.standardVersion = DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            datfileheader.substationCode = DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            datfileheader.substationName = DatFileUtils.ToUnicode(sys.SubstationName, 128);
            datfileheader.weather = (byte)weather;
            DatFileUtils.Fill(datfileheader.reserved, 255);
            // The device's pre-accumulated matrix for this channel. It is null when data.Matrix is
            // null or no entry matches the channel number, and that choice selects the histogram
            // source below.
            var matrix = data.Matrix?.FirstOrDefault(i => i.Channel == channel.Number);
            // получаем наибольшую известную амплитуду в паттерне
            float max = 0;
            // получаем наименьшую известную амплитуду в паттерне
            float min = -75;
            // Defaults describe a UHF measurement in dBm with limits -75..0. These apply when no
            // case below matches.
            var prpdpt = PatternType.UHF_PRPD;
            var prpspt = PatternType.UHF_PRPS;
            var amplitudeunits = AmplitudeUnit.dBm;
            var timepattenrtpe = PatternType.RF_TimeDomain;
            // Only pulses passing CanUsePulse feed the histogram, the PRPS grid and the PRPS
            // statistics.
            var pulses = channel.Where(c => c.CanUsePulse()).ToArray();
            if (pulses.Length == 0)
                datfileheader.patternCount--; // PRPS pattern is not written
            if (matrix != null)
            {
                // Measurement types not listed keep the UHF defaults, including the -75..0 limits.
                // Only Hf changes the time-domain pattern type, and RF reuses the AC pattern types
                // with dBuV units.
                switch (matrix.MeasurementType)
                {
                    case MeasurementType.Hf:
                        amplitudeunits = AmplitudeUnit.V;
                        prpdpt = PatternType.HF_PRPD;
                        prpspt = PatternType.HF_PRPS;
                        max = (float)matrix.MaxAmp;
                        min = (float)matrix.MinAmp;
                        timepattenrtpe = PatternType.HF_TimeDomain;
                        break;
                    case MeasurementType.Ac:
                        amplitudeunits = AmplitudeUnit.mV;
                        prpdpt = PatternType.AC_PRPD;
                        prpspt = PatternType.AC_PRPS;
                        max = (float)matrix.MaxAmp;
                        min = (float)matrix.MinAmp;
                        break;
                    case MeasurementType.RF:
                        amplitudeunits = AmplitudeUnit.dBuV;
                        prpdpt = PatternType.AC_PRPD;
                        prpspt = PatternType.AC_PRPS;
                        max = (float)matrix.MaxAmp;
                        min = (float)matrix.MinAmp;
                        break;
                    case MeasurementType.Tev:
                        amplitudeunits = AmplitudeUnit.dBmV;
                        prpdpt = PatternType.TEV_PRPD;
                        prpspt = PatternType.TEV_PRPS;
                        max = (float)matrix.MaxAmp;
                        min = (float)matrix.MinAmp;
                        break;
                }
            }
            else
            {
                // Without a matrix, only HF channels change the defaults. They use volts and
                // limits taken from the usable pulses' amplitude range, or ±5 when there are none.
                // If every pulse has the same amplitude, max equals min and Scale puts them all in
                // amplitude bin 0.
                if (channel.IsHF || channel.MeasurementType == MeasurementType.Hf)
                {
                    amplitudeunits = AmplitudeUnit.V;
                    prpdpt = PatternType.HF_PRPD;
                    prpspt = PatternType.HF_PRPS;
                    max = 5;
                    min = -5;
                    if (pulses.Length > 0)
                    {
                        max = (float)pulses.Max(i => i.ActualAmplitude);
                        min = (float)pulses.Min(i => i.ActualAmplitude);
                    }
                }
            }

            var prpdpattern = DatFileUtils.Create<PRPD_PRPS>();
            prpdpattern.amplitudeUnit = (byte)amplitudeunits;
            prpdpattern.bandwidth = 255;
            prpdpattern.channel = (short)channel.Number;
            prpdpattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, prpdpattern.HVEquipmentCode.Length);
            prpdpattern.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, prpdpattern.HVEquipmentName.Length);
            prpdpattern.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            prpdpattern.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            prpdpattern.patternGenerationTime = DatFileUtils.ToTORROZOTime(time);
            prpdpattern.patternType = (byte)prpdpt;
            prpdpattern.dataType = 4;
            prpdpattern.maxLimit = FloatMarshal.ToBytes(max);
            prpdpattern.minLimit = FloatMarshal.ToBytes(min);
            prpdpattern.signalSource = 1;
            // Grid is at most 256 x 256, shrunk to the matrix's own Mx/My when smaller. A 128 x 64
            // matrix gives m = 128, n = 64 and a payload of 128*64*4 = 32768 bytes.
            prpdpattern.m = 256;
            prpdpattern.n = 256;
            // Placeholder statistics are used when no matrix items exist: zero count, zero phase,
            // and peak/average at the lower limit.
            prpdpattern.PulseCount = 0;
            prpdpattern.PDPhase = 0;
            prpdpattern.PDPeak = min;
            prpdpattern.PDAvg = min;
            if (matrix != null && matrix.Mx < prpdpattern.m)
                prpdpattern.m = matrix.Mx;
            if (matrix != null && matrix.My < prpdpattern.n)
                prpdpattern.n = matrix.My;
            prpdpattern.dataLength = prpdpattern.m * prpdpattern.n * 4 + Marshal.SizeOf<PRPD_PRPS>();
            DatFileUtils.Fill(prpdpattern.reserved, 255);
            prpdpattern.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            prpdpattern.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                    prpdpattern.PDTypeProbability[((byte)pair.Key)] = (pair.Value);
            }

            DatFileUtils.CheckPrpb(prpdpattern.PDTypeProbability);
            // Rows are phase bins and columns are amplitude bins. BlockCopy later flattens the
            // array row by row, so the payload is phase-major 4-byte integer counts.
            var numArray1 = new int[prpdpattern.m, prpdpattern.n];
            if (matrix == null)
            {
                // Each usable pulse adds one to the cell found by rounding its scaled phase and
                // amplitude. Example: phase 90 with m = 256 gives 90/360*255 = 63.75, so row 64.
                // Out-of-range amplitudes clamp to the edge bins.
                foreach (var pulse in pulses)
                {
                    int ix1;
                    int ix2;
                    ix1 = (int)Math.Round(Scale(pulse.Phase, 0, 360.0, 0, prpdpattern.m - 1));
                    ix2 = (int)Math.Round(Scale(pulse.ActualAmplitude, prpdpattern.minLimit.ToFloat(),
                        prpdpattern.maxLimit.ToFloat(), 0,
                        prpdpattern.n - 1));
                    numArray1[ix1, ix2]++;
                }
            }
            else
            {
                // Statistics come from the matrix only when it has items; otherwise the
                // placeholders above remain.
                if (matrix.Items.Count > 0)
                {
                    AdditionalParameterCalculation.CalculateAdditionalParameters(matrix, min, max,
                        ref prpdpattern.PulseCount, ref prpdpattern.PDPhase, ref prpdpattern.PDPeak,
                        ref prpdpattern.PDAvg);
                    foreach (var devicePdMatrixItem in matrix.Items)
                    {
                        int ix1;
                        int ix2;
                        // Converts the matrix X index back to degrees. With Mx = 181, X = 90 gives
                        // 90/180*360 = 180. The channel shift, the optional additional shift and
                        // the channel-to-user phase correction are then applied in that order.
                        double phase = Scale(devicePdMatrixItem.X, 0, (double)matrix.Mx - 1, 0, 360.0);
                        phase = ComplexPulseTools.ShiftPhase(phase, matrix.ChannelShift);
                        if (matrix.AdditionalShift.HasValue)
                            phase = ComplexPulseTools.ShiftPhase(phase, matrix.AdditionalShift.Value);
                        if (matrix.ChannelPhase != matrix.ChannelPhaseUser)
                            phase = ComplexPulseTools.ShiftPhase(phase, matrix.ChannelPhase, matrix.ChannelPhaseUser);
                        ix1 = (int)Math.Round(Scale(phase, 0, 360.0, 0, prpdpattern.m - 1));
                        // Y is mapped first to a physical amplitude between MinAmp and MaxAmp,
                        // then into this pattern's amplitude bins using the chosen limits. With My
                        // = 64, Y = 63 maps to MaxAmp and then to bin n - 1 when the limits came
                        // from the matrix.
                        ix2 = (int)Math.Round(Scale(Scale(devicePdMatrixItem.Y, 0, (double)matrix.My - 1,
                            matrix.MinAmp, matrix.MaxAmp), prpdpattern.minLimit.ToFloat(), prpdpattern.maxLimit.ToFloat(),
                        0,
                        prpdpattern.n - 1));
                        // Adds the item's whole count. Several items can land in the same cell
                        // after phase shifting and rebinning.
                        numArray1[ix1, ix2] += devicePdMatrixItem.Count;
                    }
                }
            }

            var bufferprpd = new byte[prpdpattern.m * prpdpattern.n * 4];
            Buffer.BlockCopy(numArray1, 0, bufferprpd, 0, bufferprpd.Length);
            var prpspattern = DatFileUtils.Create<PRPD_PRPS>();
            prpspattern.amplitudeUnit = (byte)(amplitudeunits);
            prpspattern.bandwidth = 255;
            prpspattern.channel = (short)channel.Number;
            prpspattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, prpspattern.HVEquipmentCode.Length);
            prpspattern.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, prpspattern.HVEquipmentName.Length);
            prpspattern.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
            prpspattern.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
            prpspattern.patternGenerationTime = DatFileUtils.ToTORROZOTime(time);
            prpspattern.patternType = (byte)(prpspt);
            prpspattern.dataType = 6;
            prpspattern.maxLimit = FloatMarshal.ToBytes(max);
            prpspattern.minLimit = FloatMarshal.ToBytes(min);
            prpspattern.signalSource = 1;
            // Phase columns follow the same cap as PRPD, at most 256 or Mx. Rows (p) are periods.
            prpspattern.m = 256;
            if (matrix != null && matrix.Mx < prpspattern.m)
                prpspattern.m = matrix.Mx;
            // Row count is measurement length times header frequency, rounded. A MeasureLength of
            // 1 at 50 gives 50 rows.
            prpspattern.p = (int)Math.Round(channel.MeasureLength * datfileheader.frequency.ToFloat());
            prpspattern.dataLength = prpspattern.m * prpspattern.p * 4 + Marshal.SizeOf<PRPD_PRPS>();
            DatFileUtils.Fill(prpspattern.reserved, 255);
            prpspattern.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            prpspattern.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            // Statistics are computed from the usable pulses even when the list is empty and the
            // PRPS pattern is not written. The Result still reports them.
            AdditionalParameterCalculation.CalculateAdditionalParameters(pulses, channel, min, max,
                ref prpspattern.PulseCount, ref prpspattern.PDPhase, ref prpspattern.PDPeak,
                ref prpspattern.PDAvg);
            if (pdexpert != null)
            {
                foreach (var pair in pdexpert)
                    prpspattern.PDTypeProbability[((byte)pair.Key)] = (pair.Value);
            }

            DatFileUtils.CheckPrpb(prpspattern.PDTypeProbability);
            var period = data.Period;
            // Number of periods used as the clamp in GetPeriod, never less than 1. A MeasureLength
            // of 1 with period 0.02 gives 50.
            var count = (int)Math.Max(Math.Round(channel.MeasureLength / period), 1.0);
            // Indexed [period, phase bin]; cells that receive no pulse keep the NaN written here.
            var pointsPrp = new float[prpspattern.p, prpspattern.m];
            for (var i = 0; i < prpspattern.p; i++)
            {
                for (var j = 0; j < prpspattern.m; j++)
                {
                    // нет показаний
                    pointsPrp[i, j] = float.NaN;
                }
            }

            // Each pulse stores its amplitude in one cell, and a later pulse in the same cell
            // overwrites an earlier one.
            foreach (var pulse in pulses)
            {
                int ix4;
                int ix3;
                ix4 = (int)GetPeriod(pulse, count, period);
                // Unlike the PRPD histogram, the phase column is truncated rather than rounded.
                // Phase 359 with m = 256 gives 359/360*255 = 254.29, so column 254.
                ix3 = (int)Scale(pulse.Phase, 0, 360.0, 0, prpspattern.m - 1);
                // GetPeriod can return count itself, and p need not equal count, so out-of-range
                // rows are dropped.
                if (ix4 >= prpspattern.p)
                    continue;
                pointsPrp[ix4, ix3] = (float)pulse.ActualAmplitude;
            }

            var bufferprps = new byte[prpspattern.m * prpspattern.p * 4];
            Buffer.BlockCopy(pointsPrp, 0, bufferprps, 0, bufferprps.Length);
            var userDataPattern = new USER_DATA();
            byte[] bufferappendix = null;
            // The appendix is optional at every level. Only the first item of the sync-waveform
            // type is used, and it adds one pattern whose payload is the zlib-compressed appendix
            // bytes.
            var waveFormAppendix = data?.Appendix?.Items?.FirstOrDefault(i => i.Type == AppendixType.WaveformAppendixSync) as WaveformAppendixSync;
            if (waveFormAppendix != null)
            {
                datfileheader.patternCount++;
                bufferappendix = Compress(waveFormAppendix.ToArray());
                userDataPattern = DatFileUtils.Create<USER_DATA>();
                userDataPattern.amplitudeUnit = (byte)(amplitudeunits);
                userDataPattern.bandwidth = 255;
                userDataPattern.channel = (short)(channel.Number);
                userDataPattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(ln.HVEquipmentCode, prpspattern.HVEquipmentCode.Length);
                userDataPattern.HVEquipmentName = DatFileUtils.ToUnicode(ln.HVEquipmentName, prpspattern.HVEquipmentName.Length);
                userDataPattern.testPositionCode = DatFileUtils.ToASCIIBytes(ln.TestPositionCode, 32);
                userDataPattern.testPositionName = DatFileUtils.ToUnicode(ln.TestPositionName, 128);
                userDataPattern.patternGenerationTime = DatFileUtils.ToTORROZOTime(time);
                userDataPattern.patternType = (byte)(PatternType.UserData);
                userDataPattern.dataType = 1;
                userDataPattern.maxLimit = FloatMarshal.ToBytes(max);
                userDataPattern.minLimit = FloatMarshal.ToBytes(min);
                userDataPattern.signalSource = 1;
                // The record's payload size and dataLength are both derived from the compressed
                // length, not the raw appendix length.
                userDataPattern.PayloadSize = bufferappendix.Length;
                userDataPattern.UserDataType = USER_DATA_Type.CompressedSuncWaveform;
                userDataPattern.dataLength = userDataPattern.PayloadSize + Marshal.SizeOf<USER_DATA>();
                DatFileUtils.Fill(userDataPattern.reserved, 255);
                userDataPattern.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
                userDataPattern.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            }

            var pattern4 = DatFileUtils.Create<TimeDomainWaveform>();
            byte[] bufferfile = null;
            // Only the first reflectogram item is used, and only if it carries a trigger time;
            // otherwise no time-domain pattern is counted or written.
            if (channel.Reflectogram != null && channel.Reflectogram.Items.Count > 0)
            {
                var reflectogramDataItem = channel.Reflectogram.Items[0];
                if (reflectogramDataItem.TriggerTime != null)
                {
                    datfileheader.patternCount++;
                    var sig = new float[reflectogramDataItem.Signal.Length];
                    for (var i = 0; i < sig.Length; i++)
                        sig[i] = (float)reflectogramDataItem.Signal[i];
                    bufferfile = new byte[sig.Length * 4];
                    Buffer.BlockCopy(sig, 0, bufferfile, 0, bufferfile.Length);
                    // Formats the trigger time as 17 digits (year through milliseconds) and stores
                    // those digits as a decimal long, which fits within the long range.
                    pattern4.triggerTime = long.Parse(reflectogramDataItem.TriggerTime.Value.ToString("yyyyMMddHHmmssfff"));
                    pattern4.amplitudeUnit = (byte)amplitudeunits;
                    pattern4.bandwidth = 255;
                    pattern4.patternType = (byte)timepattenrtpe;
                    pattern4.dataType = 6;
                    pattern4.maxLimit = max;
                    pattern4.minLimit = min;
                    pattern4.pointCount = sig.Length;
                    // Sample rate is the reciprocal of Dt / 1e9, rounded to the nearest 10.
                    // Example: Dt = 3 gives 333333333, then round(33333333.3) * 10 = 333333330.
                    pattern4.sampleRate = (long)(1.0 / (((float)channel.Reflectogram.Dt) / 1000000000.0));
                    pattern4.sampleRate = (long)Math.Round(pattern4.sampleRate / 10.0) * 10;
                    pattern4.dataLength = bufferfile.Length + Marshal.SizeOf<TimeDomainWaveform>();
                    DatFileUtils.Fill(pattern4.reserved, 255);
                    pattern4.lowerFrequency = NOFREQ;
                    pattern4.higherFrequency = NOFREQ;
                }
            }

            // The write order must match patternCount. PRPS is written only when usable pulses
            // exist, the appendix only when it was built, and the time-domain pattern only when
            // its buffer exists; the end record always comes last.
            byte[] data1 = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                data1 = datfileheader.Serialize<DatfileHeader>();
                memoryStream.Write(data1, 0, data1.Length);
                data1 = prpdpattern.Serialize<PRPD_PRPS>();
                memoryStream.Write(data1, 0, data1.Length);
                memoryStream.Write(bufferprpd, 0, bufferprpd.Length);
                if (pulses.Length > 0)
                {
                    data1 = prpspattern.Serialize<PRPD_PRPS>();
                    memoryStream.Write(data1, 0, data1.Length);
                    memoryStream.Write(bufferprps, 0, bufferprps.Length);
                }

                if (bufferappendix != null)
                {
                    data1 = userDataPattern.Serialize<USER_DATA>();
                    memoryStream.Write(data1, 0, data1.Length);
                    memoryStream.Write(bufferappendix, 0, bufferappendix.Length);
                }

                if (bufferfile != null)
                {
                    data1 = pattern4.Serialize<TimeDomainWaveform>();
                    memoryStream.Write(data1, 0, data1.Length);
                    memoryStream.Write(bufferfile, 0, bufferfile.Length);
                }

                data1 = END().Serialize<DatFileEnd>();
                memoryStream.Write(data1, 0, data1.Length);
                data1 = memoryStream.ToArray();
            }

            // Same trailer as ConvertAC: the total length goes into the first four bytes, then the
            // CRC32 of all but the last four bytes goes into those last four bytes.
            var fliesize = BitConverter.GetBytes(data1.Length);
            Buffer.BlockCopy(fliesize, 0, data1, 0, 4);
            var crc = BitConverter.GetBytes(CRC32.Calculate(data1, data1.Length - 4));
            Buffer.BlockCopy(crc, 0, data1, data1.Length - 4, 4);
            // PRPD statistics are the placeholders unless matrix items existed. PRPS statistics
            // are returned even when that pattern was left out of the file.
            return new Result()
            {
                FileData = data1,
                CalcAvgPrpd = prpdpattern.PDAvg,
                CalcAvgPrps = prpspattern.PDAvg,
                CalcCntPrpd = prpdpattern.PulseCount,
                CalcCntPrps = prpspattern.PulseCount,
                CalcPeakPrpd = prpdpattern.PDPeak,
                CalcPeakPrps = prpspattern.PDPeak,
                CalcPhasePrpd = prpdpattern.PDPhase,
                CalcPhasePrps = prpspattern.PDPhase,
            };
        }

        /// <summary>
        /// Produces a valid image with a header and an end record but no patterns. Every statistic
        /// is NaN, so callers can tell that no measurement was converted.
        /// </summary>
        public static Result ConvertEmpty(
            UserCodeICU sys,
            DateTime time,
            Weather weather = Weather.Default,
            byte hum = 50,
            float tem = 25
            )
        {
            var datfileheader = DatFileUtils.Create<DatfileHeader>();
            datfileheader.deviceFirmwareVersion = DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            datfileheader.deviceManufacturer = DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            datfileheader.deviceModel = DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            datfileheader.deviceSerialNo = DatFileUtils.ToUnicode(sys.DeviceSerialNo, 32);
            datfileheader.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            // With no device data available, the header frequency is fixed at 50.
            datfileheader.frequency = FloatMarshal.ToBytes(50);
            datfileheader.humidity = hum;
            datfileheader.temperature = FloatMarshal.ToBytes(tem);
            // Zero because nothing sits between the header and the end record.
            datfileheader.patternCount = 0;
            datfileheader.standardVersion = DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            datfileheader.substationCode = DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            datfileheader.substationName = DatFileUtils.ToUnicode(sys.SubstationName, 128);
            datfileheader.weather = (byte)weather;
            DatFileUtils.Fill(datfileheader.reserved, 255);
            byte[] data1 = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                data1 = datfileheader.Serialize<DatfileHeader>();
                memoryStream.Write(data1, 0, data1.Length);
                data1 = END().Serialize<DatFileEnd>();
                memoryStream.Write(data1, 0, data1.Length);
                data1 = memoryStream.ToArray();
            }

            var fliesize = BitConverter.GetBytes(data1.Length);
            Buffer.BlockCopy(fliesize, 0, data1, 0, 4);
            var crc = BitConverter.GetBytes(CRC32.Calculate(data1, data1.Length - 4));
            Buffer.BlockCopy(crc, 0, data1, data1.Length - 4, 4);
            return new Result()
            {
                FileData = data1,
                CalcAvgPrpd = float.NaN,
                CalcAvgPrps = float.NaN,
                CalcCntPrpd = float.NaN,
                CalcCntPrps = float.NaN,
                CalcPeakPrpd = float.NaN,
                CalcPeakPrps = float.NaN,
                CalcPhasePrpd = float.NaN,
                CalcPhasePrps = float.NaN,
            };
        }

        /// <summary>
        /// Shared terminating record with its reserved bytes set to 255. Each converter then
        /// overwrites the last four bytes of the finished image, which fall inside this record,
        /// with the CRC.
        /// </summary>
        private static DatFileEnd END()
        {
            var datfileEnd = DatFileUtils.Create<DatFileEnd>();
            DatFileUtils.Fill(datfileEnd.reserved, 255);
            return datfileEnd;
        }

        /// <summary>
        /// Carries the finished file bytes together with the peak, average, count and phase
        /// statistics computed for the PRPD and PRPS patterns. ConvertEmpty sets every statistic to
        /// NaN.
        /// </summary>
        public class Result
        {
            public float CalcPeakPrpd { get; set; }

            public float CalcPeakPrps { get; set; }

            public float CalcAvgPrpd { get; set; }

            public float CalcAvgPrps { get; set; }

            public float CalcCntPrpd { get; set; }

            public float CalcCntPrps { get; set; }

            public float CalcPhasePrpd { get; set; }

            public float CalcPhasePrps { get; set; }

            /// <summary>
            /// Complete image with the length and CRC already patched in. Compress is not applied
            /// to it.
            /// </summary>
            public byte[] FileData { get; set; }
        }
    }
}
