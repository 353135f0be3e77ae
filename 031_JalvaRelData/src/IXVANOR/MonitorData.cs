using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// One channel of a live frame (MonitorDataDescriptor): the pulses the device caught over SinCount mains periods
    /// and the values it computed for them. HF amplitudes are in volts (Sens turns them into nC), UHF amplitudes in dBm.
    /// </summary>
    public class MonitorData
    {
        /// <summary>
        /// The floor UHF amplitudes stand at when there is nothing to show.
        /// </summary>
        private const double UhfFloor = -75;

        private double? _q02, _q2, _maxAmp;

        public MonitorData(MonitorDataDescriptor parent)
        {
            Parent = parent;
        }

        public MonitorDataDescriptor Parent { get; }

        public uint Channel { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// The device finished the channel's measurement for this frame (its values are valid).
        /// </summary>
        public bool IsReady { get; set; }

        public bool IsUHF { get; set; }

        public MeasurementType MeasurementType { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Mains periods the frame covers.
        /// </summary>
        public int SinCount { get; set; }

        /// <summary>
        /// nC per volt of the channel.
        /// </summary>
        public double Sens { get; set; }

        /// <summary>
        /// Rated voltage of the object, kV.
        /// </summary>
        public double RatedVoltage { get; set; }

        /// <summary>
        /// PD power (HF, mW) or energy (UHF) the device computed for the frame.
        /// </summary>
        public double PDI { get; set; }

        /// <summary>
        /// Lower end of the UHF amplitude scale the device uses (dBm); 0 when it sets none.
        /// </summary>
        public double ScaleBase { get; set; }

        public List<BriefPulse> Pulses { get; } = new List<BriefPulse>();

        /// <summary>
        /// Pulses not blocked by a filter; the reader sets it to the pulse count, a filter to what it lets through.
        /// </summary>
        public int FilteredPulseCount { get; set; }

        /// <summary>
        /// The amplitude that the unblocked pulses reach in 20 % of the frame's periods: the n-th largest amplitude
        /// with n = 0.2 * SinCount (at least the largest); HF by magnitude, UHF as measured.
        /// </summary>
        public double Q02() => _q02 ?? Level(0.2);

        /// <summary>
        /// As Q02, at 80 % of the periods.
        /// </summary>
        public double Q2() => _q2 ?? Level(0.8);

        /// <summary>
        /// The largest unblocked amplitude (HF by magnitude).
        /// </summary>
        public double MaxAmp()
        {
            if (_maxAmp.HasValue)
                return _maxAmp.Value;
            var amps = Amplitudes();
            return amps.Count == 0 ? Empty : amps.Max();
        }

        /// <summary>
        /// Keeps Q02, Q2 and MaxAmp as they are now and drops the pulses (the buffer does so for frames past the PRPD
        /// window that the trend still shows).
        /// </summary>
        public void ReleasePulses()
        {
            if (_q02.HasValue)
                return;
            _q02 = Q02();
            _q2 = Q2();
            _maxAmp = MaxAmp();
            Pulses.Clear();
        }

        private double Empty => IsUHF ? UhfFloor : 0;

        private List<double> Amplitudes()
        {
            return Pulses.Where(p => p != null && !p.IsBlocked).Select(p => IsUHF ? p.ActualAmplitude : Math.Abs(p.ActualAmplitude)).ToList();
        }

        private double Level(double share)
        {
            var amps = Amplitudes();
            if (amps.Count == 0)
                return Empty;
            amps.Sort((a, b) => b.CompareTo(a));
            var needed = (int)Math.Ceiling(Math.Max(1, share * SinCount));
            return amps[Math.Min(needed, amps.Count) - 1];
        }
    }
}
