/*
 * Turns one channel of measured pulse data into a complete dat-file byte image: a file header, one
 * or more pattern blocks with their payloads, and a closing end block. Convert is the entry point.
 * It looks up the channel's matrix and routes to ConvertTEV or ConvertAC, and ConvertPRPD takes
 * every case those two don't claim. Each builder fills header and pattern structures from the
 * device info and serializes them in a fixed order into a memory stream. It then writes the total
 * byte length into the first four bytes and a CRC32 of everything except the last four bytes into
 * those last four. Scale and GetPeriod are shared helpers that map indices, phases and amplitudes
 * between ranges, and Compress applies zlib to the waveform-sync appendix.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using Ionic.Zlib;
using TORROZO.Conversion.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using TORROZO.Conversion.ZaltadexOld;

namespace TORROZO.Conversion.Zaltadex
{
    public static class DatFileConverterZaltadex
    {
        /// <summary>
        /// NaN written into the lowerFrequency and higherFrequency fields of the feature, PRPD,
        /// PRPS and user-data blocks, so those fields hold a NaN float rather than a number.
        /// </summary>
        private static readonly float NOFREQ = float.NaN;

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps the result into
        /// that range. A zero-width source range produces NaN or infinity, which falls back to
        /// minScale, so a single-row matrix maps every index to the low end. Example: Scale(90, 0,
        /// 360, 0, 255) gives (90 / 360) * 255 = 63.75, while a phase of 400 gives 283.3 and is
        /// clamped to 255.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double result = minScale + ((value - min) / (max - min)) * (maxScale - minScale);

            if (double.IsNaN(result) || double.IsInfinity(result))
                return minScale;
            else if (result < minScale)
                return minScale;
            else if (result > maxScale)
                return maxScale;
            else
                return result;
        }

        /// <summary>
        /// Returns a fractional period index for a pulse: ActualTimeOfArrival divided by 1000 and
        /// then by periodLenght, clamped to [0, periodCount]. The upper clamp is periodCount
        /// itself, not periodCount - 1. Example: arrival 45000 with period length 20 gives 45000 /
        /// 1000 / 20 = 2.25, which the caller truncates to row 2.
        /// </summary>
        private static double GetPeriod(IComplexPulse complexPulse, int periodCount, double periodLenght)
        {
            double index = complexPulse.ActualTimeOfArrival / 1000 / periodLenght;

            if (index < 0)
                index = 0;
            else if (index >= periodCount)
                index = periodCount;

            return index;
        }

        /// <summary>
        /// Builds a file with a single pattern: the header, one TEVAmplitude block whose maximum
        /// and current amplitude come from the channel's matrix, and the end block. The matrix for
        /// the channel must exist, because its Items are read without a null check.
        /// </summary>
        public static byte[] ConvertTEV(IPdDevice<IComplexPulse> data, PdChannel<IComplexPulse> channel, DeviceInfoZaltadex sys,
            DateTime time, Dictionary<PDType, byte> pdexpert, Weather weather = Weather.Default, byte hum = 50, float tem = 25)
        {
            // Convert uses the same predicate and only calls here after it found such a matrix.
            var matrix = data.Matrix?.FirstOrDefault(i => i.Channel == channel.Number);

            var datfileHeader = DatFileUtils.Create<DatfileHeader>();

            datfileHeader.deviceFirmwareVersion = DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            datfileHeader.deviceManufacturer = DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            datfileHeader.deviceModel = DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            datfileHeader.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            // The frequency is the reciprocal of data.Period, so a period of 0.02 gives 50.
            datfileHeader.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            datfileHeader.humidity = 255;
            datfileHeader.temperature = FloatMarshal.ToBytes(tem);
            datfileHeader.patternCount = 1;
            datfileHeader.standardVersion = DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            datfileHeader.weather = (byte)weather;
            DatFileUtils.Fill(datfileHeader.reserved, 255);

            TEVAmplitude tevAmp = DatFileUtils.Create<TEVAmplitude>();

            tevAmp.amplitudeUnit = (byte)AmplitudeUnit.dBuV;
            tevAmp.channel = 1;
            tevAmp.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
            tevAmp.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);

            tevAmp.patternType = (byte)PatternType.AC_TEV;
            tevAmp.dataType = (byte)DataType.int32;
            tevAmp.maxLimit = FloatMarshal.ToBytes(80f);
            tevAmp.minLimit = FloatMarshal.ToBytes(-30f);
            tevAmp.signalSource = (byte)PDSource.InternalPD;
            tevAmp.maxAmplitude = FloatMarshal.ToBytes(float.MinValue);
            tevAmp.dataLength = Marshal.SizeOf<TEVAmplitude>();
            DatFileUtils.Fill(tevAmp.reserved, 255);

            // max starts at float.MinValue so that the first item replaces it. With an empty Items
            // list, max stays float.MinValue and temp stays 0, and those values are what get
            // written.
            float max = float.MinValue;
            float temp = 0;

            foreach (var item in matrix.Items)
            {
                // Each item's Y row index is mapped from 0..My-1 onto MinAmp..MaxAmp. For example,
                // with My = 101, MinAmp = -30 and MaxAmp = 70, row 50 gives -30 + (50 / 100) * 100
                // = 20.
                temp = (float)Scale(item.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp);

                if (temp > max)
                    max = temp;

            }

            // maxAmplitude receives the largest scaled value over all items. amplitude receives
            // temp, which after the loop holds the value of the last item enumerated.
            tevAmp.maxAmplitude = FloatMarshal.ToBytes(max);
            tevAmp.amplitude = FloatMarshal.ToBytes(temp);

            byte[] resultData = null;

            // Blocks go out in file order: header, TEV pattern, end block. The header is
            // serialized only here, so every header field has to be set before this point.
            using (MemoryStream mem = new MemoryStream())
            {
                resultData = datfileHeader.Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = tevAmp.Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = END().Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = mem.ToArray();
            }

            // Overwrites the first four bytes with the total file length, using BitConverter in
            // the machine's byte order. This runs before the CRC step so that the checksum covers
            // the final length value.
            Buffer.BlockCopy(BitConverter.GetBytes(resultData.Length), 0, resultData, 0, 4);
            // The CRC32 is computed over every byte except the last four and stored in those last
            // four. Any later change to the array would no longer match it.
            Buffer.BlockCopy(BitConverter.GetBytes(CRC32.Calculate(resultData, resultData.Length - 4)), 0, resultData, resultData.Length - 4, 4);

            return resultData;
        }


        /// <summary>
        /// Builds a file of three or four patterns. It writes an AC feature block with the given
        /// peak, rms, f1 and f2, and an AC phase block with one phase/amplitude pair per pulse. It
        /// then writes an AC fly block expanded from a fly-time matrix and, when a raw waveform
        /// exists, an AC waveform block. A null flyMatrix is replaced by one built from the
        /// channel's pulses.
        /// </summary>
        public static byte[] ConvertAC(IPdDevice<IComplexPulse> data, PdChannel<IComplexPulse> channel,
            WaveformAppendix acDEvice,
            DateTime time, Dictionary<PDType, byte> pdexpert, float peak, float rms, float f1, float f2, DeviceInfoZaltadex sys, Weather weather = Weather.Default, byte hum = 50, float tem = 25, FlyTimeMatrix flyMatrix = null)
        {


            // Among the appendix waveforms with source Raw, picks the one with the largest
            // ActualAmpMax. A null appendix, a null waveform list or no raw entry leaves
            // waveformItem null, and the waveform pattern is then dropped.
            var waveformItem = acDEvice?.Waveform?.Where(i => i.Header.Source == WaveformSource.Raw)?.OrderByDescending(i => i.Header.ActualAmpMax)?.FirstOrDefault();


            var datfileHeader = DatFileUtils.Create<DatfileHeader>();

            datfileHeader.deviceFirmwareVersion = DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            datfileHeader.deviceManufacturer = DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            datfileHeader.deviceModel = DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            datfileHeader.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            datfileHeader.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            datfileHeader.humidity = hum;
            datfileHeader.temperature = FloatMarshal.ToBytes(tem);
            // Matches the blocks written below: feature, phase and fly are always written, and the
            // waveform only when waveformItem was found.
            datfileHeader.patternCount = (short)(waveformItem == null ? 3 : 4);
            datfileHeader.standardVersion = DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            datfileHeader.substationCode = DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            datfileHeader.substationName = DatFileUtils.ToUnicode(sys.SubstationName, 128);
            datfileHeader.weather = (byte)weather;
            DatFileUtils.Fill(datfileHeader.reserved, 255);

            ACFeaturePattern acFeaturePattern = DatFileUtils.Create<ACFeaturePattern>();

            acFeaturePattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            acFeaturePattern.bandwidth = 255;
            acFeaturePattern.channel = (short)channel.Number;
            acFeaturePattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, acFeaturePattern.HVEquipmentCode.Length);
            acFeaturePattern.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, acFeaturePattern.HVEquipmentName.Length);
            acFeaturePattern.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
            acFeaturePattern.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
            acFeaturePattern.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            acFeaturePattern.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            acFeaturePattern.patternType = (byte)PatternType.AC_Feature;
            acFeaturePattern.dataType = (byte)DataType.Single;
            acFeaturePattern.maxLimit = FloatMarshal.ToBytes(5000f);
            acFeaturePattern.minLimit = FloatMarshal.ToBytes(-5000f);
            acFeaturePattern.signalSource = (byte)PDSource.InternalPD;
            acFeaturePattern.n = 4;
            acFeaturePattern.sensorType = 255;
            acFeaturePattern.dataLength = Marshal.SizeOf<ACFeaturePattern>();
            acFeaturePattern.signalPeak = FloatMarshal.ToBytes(peak);
            acFeaturePattern.signalRMS = FloatMarshal.ToBytes(rms);
            acFeaturePattern.signalF1 = FloatMarshal.ToBytes(f1);
            acFeaturePattern.signalF2 = FloatMarshal.ToBytes(f2);
            DatFileUtils.Fill(acFeaturePattern.reserved, 255);
            acFeaturePattern.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            acFeaturePattern.higherFrequency = FloatMarshal.ToBytes(NOFREQ);

            // Each expert entry is stored at the index equal to its PDType's numeric value, so a
            // key beyond the array's length would throw. The same copy is repeated for every
            // pattern block so that each block carries the probabilities.
            if (pdexpert != null)
            {
                foreach (var item in pdexpert)
                    acFeaturePattern.PDTypeProbability[(int)item.Key] = item.Value;
            }
            DatFileUtils.CheckPrpb(acFeaturePattern.PDTypeProbability);


            ACPhasePattern acPhasePattern = DatFileUtils.Create<ACPhasePattern>();

            acPhasePattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            acPhasePattern.channel = (short)channel.Number;
            acPhasePattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, acPhasePattern.HVEquipmentCode.Length);
            acPhasePattern.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, acPhasePattern.HVEquipmentName.Length);
            acPhasePattern.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
            acPhasePattern.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
            acPhasePattern.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            acPhasePattern.patternType = (byte)PatternType.AC_Phase;
            acPhasePattern.dataType = (byte)DataType.Single;
            acPhasePattern.maxLimit = FloatMarshal.ToBytes(5000f);
            acPhasePattern.minLimit = FloatMarshal.ToBytes(-5000f);
            acPhasePattern.signalSource = (byte)PDSource.InternalPD;
            // n is the channel's pulse count. The payload is two 4-byte floats per pulse, so
            // dataLength adds 2 * n * 4 bytes; 1000 pulses add 8000 bytes.
            acPhasePattern.n = channel.Count;
            acPhasePattern.sensorType = 255;
            acPhasePattern.dataLength = Marshal.SizeOf<ACPhasePattern>() + 2 * acPhasePattern.n * 4;
            DatFileUtils.Fill(acPhasePattern.reserved, 255);

            if (pdexpert != null)
            {
                foreach (var item in pdexpert)
                    acPhasePattern.PDTypeProbability[(int)item.Key] = item.Value;
            }
            DatFileUtils.CheckPrpb(acPhasePattern.PDTypeProbability);

            byte[] result1;
            // Writes phase and amplitude of each pulse as consecutive single-precision floats, in
            // the channel's enumeration order, forming the pairs declared by n above.
            using (MemoryStream mem = new MemoryStream())
            {
                foreach (var item in channel)
                {
                    mem.Write(BitConverter.GetBytes((float)item.Phase), 0, 4);
                    mem.Write(BitConverter.GetBytes((float)item.ActualAmplitude), 0, 4);
                }
                result1 = mem.ToArray();
            }

            // Without a supplied fly-time matrix, one is created and filled from this channel's
            // own pulses.
            if (flyMatrix == null)
            {
                flyMatrix = new FlyTimeMatrix();
                flyMatrix.Append(channel);
            }

            ACFlyPattern acFlyPattern = DatFileUtils.Create<ACFlyPattern>();

            acFlyPattern.amplitudeUnit = (byte)AmplitudeUnit.mV;
            acFlyPattern.channel = (short)channel.Number;
            acFlyPattern.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, acFlyPattern.HVEquipmentCode.Length);
            acFlyPattern.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, acFlyPattern.HVEquipmentName.Length);
            acFlyPattern.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
            acFlyPattern.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
            acFlyPattern.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);

            acFlyPattern.patternType = (byte)PatternType.AC_Fly;
            acFlyPattern.dataType = (byte)DataType.Single;
            acFlyPattern.maxLimit = FloatMarshal.ToBytes(5000F);
            acFlyPattern.minLimit = FloatMarshal.ToBytes(-5000F);
            acFlyPattern.signalSource = (byte)PDSource.InternalPD;
            acFlyPattern.n = channel.Count;
            acFlyPattern.sensorType = 255;
            // Provisional values based on the phase block's size and pulse count. Both dataLength
            // and n are replaced once the expanded point payload is known.
            acFlyPattern.dataLength = Marshal.SizeOf<ACPhasePattern>() + 2 * acPhasePattern.n * 4;
            acFlyPattern.intervalUnit = (byte)IntervalUnit.Ns;
            DatFileUtils.Fill(acFlyPattern.reserved, 255);

            if (pdexpert != null)
            {
                foreach (var item in pdexpert)
                    acFlyPattern.PDTypeProbability[(int)item.Key] = item.Value;
            }
            DatFileUtils.CheckPrpb(acFlyPattern.PDTypeProbability);

            // Counts the points actually written; this becomes the fly block's n.
            int newcount = 0;

            byte[] result2;
            using (MemoryStream mem = new MemoryStream())
            {
                // Dimension 0 is the X axis and dimension 1 is the Y axis. Each cell holds a
                // count.
                var lenX = flyMatrix.Matrix.GetLength(0);
                var lenY = flyMatrix.Matrix.GetLength(1);

                for (int x = 0; x < lenX; x++)
                {
                    // Maps column index x onto MinX..MaxX. With 100 columns, MinX 0 and MaxX 990,
                    // column 50 gives 50 / 99 * 990 = 500.
                    float tempX = (float)Scale(x, 0, lenX - 1, flyMatrix.MinX, flyMatrix.MaxX);

                    for (int y = 0; y < lenY; y++)
                    {
                        float tempY = (float)Scale(y, 0, lenY - 1, flyMatrix.MinY, flyMatrix.MaxY);

                        // When AmpConvertion is set, the Y value is treated as dBuV and converted
                        // to mV before it is written.
                        if (flyMatrix.AmpConvertion)
                            tempY = (float)StandardUnitConverter.ConvertDBuVToMv(tempY);

                        // Expands histogram cells into repeated points. A cell holding 3 writes
                        // the same (x, y) float pair three times and adds 3 to newcount, while
                        // zero or negative cells write nothing.
                        if (flyMatrix.Matrix[x, y] > 0)
                        {
                            for (int i = 0; i < flyMatrix.Matrix[x, y]; i++)
                            {
                                mem.Write(BitConverter.GetBytes(tempX), 0, 4);
                                mem.Write(BitConverter.GetBytes(tempY), 0, 4);
                                newcount++;
                            }

                        }
                    }
                }

                result2 = mem.ToArray();
            }

            // Length and count now come from the real payload; for example, 500 points give 4000
            // payload bytes plus the struct size.
            acFlyPattern.dataLength = Marshal.SizeOf<ACFlyPattern>() + result2.Length;
            acFlyPattern.n = newcount;

            // Created even when it is not used, so the variable is definitely assigned. It is
            // filled and serialized only when a waveform was chosen.
            ACWaveform acWaveform = DatFileUtils.Create<ACWaveform>();
            byte[] waveformPayload = null;
            if (waveformItem != null)
            {
                acWaveform.amplitudeUnit = (byte)AmplitudeUnit.mV;
                acWaveform.channel = 0;
                acWaveform.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, acWaveform.HVEquipmentCode.Length);
                acWaveform.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, acWaveform.HVEquipmentName.Length);
                acWaveform.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
                acWaveform.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
                acWaveform.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);

                acWaveform.patternType = (byte)PatternType.AC_Waveform;
                acWaveform.dataType = (byte)DataType.Single;
                acWaveform.maxLimit = FloatMarshal.ToBytes(5000F);
                acWaveform.minLimit = FloatMarshal.ToBytes(-5000F);
                acWaveform.signalSource = (byte)PDSource.InternalPD;
                // The payload is read as 4-byte samples, so a 4096-byte payload gives n = 1024.
                acWaveform.n = waveformItem.Payload.Length / 4;
                acWaveform.sensorType = 255;
                acWaveform.dataLength = Marshal.SizeOf<ACWaveform>() + acWaveform.n * 4;
                DatFileUtils.Fill(acWaveform.reserved, 255);

                // The sample rate is 1 / DT multiplied by 1e9 and rounded; a DT of 10 gives
                // 100000000.
                acWaveform.sampleRate = (long)Math.Round((1 / waveformItem.Header.DT) * 1000000000);

                if (pdexpert != null)
                {
                    foreach (var item in pdexpert)
                        acWaveform.PDTypeProbability[(int)item.Key] = item.Value;
                }

                DatFileUtils.CheckPrpb(acWaveform.PDTypeProbability);

                acWaveform.dataLength = Marshal.SizeOf<ACWaveform>() + acWaveform.n * 4;
                waveformPayload = waveformItem.Payload;
            }


            byte[] resultData = null;

            // File order is: header; feature; phase block followed by its point pairs; fly block
            // followed by its expanded points; optional waveform block with its samples; end
            // block. Each payload directly follows its own block.
            using (MemoryStream mem = new MemoryStream())
            {
                resultData = datfileHeader.Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = acFeaturePattern.Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = acPhasePattern.Serialize();
                mem.Write(resultData, 0, resultData.Length);
                mem.Write(result1, 0, result1.Length);

                resultData = acFlyPattern.Serialize();
                mem.Write(resultData, 0, resultData.Length);
                mem.Write(result2, 0, result2.Length);

                if (waveformItem != null)
                {
                    resultData = acWaveform.Serialize();
                    mem.Write(resultData, 0, resultData.Length);
                    mem.Write(waveformPayload, 0, waveformPayload.Length);
                }

                //Обязательный завершающий элемент файла
                resultData = END().Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = mem.ToArray();
            }



            // Same length-then-CRC sequence as the other builders. The length is written first so
            // that the checksum includes it.
            Buffer.BlockCopy(BitConverter.GetBytes(resultData.Length), 0, resultData, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CRC32.Calculate(resultData, resultData.Length - 4)), 0, resultData, resultData.Length - 4, 4);


            return resultData;



        }

        /// <summary>
        /// Wraps the buffer in zlib format through Ionic.Zlib's ZlibStream. ConvertPRPD uses it for
        /// the waveform-sync appendix it stores as user data.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            return ZlibStream.CompressBuffer(data);
        }

        /// <summary>
        /// Chooses a builder from the channel's matrix. With no matrix it calls ConvertPRPD. An AE
        /// or AC matrix with a transport source and an appendix goes to ConvertAC, and a TEV matrix
        /// goes to ConvertTEV. Everything else, including AE or AC without those inputs, falls
        /// through to ConvertPRPD with the same options.
        /// </summary>
        public static byte[] Convert(IPdDevice<IComplexPulse> data, PdChannel<IComplexPulse> channel, DeviceInfoZaltadex sys,
            DateTime time, Dictionary<PDType, byte> pdexpert,
            Weather weather = Weather.Default, byte hum = 50, float tem = 25, bool forcePrps = false, bool prpdOnly = false)
        {
            var pdMatrix = data.Matrix?.FirstOrDefault(i => i.Channel == channel.Number);

            if (pdMatrix == null)
                return ConvertPRPD(data, channel, sys, time, pdexpert, weather, hum, tem, forcePrps, prpdOnly);

            switch (pdMatrix.MeasurementType)
            {
                case MeasurementType.AE:
                case MeasurementType.AC:
                    {
                        // Both inputs are required here: the transport source feeds the summary
                        // statistics, and the appendix is searched for a waveform appendix. If no
                        // waveform appendix is found, ConvertAC writes a three-pattern file.
                        if (pdMatrix.TransportMatrixSource != null && data.Appendix != null)
                        {
                            var adv = AdditionalPrpdParamCalculator.Calculate(pdMatrix.TransportMatrixSource);

                            var peak = adv.Peak;
                            var rms = adv.Rms;
                            // f1 and f2 are taken from the calculator's P50 and P100 values.
                            var f1 = adv.P50;
                            var f2 = adv.P100;

                            // With the linear acoustic display setting on, all four statistics are
                            // converted from dBuV to mV. This makes them match the mV unit that
                            // the AC feature block declares.
                            if (PrivilixConstants.Display.LinearScaleForAcoustic)
                            {
                                peak = StandardUnitConverter.ConvertDBuVToMv(peak);
                                rms = StandardUnitConverter.ConvertDBuVToMv(rms);
                                f1 = StandardUnitConverter.ConvertDBuVToMv(f1);
                                f2 = StandardUnitConverter.ConvertDBuVToMv(f2);
                            }

                            // The matrix's FlyMap is passed along; when it is null, ConvertAC
                            // builds a fly matrix from the channel.
                            return ConvertAC(data, channel, data.Appendix.Items.OfType<WaveformAppendix>().FirstOrDefault(),
                                time, pdexpert, (float)peak, (float)rms, (float)f1, (float)f2, sys, weather, hum, tem, pdMatrix.FlyMap);
                        }
                    }
                    // Reached only when the AE/AC inputs were incomplete; the break leads to the
                    // PRPD fallback below.
                    break;
                case MeasurementType.TEV:
                    {
                        return ConvertTEV(data, channel, sys, time, pdexpert, weather, hum, tem);
                    }
            }

            return ConvertPRPD(data, channel, sys, time, pdexpert, weather, hum, tem,forcePrps,prpdOnly);
        }


        /// <summary>
        /// Builds a phase-resolved file with three parts. A PRPD block holds an m x n histogram of
        /// counts over phase and amplitude. A PRPS block holds a p x m grid of amplitudes per
        /// period and phase. An optional user-data block carries a compressed waveform-sync
        /// appendix. The histogram comes from the channel's matrix when one with items exists and
        /// forcePrps is false; otherwise it is built from the channel's usable pulses. prpdOnly
        /// leaves the PRPS block out.
        /// </summary>
        public static byte[] ConvertPRPD(IPdDevice<IComplexPulse> data, PdChannel<IComplexPulse> channel, DeviceInfoZaltadex sys,
            DateTime time, Dictionary<PDType, byte> pdexpert,
            Weather weather = Weather.Default, byte hum = 50, float tem = 25, bool forcePrps = false, bool prpdOnly = false)
        {
            // Unlike Convert, this lookup also requires at least one item, so an empty matrix
            // counts as absent and the pulses are used instead.
            var pdMatrix = data.Matrix?.FirstOrDefault(i => i.Channel == channel.Number && i.Items.Count>0);
            if(forcePrps)
                pdMatrix = null;



            var datfileHeader = DatFileUtils.Create<DatfileHeader>();

            datfileHeader.deviceFirmwareVersion = DatFileUtils.Get4DigitVersion(sys.DeviceFirmwareVersion);
            datfileHeader.deviceManufacturer = DatFileUtils.ToUnicode(sys.DeviceManufacturer, 32);
            datfileHeader.deviceModel = DatFileUtils.ToUnicode(sys.DeviceModel, 32);
            datfileHeader.fileGenerationTime = DatFileUtils.ToTORROZOTime(time);
            datfileHeader.frequency = FloatMarshal.ToBytes((float)(1 / data.Period));
            datfileHeader.humidity = hum;
            datfileHeader.temperature = FloatMarshal.ToBytes(tem);
            // The count starts at 2. It drops to 1 for prpdOnly and grows by 1 when a
            // waveform-sync appendix is added, both before the header is finally serialized.
            datfileHeader.patternCount = 2; //PRPS+PRPD
            datfileHeader.standardVersion = DatFileUtils.Get4DigitVersion(sys.StandardVersion);
            datfileHeader.substationCode = DatFileUtils.ToASCIIBytes(sys.SubstationCode, 32);
            datfileHeader.substationName = DatFileUtils.ToUnicode(sys.SubstationName, 128);
            datfileHeader.weather = (byte)weather;
            DatFileUtils.Fill(datfileHeader.reserved, 255);

            if (prpdOnly)
                datfileHeader.patternCount = 1;
            //дефолт
            float min = -75;
            // Together with min = -75, these UHF pattern types, dBm unit and -75..0 limits remain
            // in effect for any measurement type the switch below does not list.
            float max = 0;
            var ptype = PatternType.UHF_PRPD;
            var ptypePhase = PatternType.UHF_PRPS;
            var unit = AmplitudeUnit.dBm;
            var dt = MeasurementType.UHF;

            // Only pulses that pass CanUsePulse are used for the pulse-based histogram, the
            // pulse-based limits and the PRPS grid.
            var ipulse = channel
                .Where(c => c.CanUsePulse())
                .ToArray();

            // When a matrix is used, its measurement type takes precedence over the channel's.
            if (pdMatrix != null)
            {
                dt = pdMatrix.MeasurementType;
            }
            else
                dt = channel.MeasurementType;

            switch (dt)
            {
                // HF uses volts. Its limits come from the matrix's amplitude range, otherwise from
                // the smallest and largest pulse amplitudes, otherwise ±5.
                case MeasurementType.HF:
                    {
                        unit = AmplitudeUnit.V;
                        ptype = PatternType.HF_PRPD;
                        ptypePhase = PatternType.HF_PRPS;
                        {
                            max = 5;
                            min = -5;

                            if (pdMatrix != null)
                            {
                                max = (float)pdMatrix.MaxAmp;
                                min = (float)pdMatrix.MinAmp;
                            }
                            else if (ipulse.Length > 0)
                            {
                                max = (float)ipulse.Max(i => i.ActualAmplitude);
                                min = (float)ipulse.Min(i => i.ActualAmplitude);
                            }

                        }

                    }
                    break;
                // AE uses mV and takes its limits from the matrix, then from the pulses. With
                // neither available, it keeps the -75..0 defaults.
                case MeasurementType.AE:
                    {
                        unit = AmplitudeUnit.mV;
                        ptype = PatternType.AC_PRPD;
                        ptypePhase = PatternType.AC_PRPS;
                        {
                            if (pdMatrix != null)
                            {
                                max = (float)pdMatrix.MaxAmp;
                                min = (float)pdMatrix.MinAmp;
                            }
                            else if (ipulse.Length > 0)
                            {
                                max = (float)ipulse.Max(i => i.ActualAmplitude);
                                min = (float)ipulse.Min(i => i.ActualAmplitude);
                            }
                        }
                    }
                    break;
                // AC and TEV both use fixed 0..200 dBuV limits with the AC pattern types.
                case MeasurementType.AC:
                    {
                        unit = AmplitudeUnit.dBuV;
                        ptype = PatternType.AC_PRPD;
                        ptypePhase = PatternType.AC_PRPS;
                        {
                            max = 200;
                            min = 0;
                        }
                    }
                    break;
                case MeasurementType.TEV:
                    {
                        unit = AmplitudeUnit.dBuV;
                        ptype = PatternType.AC_PRPD;
                        ptypePhase = PatternType.AC_PRPS;
                        {
                            max = 200;
                            min = 0;
                        }
                    }
                    break;

            }

            PRPD_PRPS prpdData = DatFileUtils.Create<PRPD_PRPS>();

            prpdData.amplitudeUnit = (byte)unit;
            prpdData.bandwidth = 255;
            prpdData.channel = (short)channel.Number;
            prpdData.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, prpdData.HVEquipmentCode.Length);
            prpdData.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, prpdData.HVEquipmentName.Length);
            prpdData.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
            prpdData.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
            prpdData.patternGenerationTime = DatFileUtils.ToTORROZOTime(time);
            prpdData.patternType = (byte)ptype;
            prpdData.dataType = (byte)DataType.int32;



            prpdData.maxLimit = FloatMarshal.ToBytes(max);
            prpdData.minLimit = FloatMarshal.ToBytes(min);
            prpdData.signalSource = (byte)PDSource.InternalPD;
            // Both dimensions default to 256 and shrink to the matrix's Mx and My when those are
            // smaller. A 128 x 64 matrix gives m = 128 and n = 64, while a 512-wide matrix keeps m
            // at 256.
            prpdData.m = 256;
            prpdData.n = 256;
            if (pdMatrix != null && pdMatrix.Mx < prpdData.m)
                prpdData.m = pdMatrix.Mx;
            if (pdMatrix != null && pdMatrix.My < prpdData.n)
                prpdData.n = pdMatrix.My;



            // Each cell is a 4-byte int32, so a 256 x 256 grid adds 262144 bytes to the struct
            // size.
            prpdData.dataLength = prpdData.m * prpdData.n * 4 + Marshal.SizeOf<PRPD_PRPS>();


            DatFileUtils.Fill(prpdData.reserved, 255);
            prpdData.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            prpdData.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            if (pdexpert != null)
            {
                foreach (var item in pdexpert)
                    prpdData.PDTypeProbability[(int)item.Key] = item.Value;
            }
            DatFileUtils.CheckPrpb(prpdData.PDTypeProbability);
            // Indexed as [phase column, amplitude row]. Cells hold pulse counts or summed matrix
            // counts.
            int[,] matrixPRPD = new int[prpdData.m, prpdData.n];

            if (pdMatrix == null)
            {

                foreach (var item in ipulse)
                {
                    // Phase 0..360 maps to columns 0..m-1; with m = 256, a phase of 90 gives
                    // 63.75, which rounds to 64.
                    var tempX = (int)Math.Round(Scale(item.Phase, 0, 360, 0, prpdData.m - 1));
                    // Amplitude maps from the limits onto rows 0..n-1, clamped by Scale. With
                    // limits -75..0 and n = 256, an amplitude of -37.5 gives 127.5, and
                    // Math.Round's round-half-to-even takes it to 128.
                    var tempY = (int)Math.Round(Scale((item.ActualAmplitude), FloatMarshal.ToFloat(prpdData.minLimit), FloatMarshal.ToFloat(prpdData.maxLimit), 0, prpdData.n - 1));

                    matrixPRPD[tempX, tempY] += 1;
                }
            }
            else if (pdMatrix.Items.Count > 0)
            {
                double tempPh;

                foreach (var item in pdMatrix.Items)
                {
                    // The matrix column is first turned into a phase over 0..360 and shifted by
                    // ChannelShift. It is then shifted by the optional AdditionalShift, and
                    // finally from the channel phase to the user phase when those differ.
                    tempPh = ComplexPulseTools.ShiftPhase(Scale(item.X, 0, pdMatrix.Mx - 1, 0, 360), pdMatrix.ChannelShift);
                    if (pdMatrix.AdditionalShift.HasValue)
                    {
                        tempPh = ComplexPulseTools.ShiftPhase(tempPh, pdMatrix.AdditionalShift.Value);
                    }
                    if (pdMatrix.ChannelPhase != pdMatrix.ChannelPhaseUser)
                    {
                        tempPh = ComplexPulseTools.ShiftPhase(tempPh, pdMatrix.ChannelPhase, pdMatrix.ChannelPhaseUser);
                    }
                    // The shifted phase is mapped back onto this pattern's m columns, which is
                    // fewer than Mx when Mx exceeds 256.
                    var tempX = (int)Math.Round(Scale(tempPh, 0, 360, 0, prpdData.m - 1));

                    // The row index becomes a real amplitude using the matrix's own range and is
                    // then rescaled against the pattern limits. For HF and AE those limits equal
                    // the matrix range. Under the fixed 0..200 limits of AC and TEV, a matrix
                    // spanning 0..100 fills only the lower half of the rows.
                    var dummy = Scale(item.Y, 0, pdMatrix.My - 1, pdMatrix.MinAmp, pdMatrix.MaxAmp);
                    var tempY = (int)Math.Round(Scale(dummy, FloatMarshal.ToFloat(prpdData.minLimit), FloatMarshal.ToFloat(prpdData.maxLimit), 0, prpdData.n - 1));

                    // Each item adds its own Count, so items that land in the same cell after
                    // shifting accumulate.
                    matrixPRPD[tempX, tempY] += item.Count;
                }
            }

            byte[] matrixData = new byte[prpdData.m * prpdData.n * 4];

            // BlockCopy reads the 2-D array in row-major order. The bytes therefore hold all n
            // amplitude rows of phase column 0 first, then those of column 1, and so on.
            Buffer.BlockCopy(matrixPRPD, 0, matrixData, 0, matrixData.Length);


            // Shares unit, limits and identification with the PRPD block but stores float
            // amplitudes instead of counts.
            var prpsData = DatFileUtils.Create<PRPD_PRPS>();

            prpsData.amplitudeUnit = (byte)unit;
            prpsData.bandwidth = 255;
            prpsData.channel = (short)channel.Number;
            prpsData.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, prpsData.HVEquipmentCode.Length);
            prpsData.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, prpsData.HVEquipmentName.Length);
            prpsData.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
            prpsData.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
            prpsData.patternGenerationTime = DatFileUtils.ToTORROZOTime(time);
            prpsData.patternType = (byte)ptypePhase;
            prpsData.dataType = (byte)DataType.Single;



            prpsData.maxLimit = FloatMarshal.ToBytes(max);
            prpsData.minLimit = FloatMarshal.ToBytes(min);
            prpsData.signalSource = (byte)PDSource.InternalPD;
            // Only the phase dimension follows the matrix; the period count p comes from the
            // measurement length.
            prpsData.m = 256;
            if (pdMatrix != null && pdMatrix.Mx < prpsData.m)
                prpsData.m = pdMatrix.Mx;

            // p is the measurement length times the header frequency; for example, a length of 1
            // at frequency 50 gives p = 50.
            prpsData.p = (int)Math.Round(channel.MeasureLength * FloatMarshal.ToFloat(datfileHeader.frequency));

            prpsData.dataLength = prpsData.m * prpsData.p * 4 + Marshal.SizeOf<PRPD_PRPS>();

            DatFileUtils.Fill(prpsData.reserved, 255);
            prpsData.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
            prpsData.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            if (pdexpert != null)
            {
                foreach (var item in pdexpert)
                    prpsData.PDTypeProbability[(int)item.Key] = item.Value;
            }
            DatFileUtils.CheckPrpb(prpsData.PDTypeProbability);

            var TL = data.Period;
            // HM is the measurement length divided by the period, rounded and at least 1. It is
            // the clamp passed to GetPeriod and is computed separately from p.
            var HM = (int)Math.Max(Math.Round(channel.MeasureLength / TL), 1);



            // Cells start as NaN, so positions that receive no pulse stay NaN rather than 0.
            float[,] matrixPRPS = new float[prpsData.p, prpsData.m];
            for (int i = 0; i < prpsData.p; i++)
            {
                for (int j = 0; j < prpsData.m; j++)
                {
                    matrixPRPS[i, j] = float.NaN;
                }
            }

            foreach (var item in ipulse)
            {

                // The row is the truncated period index and the column the truncated phase
                // position. Unlike PRPD, the phase is truncated rather than rounded, so 63.75
                // lands in column 63.
                var tempY = (int)GetPeriod(item, HM, TL);
                var tempX = (int)Scale(item.Phase, 0, 360, 0, prpsData.m - 1);

                // A pulse whose row reaches p ends the loop, so no later pulse in the sequence is
                // placed. This includes rows clamped to HM whenever HM is at least p.
                if (tempY >= prpsData.p)
                    break;

                // A later pulse in the same cell overwrites an earlier one, so each period and
                // phase keeps only the last amplitude.
                matrixPRPS[tempY, tempX] = (float)item.ActualAmplitude;
            }

            byte[] matrixData1 = new byte[prpsData.m * prpsData.p * 4];
            // The row-major copy gives a period-major layout: the m phase values of period 0 come
            // first, then those of period 1.
            Buffer.BlockCopy(matrixPRPS, 0, matrixData1, 0, matrixData1.Length);

            // A default instance keeps the variable assigned; it is serialized only when blockData
            // is set below.
            USER_DATA userData = new USER_DATA();
            byte[] blockData = null;

            // Only the first appendix item of type WaveformSync is used, and only if it is a
            // WaveformAppendixSync. A null anywhere along the chain skips the block.
            if (data?.Appendix?.Items?.FirstOrDefault(i => i.Type == AppendixType.WaveformSync) is WaveformAppendixSync waveData)
            {
                // Done before the header is serialized, so the extra pattern is included in the
                // count.
                datfileHeader.patternCount += 1;
                blockData = Compress(waveData.ToArray());

                userData = DatFileUtils.Create<USER_DATA>();

                userData.amplitudeUnit = (byte)unit;
                userData.bandwidth = 255;
                userData.channel = (short)channel.Number;
                userData.HVEquipmentCode = DatFileUtils.ToASCIIBytes(sys.HVEquipmentCode, prpsData.HVEquipmentCode.Length);
                userData.HVEquipmentName = DatFileUtils.ToUnicode(sys.HVEquipmentName, prpsData.HVEquipmentName.Length);
                userData.testPositionCode = DatFileUtils.ToASCIIBytes(sys.TestPositionCode, 32);
                userData.testPositionName = DatFileUtils.ToUnicode(sys.TestPositionName, 128);
                userData.patternGenerationTime = DatFileUtils.ToTORROZOTime(time);
                userData.patternType = 144;
                userData.dataType = (byte)DataType.int8;



                userData.maxLimit = FloatMarshal.ToBytes(max);
                userData.minLimit = FloatMarshal.ToBytes(min);
                userData.signalSource = (byte)PDSource.InternalPD;
                userData.PayloadSize = blockData.Length;
                userData.UserDataType = USER_DATA_Type.CompressedSuncWaveform;

                // dataLength is the compressed payload size plus the struct size.
                userData.dataLength = userData.PayloadSize + Marshal.SizeOf<USER_DATA>();

                DatFileUtils.Fill(userData.reserved, 255);
                userData.lowerFrequency = FloatMarshal.ToBytes(NOFREQ);
                userData.higherFrequency = FloatMarshal.ToBytes(NOFREQ);
            }



            byte[] resultData = null;

            // Output order is: header; PRPD block with its histogram; PRPS block with its grid
            // unless prpdOnly; user-data block with its compressed payload when present; end
            // block. patternCount was adjusted above to match these blocks.
            using (MemoryStream mem = new MemoryStream())
            {
                resultData = datfileHeader.Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = prpdData.Serialize();
                mem.Write(resultData, 0, resultData.Length);
                mem.Write(matrixData, 0, matrixData.Length);

                if (prpdOnly == false)
                {
                    resultData = prpsData.Serialize();
                    mem.Write(resultData, 0, resultData.Length);
                    mem.Write(matrixData1, 0, matrixData1.Length);
                }

                if (blockData != null)
                {
                    resultData = userData.Serialize();
                    mem.Write(resultData, 0, resultData.Length);
                    mem.Write(blockData, 0, blockData.Length);
                }

                //Обязательный завершающий элемент файла
                resultData = END().Serialize();
                mem.Write(resultData, 0, resultData.Length);

                resultData = mem.ToArray();
            }



            // The length goes in first so that the CRC, computed over all bytes except the last
            // four, includes it.
            Buffer.BlockCopy(BitConverter.GetBytes(resultData.Length), 0, resultData, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CRC32.Calculate(resultData, resultData.Length - 4)), 0, resultData, resultData.Length - 4, 4);


            return resultData;
        }

        /// <summary>
        /// Builds the closing block that every builder writes after its last pattern.
        /// </summary>
        private static DatFileEnd END()
        {
            DatFileEnd dataEnd = DatFileUtils.Create<DatFileEnd>();
            DatFileUtils.Fill(dataEnd.reserved, 255);
            return dataEnd;
        }
    }
}
