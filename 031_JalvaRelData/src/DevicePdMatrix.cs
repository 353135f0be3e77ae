using System.Collections.Generic;

namespace JalvaRel.Data
{
    public class DevicePdMatrix : IPdMatrix
    {
        public DevicePdMatrix()
        {
        }

        public DevicePdMatrix(MatrixCollection owner)
        {
            Owner = owner;
        }

        public MatrixCollection Owner { get; }
        public int Channel { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsHf { get; set; }
        public MeasurementType MeasurementType { get; set; }
        public ExpertUsage Usage { get; set; }
        public string Class { get; set; }
        public double Energy { get; set; }
        public ExpertThreshold Threshold { get; set; }
        public double Amplitude { get; set; }
        public int Mx { get; set; }
        public int My { get; set; }
        public double MinAmp { get; set; }
        public double MaxAmp { get; set; }
        public double MeasurementLenght { get; set; }
        public List<DevicePdMatrixItem> Items { get; } = new List<DevicePdMatrixItem>();
        public double ChannelShift { get; set; }
        public double? AdditionalShift { get; set; }
        public ChannelPhase ChannelPhase { get; set; }
        public ChannelPhase ChannelPhaseUser { get; set; }
        public CommonDataModel.TransportMatrix TransportMatrixSource { get; set; }
        public FlyTimeMatrix FlyMap { get; set; }

        /// <summary>
        /// Rated voltage of the object (kV), mains frequency (Hz) and sensor sensitivity.
        /// </summary>
        public double RatedVoltage { get; set; }
        public double Freq { get; set; }
        public double Sens { get; set; }
        /// <summary>
        /// PD intensity of the pattern.
        /// </summary>
        public double PDI { get; set; }

        /// <summary>
        /// The Q0.2 level; the importers set it to the largest amplitude.
        /// </summary>
        public double Q02mV { get; set; }

        /// <summary>
        /// True when the amplitude rows were converted from a logarithmic to a linear scale.
        /// </summary>
        public bool LogarithmicConversionApplied { get; set; }

        public double? ActualPulseCount { get; set; }
        public bool? Reconstructed { get; set; }
        public bool RearrangePrpdAtDisplay { get; set; }
        public double? NoiseLevelUser { get; set; }

        /// <summary>
        /// The phase-frequency table the device sent with the matrix, if any.
        /// </summary>
        public FrequencyTable FrequencyTable { get; set; }
    }
}
