/*
 * Carries decoded channel measurements and turns them into summaries. Each DALNORIOData gets a
 * rising stamp, Benchmark picks an amplitude from a set of records, and DALNORIODataBuffer keeps a
 * fixed-size ring of records from which it returns the newest ones or a two-dimensional histogram.
 * Raw payload codes are mapped linearly from 1..65535 onto the channel header's Min..Max before
 * any comparison, and zero codes count as empty cells throughout. A phase adapter folds cycle byte
 * arrays into a phase-by-coordinate grid. The FIR tools compute filter coefficients at a 60 MHz
 * sampling rate, optionally as 16-bit integers with a power-of-two gain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using DALNORIO.Data.Common;
using DALNORIO.Data.Stack;
using PDUnit.Communication.Controller;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Xml.Serialization;

namespace DALNORIO.Data
{
    /// <summary>
    /// Pairs one header with its per-cycle byte arrays.
    /// </summary>
    internal class DALNORIOQueueItem
    {
        public stHeader Header { get; set; }
        public byte[][] Data { get; set; }
    }

    public class DALNORIODataEventArgs : EventArgs
    {
        public DALNORIODataEventArgs(DALNORIOData data)
        {
            Data = data;
        }

        public DALNORIOData Data { get; }

        /// <summary>
        /// Частота дискретизации АЦП
        /// </summary>
        public float FADC { get; set; }
        /// <summary>
        /// Среднее значение АЦП за 16.6 мсек
        /// </summary>
        public byte BADC { get; set; }
    }

    public class DALNORIOData
    {
        /// <summary>
        /// Static counter shared by all instances; each construction advances it by one.
        /// </summary>
        private static long order;
        public long Stamp { get; } = GetStamp();
        /// <summary>
        /// Returns the next counter value; when the counter reaches int.MaxValue it is reset, so
        /// that instance gets 0 and the next one gets 1.
        /// </summary>
        private static long GetStamp()
        {
            order++;
            if (order == int.MaxValue) { order = 0; }
            return order;
        }
        public MainHeader Header { get; set; }
        public ChannelData Channel { get; } = new ChannelData();

        public double PulseCount { get; set; }

        /// <summary>
        /// Summary of a set of records; Amp, Min and Max stay NaN when the input list is empty.
        /// </summary>
        public class Benchmark
        {
            /// <summary>
            /// Linear map of value from min..max onto minScale..maxScale. For example, with payload
            /// range 1..65535 and header range -100..0, code 1 gives -100 and code 65535 gives 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static double Scale(double value, double min, double max, double minScale, double maxScale)
            {
                return minScale + (((value - min) / (max - min)) * (maxScale - minScale));
            }

            /// <summary>
            /// Scans every nonzero payload cell of every record and converts it to the channel's
            /// units. Min and Max track the signed extremes, while the collected list holds
            /// magnitudes when absAmp is set. Each record contributes at most its 10 largest
            /// values, and Amp becomes the smallest of the 10 largest over all records: the
            /// tenth-strongest value, or the weakest one collected when fewer than 10 exist. If
            /// records exist but every cell is zero, Max stays double.MinValue, Min stays
            /// double.MaxValue and Amp stays NaN.
            /// </summary>
            public static Benchmark Calculate(List<DALNORIOData> data, bool absAmp)
            {
                var ret = new Benchmark();
                var localdata = new List<double>();
                if (data.Count > 0)
                {
                    ret.Max = double.MinValue;
                    ret.Min = double.MaxValue;

                    double v;
                    foreach (var item in data)
                    {
                        var histories = new List<double>();
                        for (int m = 0; m < item.Header.M; m++)
                        {
                            for (int p = 0; p < item.Header.P; p++)
                            {
                                // A zero code marks an empty cell and is skipped, so it never
                                // counts as a real low value.
                                if (item.Channel.Payload[m, p] != 0)
                                {
                                    //calculate for ns
                                    v = Scale(item.Channel.Payload[m, p], 1.0, 65535.0, item.Channel.Header.Min, item.Channel.Header.Max);

                                    //count max on each serie
                                    ret.Max = Math.Max(v, ret.Max);

                                    // A value that lowers the running minimum also updates Min.
                                    // Every value is collected, as magnitudes when absAmp is set.
                                    if (v < ret.Min)
                                    {
                                        ret.Min = v;
                                    }
                                    histories.Add(absAmp ? Math.Abs(v) : v);
                                }
                            }
                        }

                        //
                        //  the strongest signal in each HISTORY
                        if (histories.Count > 0)
                        {
                            //taking 10 max from each history and adding to localData
                            localdata.AddRange(histories.OrderByDescending(j => j).Take(10));
                        }

                    }

                    //getting 10 local values from localData
                    if (localdata.Count > 0)
                    {
                        // Example: pooled values 1..12 give the 10 largest, 12 down to 3; sorted
                        // ascending, the loop takes 3 first and stops, so Amp = 3.
                        foreach (var l in localdata
                            .OrderByDescending(j => j)
                            .Take(10)
                            .OrderBy(i => i))
                        {
                            ret.Amp = l;
                            break; //taking the smallest of the 10 strongest values
                        }
                    }

                }

                return ret;
            }

            public double Amp { get; set; } = double.NaN;
            public double Min { get; set; } = double.NaN;
            public double Max { get; set; } = double.NaN;
        }
    }

    /// <summary>
    /// Fixed-capacity ring of records guarded by one lock. Append writes at the current index and
    /// wraps, so once the ring is full each append replaces the oldest slot. Min and Max start at
    /// -85 and are updated only by GetMatrix.
    /// </summary>
    public class DALNORIODataBuffer
    {
        /// <summary>
        /// Next slot to write; always in 0..MaxCount-1.
        /// </summary>
        private int _index;
        private readonly object _lock = new object();

        public DALNORIODataBuffer(int maxCount)
        {
            MaxCount = maxCount;
            // Slots stay null until first written; Take and GetMatrix skip null slots.
            Items = new DALNORIOData[maxCount];
        }

        public int MaxCount { get; }
        public DALNORIOData[] Items { get; }
        /// <summary>
        /// Value range seen by the last GetMatrix call; -85 until then.
        /// </summary>
        public double Min { get; private set; } = -85.0;
        public double Max { get; private set; } = -85.0;

        public void Append(DALNORIOData data)
        {
            lock (_lock)
            {
                // Example with MaxCount 3: the fourth append lands in slot 0 and overwrites the
                // first record.
                Items[_index] = data;

                _index++; if (_index >= MaxCount) { _index = 0; }

            }
        }


        /// <summary>
        /// Histogram result: Data[x, y] counts the samples that fall into column x and value row y,
        /// and Min and Max hold the requested value scale rather than the observed one.
        /// </summary>
        public class Matrix
        {
            public double Min { get; set; }
            public double Max { get; set; }
            public uint[,] Data { get; set; }
            public int Mx { get; set; }
            public int My { get; set; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + (((value - min) / (max - min)) * (maxScale - minScale));
        }

        /// <summary>
        /// Returns up to count records, newest first by Stamp; order comes from the stamps, not
        /// from slot positions, because the ring index wraps. A count of zero or less still returns
        /// one record when any exists, because the check follows the first Add.
        /// </summary>
        public List<DALNORIOData> Take(int count)
        {
            var ret = new List<DALNORIOData>();
            lock (_lock)
            {
                foreach (var item in Items.Where(j => j != null).OrderByDescending(j => j.Stamp))
                {
                    ret.Add(item);

                    if (ret.Count >= count)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds an mx-by-my histogram over all stored records. Each nonzero payload cell is
        /// converted to units; its row is that value scaled from minScale..maxScale onto 0..my-1,
        /// and its column is the message index mapped onto 0..mx-1. Runs under the lock, and as a
        /// side effect stores the observed value range in the buffer's Min and Max; with no nonzero
        /// cells these become double.MaxValue and double.MinValue.
        /// </summary>
        public Matrix GetMatrix(int mx, int my, double minScale, double maxScale)
        {
            lock (_lock)
            {
                double min = double.MaxValue;
                double max = double.MinValue;
                Matrix ret = new Matrix()
                {
                    Mx = mx,
                    My = my,
                    Min = minScale,
                    Max = maxScale,
                    Data = new uint[mx, my]
                };

                int x;
                double ns;
                int y;
                for (int i = 0; i < Items.Length; i++)
                {
                    if (Items[i] != null)
                    {
                        for (int m = 0; m < Items[i].Header.M; m++)
                        {
                            // Equal widths use the index directly; otherwise indices are stretched
                            // or squeezed by truncation. For example, M=128 into mx=64 maps m=127
                            // to 63 and m=1 to 0.
                            if (Items[i].Header.M == mx)
                            {
                                x = m;
                            }
                            else
                            {
                                x = (int)Scale(m, 0, Items[i].Header.M - 1, 0, mx - 1);
                            }

                            for (int p = 0; p < Items[i].Header.P; p++)
                            {
                                if (Items[i].Channel.Payload[m, p] != 0)
                                {
                                    //calculate for ns
                                    ns = Scale(Items[i].Channel.Payload[m, p], 1.0, 65535.0, Items[i].Channel.Header.Min, Items[i].Channel.Header.Max);

                                    // The row is rounded, then clamped so that values outside
                                    // minScale..maxScale pile up in the first or last row instead
                                    // of indexing out of range. For example, with minScale -100,
                                    // maxScale 0 and my 101, -50 goes to row 50 and -120 to row 0.
                                    y = (int)Math.Round(Scale(ns, minScale, maxScale, 0, my - 1));

                                    if (y < 0)
                                    {
                                        y = 0;
                                    }
                                    else
                                    if (y >= my)
                                    {
                                        y = my - 1;
                                    }

                                    ret.Data[x, y]++;

                                    // Min and Max record the true unclamped values, so they can
                                    // lie outside the requested scale.
                                    if (ns < min)
                                    {
                                        min = ns;
                                    }

                                    if (ns > max)
                                    {
                                        max = ns;
                                    }
                                }
                            }
                        }
                    }
                }

                Min = min;
                Max = max;

                return ret;
            }
        }
    }

    /// <summary>
    /// Writes byte cycles into a caller-owned grid indexed [phase, coordinate]. Each cycle owns one
    /// coordinate column, which is reset to NaN before it is filled. Cells with no nonzero sample
    /// therefore stay NaN, and when two cycles map to the same column only the later one remains.
    /// </summary>
    internal class DALNORIOPhaseControllerAdapter : IPhaseControllerAdapter<KeyValuePair<List<byte[]>, int>>
    {
        /// <summary>
        /// Phase bin count; writing MP also recomputes PW.
        /// </summary>
        private int mP;

        public int MC { get; set; }

        /// <summary>
        /// Width of one phase bin in degrees over a 180-degree span; for example, MP 32 gives
        /// 5.625.
        /// </summary>
        public float PW { get; private set; }

        public int MP { get => mP; set { mP = value; PW = 180.0f / mP; } }

        public bool IsBipolar { get; set; }

        protected static float Scale(float value, float min, float max, float minScale, float maxScale)
        {
            return minScale + (((value - min) / (max - min)) * (maxScale - minScale));
        }


        /// <summary>
        /// cycles.Key holds the cycle arrays and cycles.Value the index of the first of them. Cycle
        /// Value+i is scaled from 0..f onto 0..MC-1 and clamped; for example, f 50, MC 100 and
        /// cycle 25 land in column 49. Within a cycle, sample j sits at j*2.8125 degrees, so 64
        /// samples span 180 degrees and higher j wrap around; with MP 32, j=3 gives 8.4375/5.625 =
        /// 1.5, which is bin 1. The largest byte per cell wins.
        /// </summary>
        public void Append(KeyValuePair<List<byte[]>, int> cycles, float[,] localData, float f)
        {
            int iPHASE, iCOORIN;
            if (!IsBipolar)
            {
                for (int i = 0; i < cycles.Key.Count; i++)
                {
                    var source = cycles.Key[i];

                    iCOORIN = (int)Scale(cycles.Value + i, 0, f, 0, MC - 1); if (iCOORIN < 0) { iCOORIN = 0; } if (iCOORIN >= MC) { iCOORIN = MC - 1; }


                    for (int p = 0; p < MP; p++)
                    {
                        localData[p, iCOORIN] = float.NaN;
                    }

                    for (int j = 0; j < source.Length; j++)
                    {
                        if (source[j] != 0)
                        {
                            iPHASE = (int)Math.Min(MP - 1, ((j * 2.8125f) % 180) / PW);

                            if (float.IsNaN(localData[iPHASE, iCOORIN]))
                            {
                                localData[iPHASE, iCOORIN] = source[j];
                            }
                            else
                            {
                                localData[iPHASE, iCOORIN] = Math.Max(source[j], localData[iPHASE, iCOORIN]);
                            }
                        }
                    }
                }
            }
            else
            {
                //for biploar
                for (int i = 0; i < cycles.Key.Count; i++)
                {
                    var source = cycles.Key[i];

                    iCOORIN = (int)Scale(cycles.Value + i, 0, f, 0, MC - 1); if (iCOORIN < 0) { iCOORIN = 0; } if (iCOORIN >= MC) { iCOORIN = MC - 1; }


                    for (int p = 0; p < MP; p++)
                    {
                        localData[p, iCOORIN] = float.NaN;
                    }

                    for (int j = 0; j < source.Length; j++)
                    {
                        if (source[j] != 0)
                        {
                            iPHASE = (int)Math.Min(MP - 1, ((j * 2.8125f) % 180) / PW);

                            if (float.IsNaN(localData[iPHASE, iCOORIN]))
                            {
                                // Only the low 7 bits count as amplitude, so 0x85 stores 5. The
                                // zero test above uses the whole byte, so 0x80 passes it and
                                // stores 0.
                                localData[iPHASE, iCOORIN] = (source[j] & 0x7F);
                            }
                            else
                            {
                                localData[iPHASE, iCOORIN] = Math.Max((source[j] & 0x7F), localData[iPHASE, iCOORIN]);
                            }
                        }
                    }

                }
            }
        }
    }

    /// <summary>
    /// Observable FIR filter parameters. Cutoffs are stored in hertz and mirrored as megahertz, and
    /// every change notification also sets HasChanges, which nothing in this class clears.
    /// </summary>
    public class DALNORIOFirFilterSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the name and marks HasChanges, so any notified property,
        /// IsFaulted included, counts as a change.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            HasChanges = true;
        }

        /// <summary>
        /// Defaults: 1 MHz low cutoff, 5 MHz high cutoff, high-pass type.
        /// </summary>
        private long _cutoffLow = 1000000;
        private long _cutoffHigh = 5000000;
        private DALNORIOFirFilterType _sync = DALNORIOFirFilterType.HighPass;

        public long CutoffLow
        {
            get
            {
                return _cutoffLow;
            }
            set
            {
                // An equal value returns early, so there is no notification and HasChanges is not
                // set.
                if (_cutoffLow == value)
                {
                    return;
                }

                _cutoffLow = value;

                OnPropertyChanged(nameof(CutoffLow));
                OnPropertyChanged(nameof(CutoffLowMhz));
            }
        }

        public long CutoffHigh
        {
            get
            {
                return _cutoffHigh;
            }
            set
            {
                if (_cutoffHigh == value)
                {
                    return;
                }

                _cutoffHigh = value;

                OnPropertyChanged(nameof(CutoffHigh));
                OnPropertyChanged(nameof(CutoffHighMhz));
            }
        }

        [XmlIgnore]
        public double CutoffLowMhz
        {
            get
            {
                return _cutoffLow / 1000000.0;
            }
            // Converts megahertz to hertz with truncation, so 1.5 gives 1500000. Unlike the hertz
            // setters, it notifies even when the value is unchanged.
            set
            {
                _cutoffLow = (long)(value * 1000000.0);

                OnPropertyChanged(nameof(CutoffLowMhz));
                OnPropertyChanged(nameof(CutoffLow));
            }
        }

        [XmlIgnore]
        public double CutoffHighMhz
        {
            get
            {
                return _cutoffHigh / 1000000.0;
            }
            set
            {
                _cutoffHigh = (long)(value * 1000000.0);

                OnPropertyChanged(nameof(CutoffHighMhz));
                OnPropertyChanged(nameof(CutoffHigh));
            }
        }

        public DALNORIOFirFilterType Type
        {
            get
            {
                return _sync;
            }

            // Also notifies HasCut1 and HasCut2, since both depend on the type.
            set
            {
                _sync = value;
                OnPropertyChanged(nameof(Type));

                Invalidate();
            }
        }

        public void Invalidate()
        {
            OnPropertyChanged(nameof(HasCut1));
            OnPropertyChanged(nameof(HasCut2));
        }

        /// <summary>
        /// True for the types whose computation reads CutoffLow: BandPass, BandStop and HighPass.
        /// </summary>
        [XmlIgnore]
        public bool HasCut1
        {
            get
            {
                switch (Type)
                {
                    case DALNORIOFirFilterType.BandPass:
                    case DALNORIOFirFilterType.BandStop:
                    case DALNORIOFirFilterType.HighPass:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// True for the types whose computation reads CutoffHigh: BandPass, BandStop and LowPass.
        /// </summary>
        [XmlIgnore]
        public bool HasCut2
        {
            get
            {
                switch (Type)
                {
                    case DALNORIOFirFilterType.BandPass:
                    case DALNORIOFirFilterType.BandStop:
                    case DALNORIOFirFilterType.LowPass:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// All enum values, read once per instance.
        /// </summary>
        [XmlIgnore]
        public Array Types { get; } = Enum.GetValues(typeof(DALNORIOFirFilterType));

        [XmlIgnore]
        public bool HasChanges { get; set; }

        private bool _isFaulted;

        /// <summary>
        /// Also notifies IsCorrect, since it is the negation of this flag.
        /// </summary>
        [XmlIgnore]
        public bool IsFaulted
        {
            get
            {
                return _isFaulted;
            }
            set
            {
                _isFaulted = value;

                OnPropertyChanged(nameof(IsFaulted));
                OnPropertyChanged(nameof(IsCorrect));
            }
        }

        [XmlIgnore]
        public bool IsCorrect
        {
            get
            {
                return !IsFaulted;
            }
        }
    }

    /// <summary>
    /// Coefficients are computed on the thread pool; invalid cutoffs or any thrown exception give
    /// null rather than an exception.
    /// </summary>
    public static class DALNORIOFirFilterTools
    {
        /// <summary>
        /// Sampling rate in hertz; half of it, 30 MHz, is the high-pass limit checked in Compute.
        /// </summary>
        public const double SAMPLINGRATE = 60000000.0;
        public const int MIN = -32768;
        public const int MAX = 32767;

        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + (((value - min) / (max - min)) * (maxScale - minScale));
        }

        public static async Task<double[]> ComputeAsync(DALNORIOFirFilterSettings settings)
        {
            return await Task.Run(() => Compute(settings));
        }

        /// <summary>
        /// Band filters need CutoffLow no greater than CutoffHigh, high-pass needs CutoffLow at or
        /// below 30 MHz, and low-pass receives CutoffHigh without a check; any other type returns
        /// null.
        /// </summary>
        private static double[] Compute(DALNORIOFirFilterSettings settings)
        {
            try
            {
                switch (settings.Type)
                {
                    case DALNORIOFirFilterType.BandPass:
                        if (settings.CutoffLow > settings.CutoffHigh) { return null; }
                        return FirCoefficients.BandPass(SAMPLINGRATE, settings.CutoffLow, settings.CutoffHigh, HALFORDER);
                    case DALNORIOFirFilterType.BandStop:
                        if (settings.CutoffLow > settings.CutoffHigh) { return null; }
                        return FirCoefficients.BandStop(SAMPLINGRATE, settings.CutoffLow, settings.CutoffHigh, HALFORDER);
                    case DALNORIOFirFilterType.HighPass:
                        if (settings.CutoffLow > SAMPLINGRATE / 2) { return null; }
                        return FirCoefficients.HighPass(SAMPLINGRATE, settings.CutoffLow, HALFORDER);
                    case DALNORIOFirFilterType.LowPass:
                        return FirCoefficients.LowPass(SAMPLINGRATE, settings.CutoffHigh, 1.0, HALFORDER);
                    default:
                        return null;

                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts the integer result only when it has HALFORDER*2+1 coefficients (43 with the
        /// current value) and returns null otherwise.
        /// </summary>
        public static async Task<Tuple<short[], int>> ComputeIntegerAsync(DALNORIOFirFilterSettings settings)
        {
            try
            {
                var ret = await Task.Run(() => ComputeInteger(settings));
                if (ret == null) { return null; }
                if (ret.Item1.Length != HALFORDER * 2 + 1) return null;

                return ret;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the largest power of two 2^i, with i from 1 to 31, whose product with max stays at
        /// or below 16384, and returns it with i in g. For example, max 0.3 gives 32768 with g 15,
        /// because 65536*0.3 exceeds 16384. If even 2*max is too large, the result is 16384 with g
        /// 1.
        /// </summary>
        private static int DCGain(double max, out int g)
        {
            int ret = 16384;
            g = 1;
            for (int i = 1; i < 32; i++)
            {
                int c = (int)Math.Pow(2, i);
                if (c * max > 16384)
                {
                    break;
                }
                ret = c;
                g = i;
            }

            return ret;
        }

        /// <summary>
        /// Half the filter order; public and writable, and the length check in ComputeIntegerAsync
        /// reads it at call time.
        /// </summary>
        public static int HALFORDER = 21;

        /// <summary>
        /// Scales each double coefficient by the DC gain taken from the peak magnitude. The
        /// magnitude is rounded before the sign is restored, so rounding is symmetric about zero;
        /// for example, -0.3 with gain 32768 becomes -9830. Returns the shorts together with g+1.
        /// </summary>
        private static Tuple<short[], int> ComputeInteger(DALNORIOFirFilterSettings settings)
        {
            var data = Compute(settings);
            if (data == null) { return null; }

            double min = Math.Abs(data.Min(j => Math.Abs(j)));
            double max = Math.Abs(data.Max(j => Math.Abs(j)));

            // Math.Max(min, max) equals the peak magnitude, since min is the smallest magnitude.
            int dc = DCGain(Math.Max(min, max), out int g);

            var ret = new short[data.Length];
            short h;
            for (int i = 0; i < data.Length; i++)
            {
                h = (short)Math.Round(Math.Abs(data[i]) * dc);
                if (data[i] < 0)
                {
                    h *= -1;
                }

                ret[i] = h;
            }

            return new Tuple<short[], int>(ret, g + 1);
        }
    }

}
