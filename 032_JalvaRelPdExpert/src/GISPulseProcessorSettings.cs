using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data.Processing;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Settings of the time-of-arrival location between two sensors. A pulse reaching sensor 1 Δt ns after sensor 0
    /// lies at (L + v·Δt)/2 from sensor 0 along a section of length L, v being the speed in the medium (ShortFactor);
    /// the sensor cables (Offset0/1Meters long, OffsetInM) delay each sensor by its length at the cable speed
    /// (ShortFactorSensor). In relative mode L is taken from the largest delay seen, up to MaxDistance. Pulses are
    /// paired only within Distance of travel.
    /// </summary>
    public class GISPulseProcessorSettings
    {
        public const double LightSpeed = 0.299792458;

        public bool IsRelative { get; set; }

        public bool OffsetInM { get; set; }

        public double Distance { get; set; } = 50;

        public double MaxDistance { get; set; } = 50;

        public double Offset0Meters { get; set; }

        public double Offset1Meters { get; set; }

        public ScaleFactor ShortFactor { get; set; } = new ScaleFactor("SF6", 1.0002926);

        public ScaleFactor ShortFactorSensor { get; set; } = new ScaleFactor("Cable", 1.42);

        /// <summary>
        /// The arrival difference (ns) with the sensor cables' delays taken out.
        /// </summary>
        public double CorrectedDifference(double difference)
        {
            if (!OffsetInM)
                return difference;
            return difference - (Offset1Meters - Offset0Meters) / ShortFactorSensor.Speed;
        }

        /// <summary>
        /// Longest pairing window, ns.
        /// </summary>
        public double MaxDelay => Distance / ShortFactor.Speed + Math.Abs(Offset1Meters - Offset0Meters) / ShortFactorSensor.Speed;

        /// <summary>
        /// The section length the delays show: the largest travelled distance of the pairs, up to MaxDistance.
        /// </summary>
        public double GetMaxRelDistance(IEnumerable<GisResultDiff> signals)
        {
            var delays = signals.SelectMany(s => s.Items).Select(i => Math.Abs(CorrectedDifference(i.Difference))).ToList();
            if (delays.Count == 0)
                return 0;
            return Math.Min(MaxDistance, delays.Max() * ShortFactor.Speed);
        }

        /// <summary>
        /// distance: L + v·Δt (twice the distance from sensor 0; L is maxDistance in relative mode, MaxDistance
        /// otherwise); sensorDistance: v·Δt, the difference of the paths to the two sensors.
        /// </summary>
        public void GetDistance(double difference, double maxDistance, out double distance, out double sensorDistance)
        {
            sensorDistance = CorrectedDifference(difference) * ShortFactor.Speed;
            distance = (IsRelative ? maxDistance : MaxDistance) + sensorDistance;
        }
    }
}
