/*
 * Converts parsed .dat files into a collection of matrices. The GetFile overloads hand a path,
 * byte array or stream to DatFileParser, and PdDeviceFromDatFile walks the parsed blocks in order,
 * turning each phase-resolved block into a DevicePdMatrix of sparse (phase bin, amplitude bin,
 * count) cells attached to a single channel 0. PRPS blocks are binned from raw float samples, PRPD
 * blocks copy a count grid read from the block, and AC phase blocks bin (phase, amplitude) pairs,
 * with the clamping Scale placing values and peaks. Grid size, the channel's HF flag and the
 * reported unit carry over from one block to the next, so block order changes the result.
 * GetPduClass reads one class byte from the file header without parsing the rest.
 */
using JalvaRel.Data;
using TORROZO.Conversion.ZaltadexOld;
using System.Collections.Generic;
using System.Linq;

namespace TORROZO.Conversion.Elmerix
{
    public static class DatConverter
    {
        /// <summary>
        /// Offset of the last byte of the marshalled DatfileHeader, the position from which
        /// GetPduClass reads the class code.
        /// </summary>
        public static readonly int CLASSINDEX = System.Runtime.InteropServices.Marshal.SizeOf<DatfileHeader>() - 1;

        /// <summary>
        /// 从Dat文件解析出DatFile对象
        /// </summary>
        /// <param name="path">Dat文件</param>
        /// <returns></returns>
        public static DatFile GetFile(string path)
        {
            // The file is opened read-only and closed once parsing ends. An open failure such as a
            // missing file throws from here, while parse failures come back as null, because Parse
            // runs with its default throwException of false.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                return DatFileParser.Parse(fs);
            }
        }

        public static DatFile GetFile(byte[] data)
        {
            // Wraps the bytes in a MemoryStream so the same parser runs on in-memory data; a
            // malformed buffer yields null rather than an exception.
            using (var fs = new System.IO.MemoryStream(data))
            {
                return DatFileParser.Parse(fs);
            }
        }

        public static DatFile GetFile(System.IO.Stream stream, bool throwException = false)
        {
            // Passes the caller's stream through without disposing it, so the caller keeps
            // ownership; reading starts at the stream's current position, and throwException set
            // to true turns parse failures into a DatFileParserException instead of null.
            return DatFileParser.Parse(stream, throwException);
        }

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps the result into
        /// that range. Example: value 5 in [0, 10] onto [0, 127] gives 63.5, which callers then
        /// truncate or round to a bin. An empty source range (max equal to min), or a product that
        /// overflows, gives NaN or infinity, and both fall back to minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var x = minScale + (value - min) / (max - min) * (maxScale - minScale);
            //Действительное число «не число» (NaN) недопустимо для текущей операции.
            if (double.IsNaN(x) || double.IsInfinity(x))
                return minScale;
            if (x < minScale)
                x = minScale;
            if (x > maxScale)
                x = maxScale;

