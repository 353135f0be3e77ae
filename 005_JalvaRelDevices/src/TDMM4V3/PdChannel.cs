/*
 * A view model for one PD channel's settings: enable state, phase, sensitivity, rated voltage,
 * frequency band, FIR filter choice and threshold values, each bindable. Set copies these into the
 * device structures passed by ref, scaling float values into the integer units those structures
 * hold. The owner is fixed at construction; Index, Filter and IsCalibrated are assigned
 * afterwards, and Filter must be set before Set is called.
 */
using JalvaRel.UI;
using JalvaRel.Data.TDMM4PDv3;
using JalvaRel.IO.F73;
using System;
using System.Windows.Media;

namespace JalvaRel.Devices.TDMM4V3
{
    class PdChannel : BaseViewModel
    {


        bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Computed on each read from IsCalibrated: red when not calibrated, green when calibrated.
        /// </summary>
        public Brush CalibratedColor
        {
            get
            {
                if (!IsCalibrated) return Brushes.Red;
                else return Brushes.Green;
            }
        }


        bool _useFFilter;
        public bool UseFFilter
        {
            get => _useFFilter;
            set
            {
                _useFFilter = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The defaults of 0.1 and 20 span the whole range the F1 and F2 setters accept; 110 is the
        /// starting rated voltage.
        /// </summary>
        float _f1 = 0.1f;
        float _f2 = 20.0f;
        float _ratedVoltage = 110.0f;
        public float F1
        {
            get => _f1;
            set
            {
                // A value is stored only if it lies in [0.1, 20] and stays below F2; otherwise the
                // old value is kept, but PropertyChanged still fires so the bound control re-reads
                // it. With F2 = 20, both 25 and 20 are rejected for F1.
                if (value >= 0.1 && value <= 20 && value < _f2) _f1 = value;
                OnPropertyChanged();
            }
        }
        public float F2
        {
            get => _f2;
            set
            {
                // This is the mirror rule: F2 must lie in [0.1, 20] and be strictly above F1, so
                // the band never collapses to zero width.
                if (value >= 0.1 && value <= 20 && _f1 < value) _f2 = value;
                OnPropertyChanged();
            }
        }

        public Array FilterTypes { get; } = Enum.GetValues(typeof(FirFilterType));
        FirFilterType _filterType;
        public FirFilterType FilterType
        {
            get => _filterType;
            set
            {
                _filterType = value;
                OnPropertyChanged();
                // HasCut1 and HasCut2 depend only on FilterType, so they are re-announced whenever
                // it changes.
                OnPropertyChanged("HasCut1");
                OnPropertyChanged("HasCut2");
            }
        }
        public bool HasCut1
        {
            get
            {
                // The first cutoff applies to lowpass, bandstop and bandpass; every other type,
                // notch included, hides it.
                switch (FilterType)
                {
                    case FirFilterType.Lowpass:
                    case FirFilterType.Bandstop:
                    case FirFilterType.Bandpass:
                        return true;
                    default:
                        return false;
                }
            }
        }
        public bool HasCut2
        {
            get
            {
                // The second cutoff applies to bandstop, bandpass and notch, so band filters show
                // both cutoffs and notch shows only the second.
                switch (FilterType)
                {
                    case FirFilterType.Bandstop:
                    case FirFilterType.Bandpass:
                    case FirFilterType.Notch:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public PdChannel(TDMM4V3ViewModel owner)
        {
            Owner = owner;
        }

        public bool IsCalibrated { get; set; }

        public TDMM4V3ViewModel Owner { get; }

        public int Index { get; set; }

        /// <summary>
        /// A one-based channel number for display: Index 0 shows as 1.
        /// </summary>
        public int Num
        {
            get { return this.Index + 1; }
        }


        public PdFilter Filter { get; set; }


        public float TPW { get; set; }
        public float TPA { get; set; }
        public uint TAW { get; set; }
        public uint TAA { get; set; }
        public uint TAWp { get; set; }
        public uint TAAp { get; set; }

        /// <summary>
        /// Filter must be non-null, and its Selected list must be at least as long as
        /// filter.Sources, because the loop indexes it by that length.
        /// </summary>
        public void Set(ref stChannelSetupInfo channel, ref stChPDFilterSetup filter, ref stCDMFilterSetup all)
        {
            channel.On = this.IsEnabled ? (byte)1 : (byte)0;
            channel.CHPhase = this.CHPhase;
            channel.ChannelSensitivity = this.Sens;
            // Frequencies go out in thousandths: F1 0.1 becomes 100 and F2 20 becomes 20000, both
            // within ushort because the setters cap them at 20.
            channel.FreqLimts[0] = (ushort)(this.F1 * 1000);
            channel.FreqLimts[1] = (ushort)(this.F2 * 1000);
            channel.EnableFreqFiltering = this.UseFFilter ? (byte)1 : (byte)0;

            for (int i = 0; i < filter.Sources.Length; i++)
            {
                filter.Sources[i] = (ushort)this.Filter.Selected[i];
                filter.EnabledFilters[i] = Filter.GetEnabled(i);
                // A disabled filter slot reports source 0, whatever was selected for it.
                if (filter.EnabledFilters[i] == 0) filter.Sources[i] = 0;
            }

            // The float thresholds are stored in tenths, and the cast drops the rest: 12.5 becomes
            // 125, and 12.57 also becomes 125.
            channel.P[1] = (uint)(this.TPW * 10);
            channel.P[2] = (uint)(this.TPA * 10);
            // The integer thresholds pass through unchanged; P indices 0 and 3 and PpC index 0
            // keep whatever they already held.
            channel.P[4] = this.TAW;
            channel.P[5] = this.TAA;
            channel.PpC[1] = this.TAWp;
            channel.PpC[2] = this.TAAp;
            channel.RatedVoltage = this.RatedVoltage;
        }

        eCHPhase _cHPhase;
        public eCHPhase CHPhase
        {
            get => _cHPhase;
            set
            {
                _cHPhase = value;
                OnPropertyChanged();
            }
        }
        public Array CHPhases
        {
            // Enumerates eCHPhase on each read to fill the phase selection list.
            get { return Enum.GetValues(typeof(eCHPhase)); }
        }

        float _sens;
        public float Sens
        {
            get => _sens;
            set
            {
                _sens = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts at 110 through _ratedVoltage, which is declared beside the frequency fields, and
        /// is written to the channel without scaling.
        /// </summary>
        public float RatedVoltage
        {
            get => _ratedVoltage;
            set
            {
                _ratedVoltage = value;
                OnPropertyChanged();
            }
        }
    }
}
