/*
 * Holds a FIR filter choice with its two cutoff frequencies for data binding, and turns them into
 * a stFilterParameters record of 13 integer taps, a gain value and an error flag.
 * FirFilterSettings stores cutoffs in hertz and exposes them again in megahertz, and every change
 * notification also sets HasChanges. FirFilterTools.CalculateFilterTaps builds a temporary
 * FirFilterSettings. ComputeInteger then asks Compute for floating-point coefficients at a 40 MHz
 * sampling rate and scales them to integers with a power-of-two factor from DCGain. Rejected or
 * failing designs come back as null, which callers turn into a pass-through tap set or a null task
 * result.
 */
using JalvaRel.Data;
using JalvaRel.IO.F73;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JalvaRel.Devices.TDMM4V3
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using FirFilterType = JalvaRel.Data.FirFilterType;

    
    public class FirFilterSettings: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Any raised notification marks the settings as changed, including those from Invalidate
        /// and IsFaulted; this class only ever sets HasChanges to true.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            HasChanges = true;
        }

        private static String MHZ;

        #region Fields
        /// <summary>
        /// Cutoffs are stored in hertz: 1 MHz and 5 MHz by default, with high-pass as the default
        /// type.
        /// </summary>
        private long _cutoffLow = 1000000;
        private long _cutoffHigh = 5000000;

        private FirFilterType _sync = FirFilterType.HighPass;
        #endregion
        #region Properties


        public long CutoffLow
        {
            get => _cutoffLow;
            set
            {
                if (_cutoffLow == value) return;
                _cutoffLow = value;
                // Both the hertz and megahertz names are raised because they share one backing
                // field.
                OnPropertyChanged(nameof(CutoffLow));
                OnPropertyChanged(nameof(CutoffLowMhz));
            }
        }

        public long CutoffHigh
        {
            get => _cutoffHigh;
            set
            {
                if (_cutoffHigh == value) return;
                _cutoffHigh = value;
                OnPropertyChanged(nameof(CutoffHigh));
                OnPropertyChanged(nameof(CutoffHighMhz));
            }
        }

        [XmlIgnore]
        public Double CutoffLowMhz
        {
            // Megahertz view of the same field, e.g. 1000000 Hz reads as 1.0.
            get => _cutoffLow / 1e+6;
            set 
            {
                // Truncates toward zero after scaling: 1.5 becomes 1500000 Hz, and 2.0000004
                // becomes 2000000 Hz. Unlike CutoffLow, this setter raises notifications even when
                // the value is unchanged.
                _cutoffLow = (long)(value * 1e+6);
                OnPropertyChanged(nameof(CutoffLowMhz));
                OnPropertyChanged(nameof(CutoffLow));
            } 
        }

        [XmlIgnore]
        public double CutoffHighMhz
        {
            get => _cutoffHigh / 1e+6;
            set
            {
                // Same conversion as CutoffLowMhz; CalculateFilterTaps sets both cutoffs through
                // these two setters.
                _cutoffHigh = (long)(value * 1e+6);
                OnPropertyChanged(nameof(CutoffHighMhz));
                OnPropertyChanged(nameof(CutoffHigh));
            }
        }

        [XmlIgnore]
        public bool HasChanges { get; set; }

        /// <summary>
        /// All FirFilterType values, so a bound list can offer every type.
        /// </summary>
        [XmlIgnore]
        public Array Types
        {
            get;
        } = Enum.GetValues(typeof(FirFilterType));

        public FirFilterType Type
        {
            get => _sync;
            set {
                _sync = value;
                OnPropertyChanged(nameof(Type));
                // Bound controls re-read which cutoff inputs apply to the new type.
                Invalidate();
            }
        }

        public void Invalidate()
        {
            OnPropertyChanged(nameof(HasCut1));
            OnPropertyChanged(nameof(HasCut2));
        }

        /// <summary>
        /// True for the types whose design in Compute reads CutoffLow: band-pass, band-stop and
        /// high-pass.
        /// </summary>
        [XmlIgnore]
        public bool HasCut1 =>
            Type switch
            {
                FirFilterType.BandPass => true,
                FirFilterType.BandStop => true,
                FirFilterType.HighPass => true,
                _ => false,
            };

        /// <summary>
        /// True for the types whose design reads CutoffHigh: band-pass, band-stop and low-pass; any
        /// other type gives false.
        /// </summary>
        [XmlIgnore]
        public bool HasCut2 =>
           Type switch
           {
               FirFilterType.None => false,
               FirFilterType.BandPass => true,
               FirFilterType.BandStop => true,
               FirFilterType.LowPass => true,
               _ => false,
           };

        private bool _isFaulted;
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
                // IsCorrect is derived from this value, so it is notified too.
                OnPropertyChanged(nameof(IsCorrect));
            }
        }

        [XmlIgnore]
        public bool IsCorrect
            => !IsFaulted;
        #endregion
    }

    public static class FirFilterTools
    {
        #region ManualCoefficients
        /// <summary>
        /// Taps on each side of the centre; ComputeIntegerAsync expects 2 * 6 + 1 = 13
        /// coefficients.
        /// </summary>
        public static int HALFORDER = 6;      // HALF only
        /// <summary>
        /// Every design uses this rate, so a high-pass cutoff must stay at or below 20 MHz.
        /// </summary>
        public const Double SAMPLINGRATE = 40e+6;  // 40 mhz

        /// <summary>
        /// Range of a signed 16-bit tap. MAX also serves as the unity centre tap and as the ceiling
        /// in DCGain.
        /// </summary>
        public const int MIN = -32768;
        public const int MAX = 32767;
        #endregion

        #region Conversion

        public static JalvaRel.Configuration.Plugins.stFilterParameters CalculateFilterTaps(int filterType, double f1, double f2)
        {
            var filt = new JalvaRel.Configuration.Plugins.stFilterParameters { Taps = new short[13], CalculationError = 0 };
            if (filterType != 0)
            {
                try
                {
                    // If ComputeInteger yields null, the Item2 access throws, and the catch fills
                    // in pass-through taps with the error flag set.
                    var coefs = FirFilterTools.ComputeInteger(new FirFilterSettings() { Type = (FirFilterType)filterType, CutoffLowMhz = f1, CutoffHighMhz = f2 });
                    // The reported gain is the DCGain exponent minus 15. An exponent of 17 gives
                    // 2. An exponent of 19 gives 4, which exceeds 3 and flags an error while
                    // keeping the computed taps.
                    filt.DCGain = (ushort)(coefs.Item2 - 15);
                    filt.Taps = coefs.Item1;
                    if (filt.DCGain > 3) filt.CalculationError = 1;
                }
                catch
                {
                    // Same pass-through taps as the type 0 branch, but with CalculationError set
                    // to 1.
                    filt.Taps = new short[13];
                    filt.Taps[6] = MAX;
                    filt.DCGain = 0;
                    filt.CalculationError = 1;
                }
            }
            else
            {
                // Type 0 skips the design and gets a pass-through set: only the centre tap at
                // 32767, DCGain 0 and no error flag.
                filt.Taps = new short[13];
                filt.Taps[6] = MAX;
                filt.DCGain = 0;
            }
            return filt;
        }
        #endregion

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale]; 5 in 0..10 mapped onto
        /// 0..100 gives 50.
        /// </summary>
        public static Double Scale(Double value, Double min, Double max, Double minScale, Double maxScale)
            => minScale + (value - min) / (max - min) * (maxScale - minScale);

        /// <summary>
        /// Runs Compute on the thread pool; a null result means the design was rejected or failed.
        /// </summary>
        public static async Task<Double[]> ComputeAsync(FirFilterSettings settings)
            => await Task.Run(() => Compute(settings));

        /// <summary>
        /// Returns null in four cases: None or unlisted types, band designs whose low cutoff
        /// exceeds the high one, a high-pass cutoff above half the sampling rate, and any exception
        /// from the designers.
        /// </summary>
        private static Double[] Compute(FirFilterSettings settings)
        {
            try
            {
                switch (settings.Type)
                {
                    case FirFilterType.BandPass:

                        // special case first
                        if (settings.CutoffLow > settings.CutoffHigh) return null;

                        return JalvaRel.Data.FirCoefficients.BandPass(

                            SAMPLINGRATE,
                            settings.CutoffLow,
                            settings.CutoffHigh,
                            HALFORDER
                            );

                    case FirFilterType.BandStop:

                        // special case first
                        if (settings.CutoffLow > settings.CutoffHigh) return null;

                        return JalvaRel.Data.FirCoefficients.BandStop(

                            SAMPLINGRATE,
                            settings.CutoffLow,
                            settings.CutoffHigh,
                            HALFORDER
                            );

                    case FirFilterType.HighPass:

                        // validating LowCut, hight pass filter
                        if (settings.CutoffLow > SAMPLINGRATE/2) return null;

                        return JalvaRel.Data.FirCoefficients.HighPass(

                            SAMPLINGRATE,
                            settings.CutoffLow,
                            HALFORDER
                            );

                    case FirFilterType.LowPass:

                        // Low-pass reads only CutoffHigh; CutoffLow plays no part for this type.
                        return JalvaRel.Data.FirCoefficients.LowPass(

                            SAMPLINGRATE,
                            settings.CutoffHigh,
                            1,
                            HALFORDER
                        );

                    // NONE and anything eles
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        //Float to Fixed conversion
        public static async Task<Tuple<short[], int>> ComputeIntegerAsync(FirFilterSettings settings)
        {
            // Returns null when the design is rejected, when any step throws, or when the tap
            // count is not 13.
            try
            {
                var result = await Task.Run(() => ComputeInteger(settings));
                if (result == null) return null;
                if (result.Item1.Length != HALFORDER * 2 + 1) return null;
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks the largest 2^i, with i from 1, for which 2^i * max rounds to at most 32767; gain is
        /// that i. A max of 0.3 gives 65536 (19660.8), because 131072 would give 39321.6. If even
        /// 2^1 exceeds it, the result stays 32768 with gain 1.
        /// </summary>
        private static int DCGain(double min, double max, out int gain)
        {
            int res= 32768;
            gain = 1;

            for (int i = 1; i < 32; i++)
            {
                int candidate = (int)Math.Pow(2, i);
                if (Math.Round(candidate * max) > MAX)
                {
                    break;
                }
                res = candidate;
                gain = i;
            }
            return res;
        }

        private static Tuple<short[], int> ComputeInteger( FirFilterSettings settings)
        {
            var coefs = Compute(settings);
            if (coefs == null) return null;

            double min = (from s in coefs select Math.Abs(s)).Min();
            // The largest magnitude sets the scale, so the biggest tap lands as close to 32767 as
            // a power of two allows.
            double max = (from s in coefs select Math.Abs(s)).Max();



            int gain;
            int dgain = DCGain(min, max, out gain);

            short[] intCoefs = new short[coefs.Length];

            for (int i = 0; i < coefs.Length; i++)
            {
                // Rounds the magnitude and restores the sign afterwards, so rounding is symmetric:
                // -0.1 at scale 65536 gives 6553.6, which rounds to 6554 and becomes -6554.
                short converted = (short)Math.Round(Math.Abs(coefs[i]) * dgain);

                if (coefs[i] < 0) converted = (short)(converted * -1);

                intCoefs[i] = converted;
            }

            // Item2 is the exponent i of the 2^i scale, not the scale itself.
            return new Tuple<short[], int>(intCoefs, gain);
        }
    }
}
