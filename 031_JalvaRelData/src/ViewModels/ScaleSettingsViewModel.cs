using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalvaRel.Data.ViewModels
{
    /// <summary>
    /// The user's fixed amplitude scale and noise filter for one measurement type. Min, Max and NoiseLevel are in the
    /// unit the plots show, i.e. the stored amplitude times the caller's ampFactor (1000 for mV from V).
    /// </summary>
    public class ScaleSettingsViewModel : INotifyPropertyChanged
    {
        private bool _isEnabled;
        private double _min;
        private double _max = 1;
        private bool _noiseFilter;
        private double _noiseLevel;

        public MeasurementType MeasurementType { get; set; }

        /// <summary>
        /// The fixed scale Min..Max is used instead of the automatic one.
        /// </summary>
        public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

        public double Min { get => _min; set => Set(ref _min, value); }

        public double Max { get => _max; set => Set(ref _max, value); }

        /// <summary>
        /// Pulses (and matrix cells) whose absolute amplitude is below NoiseLevel are not shown.
        /// </summary>
        public bool NoiseFilter { get => _noiseFilter; set => Set(ref _noiseFilter, value); }

        public double NoiseLevel { get => _noiseLevel; set => Set(ref _noiseLevel, value); }

        public IEnumerable<IComplexPulse> FilterPulses(IEnumerable<IComplexPulse> pulses, double ampFactor)
        {
            return pulses?.Where(p => Math.Abs(p.ActualAmplitude * ampFactor) >= NoiseLevel);
        }

        /// <summary>
        /// A copy of the matrix without the cells whose amplitude (the middle of the cell's row between MinAmp and
        /// MaxAmp) is below NoiseLevel.
        /// </summary>
        public IPdMatrix FilterMatrix(IPdMatrix matrix, MeasurementType type, double ampFactor)
        {
            if (matrix == null || matrix.My <= 0)
                return matrix;
            var copy = new DevicePdMatrix(matrix.Owner)
            {
                Channel = matrix.Channel, IsEnabled = matrix.IsEnabled, IsHf = matrix.IsHf, MeasurementType = type,
                Usage = matrix.Usage, Class = matrix.Class, Energy = matrix.Energy, Threshold = matrix.Threshold,
                Amplitude = matrix.Amplitude, Mx = matrix.Mx, My = matrix.My, MinAmp = matrix.MinAmp, MaxAmp = matrix.MaxAmp,
                Sens = matrix.Sens, MeasurementLenght = matrix.MeasurementLenght, ChannelShift = matrix.ChannelShift,
                AdditionalShift = matrix.AdditionalShift, ChannelPhase = matrix.ChannelPhase, ChannelPhaseUser = matrix.ChannelPhaseUser,
                TransportMatrixSource = matrix.TransportMatrixSource, FlyMap = matrix.FlyMap, PDI = matrix.PDI, Q02mV = matrix.Q02mV,
                ActualPulseCount = matrix.ActualPulseCount, LogarithmicConversionApplied = matrix.LogarithmicConversionApplied,
                Reconstructed = matrix.Reconstructed, RearrangePrpdAtDisplay = matrix.RearrangePrpdAtDisplay, NoiseLevelUser = matrix.NoiseLevelUser
            };
            var step = (matrix.MaxAmp - matrix.MinAmp) / matrix.My;
            copy.Items.AddRange(matrix.Items.Where(i => Math.Abs((matrix.MinAmp + (i.Y + 0.5) * step) * ampFactor) >= NoiseLevel));
            return copy;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