            return x;
        }

        /// <summary>
        /// Returns a uint grid with the same dimensions as prpd, each positive cell truncated
        /// toward zero and every zero, negative or NaN cell left at 0; for instance 3.7 becomes 3
        /// and -2 becomes 0.
        /// </summary>
        private static uint[,] ShrinkTo(double[,] prpd, int nmx, bool cleanup)
        {
            var inXCount = prpd.GetLength(0);
            var inYCount = prpd.GetLength(1);

            var newMap = new uint[inXCount, inYCount];

            for (var i = 0; i < inXCount; i++)
            {
                for (var j = 0; j < inYCount; j++)
                {
                    if (prpd[i, j] > 0)
                    {
                        newMap[i, j] += (uint)prpd[i, j];
                    }
                }
            }

            return newMap;
        }

        /// <summary>
        /// Convert DatFile object to generalized PDU object
        /// </summary>
        /// <param name="file"></param>
        /// <param name="settings">Settings used to identify discharges</param>
        /// <returns></returns>
        public static PdChannelCollection<IComplexPulse> PdDeviceFromDatFile(DatFile file, IEnumerable<Setting> settings, string man = null, bool cleanup = true, bool useDifferentPrpdScale = false, bool convertToLinear = false)
        {
            // Same conversion with the reported unit and the PRPD flag discarded.
            return PdDeviceFromDatFile(file, settings, out _, out _, man, cleanup, useDifferentPrpdScale, convertToLinear);
        }

        /// <summary>
        /// Convert DatFile object to generalized PDU object
        /// </summary>
        /// <param name="file"></param>
        /// <param name="settings">Settings used to identify discharges</param>
        /// <returns></returns>
        public static PdChannelCollection<IComplexPulse> PdDeviceFromDatFile(DatFile file, IEnumerable<Setting> settings, out AmplitudeUnit ampUnit, out bool hasPrpdPrps, string man = null, bool cleanup = true, bool useDifferentPrpdScale = false, bool convertToLinear = false)
        {
            // Values reported when no block sets them: no PRPD block seen, and a dB unit.
            hasPrpdPrps = false;

            ampUnit = AmplitudeUnit.dB;

            // Grid size used by AC phase blocks. PRPS and PRPD blocks overwrite it with their own
            // dimensions, so an AC phase block that comes after one of them is binned on that grid
            // instead of 128 by 128.
            int memMx = 128;
            int memMy = 128;

            // A failure outside any single block, such as a null file or header, lands in the
            // outer catch and returns null.
            try
            {
                var pdu = new PdChannelCollection<IComplexPulse>();
                pdu.Matrix = new MatrixCollection(pdu);
                // Length of one cycle in seconds, so 50 Hz gives 0.02; a zero frequency gives
                // float infinity rather than an exception.
                pdu.Period = 1 / file.Header.frequency.ToFloat();
                // Every matrix hangs off this one channel 0. Later blocks change its IsHF flag,
                // and each new matrix copies the flag as it stands when that matrix is built.
                var pdChannel = new PdChannel<IComplexPulse>(0, pdu)
                                {
                                    IsHF = false,
                                    IsEnabled = true,
                                };
                pdu.Add(0, pdChannel);

                foreach (var block in file.Blocks)
                {
                    // Each block is converted inside its own try, so an exception in one block
                    // (data too short for its dimensions, an unpaired amplitude value) drops only
                    // that block and the loop moves on.
                    try
                    {
                        switch (block.Type)
                        {
                            //info
                            case PatternType.HF_PRPS:
                            case PatternType.UHF_PRPS:
                            case PatternType.AC_PRPS:
                            case PatternType.TEV_PRPS:
                                {
                                    // A PRPS block is used only while the collection holds no
                                    // matrix yet, so it is ignored once any earlier block has
                                    // produced one; PRPD and AC phase blocks are added regardless.
                                    if (block.Header is PRPD_PRPS info && pdu.Matrix.Count == 0)
                                    {
                                        // Limits come from the header's byte fields; only samples
                                        // strictly between them are binned.
                                        var minLimit = info.minLimit.ToFloat();
                                        var maxLimit = info.maxLimit.ToFloat();

                                        // Every handled block overwrites the reported unit, so the
                                        // caller sees the unit of the last one.
                                        ampUnit = (AmplitudeUnit)info.amplitudeUnit;
                                        var useSafeTreatmentForAc = false;

                                        //если снятие PRPS для трансформаторных ТЧЧ было в единицах дБмкВ, но ПО даст их выравнивать к мВ, необходимо сделать корректный пересчет в мВ
                                        if (convertToLinear && block.Type == PatternType.AC_PRPD && ampUnit == AmplitudeUnit.dBuV)
                                        {
                                            ampUnit = AmplitudeUnit.mV;
                                            info.amplitudeUnit = (byte)ampUnit;
                                            useSafeTreatmentForAc = true;
                                        }

                                        // Skips the block when p rows of m floats need more bytes
                                        // than were read. The product is taken as long so large
                                        // dimensions cannot wrap to a small int; for example, p 50
                                        // and m 128 need 25,600 bytes.
                                        if (block.Data == null || (long)info.p * info.m * sizeof(float) > block.Data.Length)
                                            break;

                                        var m = new float[info.p, info.m];
                                        var k = 360D / info.m;

                                        // BlockCopy fills the two-dimensional array in row-major
                                        // order, so float k of the data lands at [k / m, k % m]:
                                        // each row holds m phase points.
                                        System.Buffer.BlockCopy(block.Data, 0, m, 0, m.Length * sizeof(float));

                                        // Phase bins follow the block's column count, while the
                                        // amplitude axis is fixed at 128 bins.
                                        memMx = info.m;

                                        memMy = 128;

                                        // Starts at double.MinValue so the first in-range sample
                                        // becomes the peak; if no sample falls inside the limits,
                                        // Amplitude and Q02mV keep this value.
                                        double maxValue = double.MinValue;

                                        // Amplitude and Q02mV get a placeholder here and are
                                        // overwritten once the grid has been filled.
                                        var matrix = new DevicePdMatrix(pdu.Matrix)
                                        {
                                            ChannelPhase = ChannelPhase.C,
                                            RatedVoltage = 110,
                                            Freq = file.Header.frequency.ToFloat(),
                                            Sens = 1,
                                            IsEnabled = true,
                                            Channel = 0,
                                            MeasurementLenght = 1.0,
                                            IsHf = pdChannel.IsHF,
                                            MaxAmp = maxLimit,
                                            MinAmp = minLimit,
                                            Mx = memMx,
                                            My = memMy,
                                            Amplitude = maxValue,
                                            Q02mV = maxValue
                                        };

                                        // Usage and MeasurementType follow the sensor family; HF
                                        // blocks set only MeasurementType and leave Usage as the
                                        // matrix starts.
                                        switch (block.Type)
                                        {
                                            case PatternType.AC_PRPD:
                                            case PatternType.AC_PRPS:
                                                // For AC blocks the header's unit code chooses
                                                // between the dBuV and the linear transformer types.
                                                if (info.amplitudeUnit == (byte)AmplitudeUnit.dBuV)
                                                {
                                                    matrix.Usage = ExpertUsage.TransformerDL;
                                                    matrix.MeasurementType = MeasurementType.TransformerDBuV;
                                                }
                                                else
                                                {
                                                    matrix.Usage = ExpertUsage.TransformerHF;
                                                    matrix.MeasurementType = MeasurementType.TransformerMv;
                                                }
                                                break;
                                            case PatternType.TEV_PRPD:
                                            case PatternType.TEV_PRPS:
                                                matrix.Usage = ExpertUsage.TEV;
                                                matrix.MeasurementType = MeasurementType.TEV;
                                                break;
                                            case PatternType.HF_PRPD:
                                            case PatternType.HF_PRPS:
                                                matrix.MeasurementType = MeasurementType.CablesHF;
                                                break;
                                            case PatternType.UHF_PRPD:
                                            case PatternType.UHF_PRPS:
                                                matrix.Usage = ExpertUsage.UHF;
                                                matrix.MeasurementType = MeasurementType.UHF;
                                                break;
                                        }

                                        // Histogram indexed [phase column, amplitude bin]; each
                                        // sample inside the limits adds one count.
                                        var prps = new uint[memMx, memMy];

                                        for (var j = 0; j < info.p; j++)
                                        {
                                            for (var i = 0; i < info.m; i++)
                                            {
                                                // The bounds are exclusive, so a sample equal to
                                                // minLimit or maxLimit is neither counted nor taken
                                                // as the peak.
                                                if (m[j, i] > minLimit && m[j, i] < maxLimit)
                                                {
                                                    if (m[j, i] > maxValue)
                                                        maxValue = m[j, i];
                                                    // Truncation picks the bin. With limits -80 and 0, a
                                                    // sample of -40 maps to 63.5 and lands in bin 63,
                                                    // and values just under maxLimit reach at most bin
                                                    // 127.
                                                    var amp = (int)Scale(m[j, i], minLimit, maxLimit, 0, memMy - 1);
                                                    prps[i, amp]++;
                                                }
                                            }
                                        }

                                        // Only non-empty cells become items, so the matrix keeps a
                                        // sparse list of (X, Y, Count).
                                        for (var j = 0; j < memMx; j++)
                                        {
                                            for (var i = 0; i < memMy; i++)
                                            {
                                                if (prps[j, i] != 0)
                                                {
                                                    matrix.Items.Add(new DevicePdMatrixItem()
                                                    {
                                                        X = j,
                                                        Y = i,
                                                        Count = (int)prps[j, i]
                                                    });
                                                }
                                            }
                                        }
                                        // In this branch the peak is the raw sample value in the
                                        // block's unit, not a scaled row index as in the PRPD
                                        // branch.
                                        matrix.Amplitude = maxValue;
                                        matrix.Q02mV = maxValue;
                                        pdu.Matrix.Add(matrix);
                                    }
                                    break;
                                }

                            //prpd
                            case PatternType.HF_PRPD:
                            case PatternType.UHF_PRPD:
                            case PatternType.AC_PRPD:
                            case PatternType.TEV_PRPD:
                                {
                                    if (block.Header is PRPD_PRPS info)
                                    {
                                        // Set only here, so the flag tells whether any block with
                                        // a PRPD pattern type and a PRPD_PRPS header was seen.
                                        hasPrpdPrps = true;
                                        ampUnit = (AmplitudeUnit)info.amplitudeUnit;

                                        var useSafeTreatmentForAc = false;

                                        //если снятие PRPS для трансформаторных ТЧЧ было в единицах дБмкВ, но ПО даст их выравнивать к мВ, необходимо сделать корректный пересчет в мВ
                                        if (convertToLinear && block.Type == PatternType.AC_PRPD && ampUnit == AmplitudeUnit.dBuV)
                                        {
                                            // The header's unit code is rewritten to mV along with
                                            // ampUnit, and the settings lookup and unit checks
                                            // below see the new value.
                                            ampUnit = AmplitudeUnit.mV;
                                            info.amplitudeUnit = (byte)ampUnit;
                                            useSafeTreatmentForAc = true;
                                            //выравнивали ТЧЧ, грузим в ESAP как есть
                                            pdu.Tag = true;
                                        }

                                        // Takes the first setting whose pattern type and unit code
                                        // match this header; null settings or no match leave the
                                        // matrix without a threshold. Because the lookup runs
                                        // after the rewrite above, a converted AC block is matched
                                        // against mV settings.
                                        var setting = settings?.FirstOrDefault(s => s.Type == info.patternType && s.Unit == info.amplitudeUnit);

                                        // Only an HF PRPD block marks the shared channel as HF;
                                        // any other PRPD block clears the flag.
                                        pdChannel.IsHF = block.Type == PatternType.HF_PRPD;

                                        var minLimit = info.minLimit.ToFloat();
                                        var maxLimit = info.maxLimit.ToFloat();

                                        //приборы пишут минимум и максимум в PRPS файл для различных масштабов, т.к. количество разрядов может различаться на порядки, реального динамического диапазона не дает
                                        //но в PRPD ориентируются на конкретное значение, и оно, в распространенном случае отличается от того, что указано в PRPS... поэтому беру нужное из резервной зоны
                                        if (useDifferentPrpdScale)
                                        {
                                            // Reads two 32-bit floats from the header's reserved
                                            // area, the minimum at byte offset 16 and the maximum
                                            // at offset 12. They replace the header limits for
                                            // this block only.
                                            var minPrps = System.BitConverter.ToSingle(info.reserved, 16);
                                            var maxPrps = System.BitConverter.ToSingle(info.reserved, 12);

                                            minLimit = minPrps;
                                            maxLimit = maxPrps;
                                        }

                                        // The count grid is m phase columns by n amplitude rows,
                                        // read in the block's declared element type. Parse throws
                                        // when the data is too short, and the per-block catch then
                                        // drops the block.
                                        var prpd = ShrinkTo(DatFileBlock.Parse(info.m, info.n, block.Data, (DataType)info.dataType), 64, cleanup);

                                        // The grid's dimensions replace the defaults and stay in
                                        // force for any AC phase block that follows.
                                        memMx = prpd.GetLength(0);
                                        memMy = prpd.GetLength(1);
                                        double maxValue = double.MinValue;
                                        var matrix = new DevicePdMatrix(pdu.Matrix)
                                        {
                                            ChannelPhase = ChannelPhase.C,
                                            RatedVoltage = 110,
                                            Freq = file.Header.frequency.ToFloat(),
                                            Sens = 1,
                                            IsEnabled = true,
                                            Channel = 0,
                                            MeasurementLenght = 1.0,
                                            IsHf = pdChannel.IsHF,
                                            MaxAmp = maxLimit,
                                            MinAmp = minLimit,
                                            Mx = memMx,
                                            My = memMy,
                                            Usage = block.Type == PatternType.HF_PRPD ? ExpertUsage.Cable : ExpertUsage.UHF,
                                            Amplitude = maxValue,
                                            Q02mV = maxValue
                                        };

                                        // Refines the provisional Usage from the initializer: AC,
                                        // TEV and UHF overwrite it, while HF keeps Cable and sets
                                        // only MeasurementType.
                                        switch (block.Type)
                                        {
                                            case PatternType.AC_PRPD:
                                                // Tests ampUnit, so an AC block converted to mV
                                                // above takes the linear transformer branch.
                                                if (ampUnit == AmplitudeUnit.dBuV)
                                                {
                                                    matrix.Usage = ExpertUsage.TransformerDL;
                                                    matrix.MeasurementType = MeasurementType.TransformerDBuV;
                                                }
                                                else
                                                {
                                                    matrix.Usage = ExpertUsage.TransformerHF;
                                                    matrix.MeasurementType = MeasurementType.TransformerMv;
                                                }
                                                break;
                                            case PatternType.TEV_PRPD:
                                                matrix.Usage = ExpertUsage.TEV;
                                                matrix.MeasurementType = MeasurementType.TEV;
                                                break;
                                            case PatternType.HF_PRPD:
                                                matrix.MeasurementType = MeasurementType.CablesHF;
                                                break;
                                            case PatternType.UHF_PRPD:
                                                matrix.Usage = ExpertUsage.UHF;
                                                matrix.MeasurementType = MeasurementType.UHF;
                                                break;
                                        }

                                        // The matched setting's Amp, AmpFloating and Count become
                                        // the matrix threshold.
                                        if (setting != null)
                                        {
                                            matrix.Threshold = new ExpertThreshold()
                                            {
                                                Amp = setting.Amp,
                                                AmpExtra = setting.AmpFloating,
                                                Count = setting.Count
                                            };
                                        }

                                        // convert later, to avoid overflow during prpd shrink, for example
                                        if (useSafeTreatmentForAc)
                                        {
                                            var xCount = prpd.GetLength(0);
                                            var yCount = prpd.GetLength(1);

                                            // Passes the grid, the matrix's current amplitude
                                            // range and the two unit converters, and gets back a
                                            // replacement grid plus a new range in minAmp and
                                            // maxAmp.
                                            prpd = CommonPRPDUtils.LogarithmicConversionFromLog(prpd, matrix.MinAmp, matrix.MaxAmp, (x) => JalvaRel.Data.StandardUnitConverter.ConvertDBuVToMvUnchecked(x), (x) => JalvaRel.Data.StandardUnitConverter.ConvertMvToDBuVUnchecked(x), out var minAmp, out var maxAmp);

                                            matrix.LogarithmicConversionApplied = true;

                                            for (var j = 0; j < xCount; j++)
                                            {
                                                for (var i = 0; i < yCount; i++)
                                                {
                                                    if (prpd[j, i] == 0) continue;
                                                    // The peak tracked here is the highest amplitude row
                                                    // holding any count; it is turned into an amplitude
                                                    // only after the loop.
                                                    if (i > maxValue)
                                                        maxValue = i;
                                                    matrix.Items.Add(new DevicePdMatrixItem()
                                                    {
                                                        Count = (int)prpd[j, i],
                                                        X = j,
                                                        Y = i
                                                    });
                                                }
                                            }

                                            // The new range must be set before the peak is scaled,
                                            // since Scale below reads MinAmp and MaxAmp.
                                            matrix.MinAmp = minAmp;
                                            matrix.MaxAmp = maxAmp;

                                            // Example: with 64 rows, a peak row of 31 and a range
                                            // of -80 to 0, the peak becomes -80 + 31/63 × 80,
                                            // about -40.6. An empty grid leaves the peak at
                                            // double.MinValue, which Scale turns into MinAmp.
                                            maxValue = Scale(maxValue, 0, memMy - 1, matrix.MinAmp, matrix.MaxAmp);

                                            matrix.Amplitude = maxValue;
                                            matrix.Q02mV = maxValue;
                                        }
                                        else
                                        {
                                            // Same sparse copy and peak-row search as above, run
                                            // on the unconverted grid.
                                            for (var j = 0; j < memMx; j++)
                                            {
                                                for (var i = 0; i < memMy; i++)
                                                {
                                                    if (prpd[j, i] == 0) continue;
                                                    if (i > maxValue)
                                                        maxValue = i;
                                                    matrix.Items.Add(new DevicePdMatrixItem()
                                                    {
                                                        X = j,
                                                        Y = i,
                                                        Count = (int)prpd[j, i]
                                                    });
                                                }
                                            }

                                            // Turns the peak row into a value within the block's
                                            // limits, so Amplitude is in the block's own unit.
                                            maxValue = Scale(maxValue, 0, memMy - 1, matrix.MinAmp, matrix.MaxAmp);

                                            matrix.Amplitude = maxValue;
                                            matrix.Q02mV = maxValue;
                                        }


                                        // Each PRPD block adds its own matrix, so a file with
                                        // several PRPD blocks yields several matrices.
                                        pdu.Matrix.Add(matrix);
                                    }

                                    break;
                                }
                            case PatternType.AC_Phase:
                                {
                                    if (block.Header is ACPhasePattern info)
                                    {
                                        ampUnit = (AmplitudeUnit)info.amplitudeUnit;
                                        var setting = settings?.FirstOrDefault(s => s.Type == info.patternType && s.Unit == info.amplitudeUnit);
                                        // AC phase data always marks the shared channel as not HF.
                                        pdChannel.IsHF = false;

                                        // The data is a flat list of alternating phase and
                                        // amplitude values. With an odd count, the read of data[i
                                        // + 1] for the last phase throws and the block is dropped.
                                        var data = DatFileBlock.ParseArray(block.Data, (DataType)info.dataType);
                                        // Start at opposite extremes so the first amplitude sets
                                        // both bounds; with no data they stay inverted and the
                                        // matrix gets no items.
                                        double minY = double.MaxValue;
                                        double maxY = double.MinValue;

                                        for (var i = 0; i < data.Length; i += 2)
                                        {
                                            var x = data[i]; //phase
                                            var y = data[i + 1]; //amplitude
                                            if (y > maxY)
                                                maxY = y;
                                            if (y < minY)
                                                minY = y;
                                        }

                                        // The peak is the largest raw amplitude, in the block's
                                        // unit.
                                        double maxValue = maxY;

                                        // The amplitude range comes from the data itself rather
                                        // than from header limits. Unit code 6 selects
                                        // TransformerHF usage, and any other code selects
                                        // TransformerDL.
                                        var matrix = new DevicePdMatrix(pdu.Matrix)
                                        {
                                            ChannelPhase = ChannelPhase.C,
                                            RatedVoltage = 110,
                                            Freq = file.Header.frequency.ToFloat(),
                                            Sens = 1,
                                            IsEnabled = true,
                                            Channel = 0,
                                            MeasurementLenght = 1.0,
                                            IsHf = pdChannel.IsHF,
                                            MaxAmp = maxY,
                                            MinAmp = minY,
                                            Mx = memMx,
                                            My = memMy,
                                            Usage = info.amplitudeUnit == 6 ? ExpertUsage.TransformerHF : ExpertUsage.TransformerDL,
                                            Amplitude = maxValue,
                                            Q02mV = maxValue
                                        };

                                        // Units other than dBuV and mV leave MeasurementType as
                                        // the matrix starts.
                                        switch (ampUnit)
                                        {
                                            case AmplitudeUnit.dBuV:
                                                matrix.MeasurementType = MeasurementType.TransformerDBuV;
                                                break;
                                            case AmplitudeUnit.mV:
                                                matrix.MeasurementType = MeasurementType.TransformerMv;
                                                break;
                                        }

                                        if (setting != null)
                                        {
                                            matrix.Threshold = new ExpertThreshold()
                                            {
                                                Amp = setting.Amp,
                                                AmpExtra = setting.AmpFloating,
                                                Count = setting.Count
                                            };
                                        }

                                        // Counts per (phase bin, amplitude bin) on the current
                                        // memMx by memMy grid.
                                        var prpd = new int[memMx, memMy];

                                        for (int i = 0; i < data.Length; i += 2)
                                        {
                                            var phase = data[i];
                                            var amp = data[i + 1];

                                            // Phases 0 to 360 map onto columns 0 to memMx - 1 with
                                            // rounding: phase 180 on 128 columns gives 63.5, which
                                            // Math.Round takes to the even 64. Amplitudes map the
                                            // same way between minY and maxY, so the largest lands
                                            // in the top row, and when every amplitude is the same
                                            // they all land in row 0.
                                            int x = (int)System.Math.Round(Scale(phase, 0, 360, 0, memMx - 1));
                                            int y = (int)System.Math.Round(Scale(amp, minY, maxY, 0, memMy - 1));

                                            prpd[x, y]++;
                                        }

                                        for (var j = 0; j < memMx; j++)
                                        {
                                            for (var i = 0; i < memMy; i++)
                                            {
                                                if (prpd[j, i] <= 0) continue;
                                                matrix.Items.Add(new DevicePdMatrixItem()
                                                {
                                                    X = j,
                                                    Y = i,
                                                    Count = prpd[j, i]
                                                });
                                            }
                                        }

                                        pdu.Matrix.Add(matrix);
                                    }
                                    break;
                                }
                        }
                    }
                    catch { }
                }

                return pdu;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception, including an unopenable path, returns null. file keeps whatever GetFile
        /// returned, and a null file from a failed parse also ends in null from the converter.
        /// </summary>
        public static PdChannelCollection<IComplexPulse> GetPdDevice(string path, out DatFile file, bool cleanup = true)
        {
            file = null;
            try
            {
                file = GetFile(path);
                // The first positional null fills settings and the second fills man, so no
                // thresholds are attached.
                return PdDeviceFromDatFile(file, null, null, cleanup);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads only the class byte at CLASSINDEX and maps it to a numbered label. End of stream,
        /// I/O errors, the Unloaded and Undefined codes and any code outside the listed values all
        /// give null.
        /// </summary>
        public static string GetPduClass(string path)
        {
            try
            {
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    fs.Position = CLASSINDEX;
                    var pduClassIndex = fs.ReadByte();
                    // ReadByte returns -1 at end of stream, so a file shorter than the header has
                    // no class.
                    if (pduClassIndex >= 0)
                    {
                        switch ((DatFileClass)pduClassIndex)
                        {
                            case DatFileClass.Corona: return "1 - corona";
                            case DatFileClass.Floating: return "2 - floating potential";
                            case DatFileClass.Surface: return "3 - surface discharge";
                            case DatFileClass.Internal: return "4 - internal discharge";
                            case DatFileClass.Particle: return "5 - particle discharge";
                            case DatFileClass.External: return "6 - external disturbance";
                            case DatFileClass.Repetitive: return "7 - repetitive discharge";
                            case DatFileClass.FloatingNarrow: return "8 - floating narrow";
                            case DatFileClass.Unloaded: return null;
                            case DatFileClass.Undefined: return null;
                        }
                    }
                }

                return null;
            }
            catch { return null; }
        }
    }
}
