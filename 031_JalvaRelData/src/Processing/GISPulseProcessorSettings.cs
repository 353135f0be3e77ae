using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Settings of the time-of-arrival location between two sensors. A pulse reaching sensor 1 Δt ns after sensor 0
    /// lies nearer sensor 0, at (L − v·Δt)/2 from it along a section of length L, v being the speed in the medium (ShortFactor);
    /// the sensor cables (Offset0/1Meters long, OffsetInM) delay each sensor by its length at the cable speed
    /// (ShortFactorSensor). In relative mode L is taken from the largest delay seen, up to MaxDistance. Pulses are
    /// paired only within Distance of travel.
    /// </summary>
    public class GISPulseProcessorSettings
    {
        public const double LightSpeed = 0.299792458;

        public bool IsRelative { get; set; }

        /// <summary>
        /// The section length is known (Distance): the opposite of IsRelative.
        /// </summary>
        [XmlIgnore]
        public bool IsAbsolute { get => !IsRelative; set => IsRelative = !value; }

        /// <summary>
        /// Of each result only its strongest signal (GISPulseProcessorResult.Max) is used.
        /// </summary>
        public bool AutomaticFiltration { get; set; }

        /// <summary>
        /// The sensors' delays are given in ns (Offset0/Offset1) instead of cable metres.
        /// </summary>
        public bool OffsetInNs { get; set; }

        public double Offset0 { get; set; }

        public double Offset1 { get; set; }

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
            if (OffsetInNs)
                difference -= Offset1 - Offset0;
            if (!OffsetInM)
                return difference;
            return difference - (Offset1Meters - Offset0Meters) / ShortFactorSensor.Speed;
        }

        /// <summary>
        /// Longest pairing window, ns.
        /// </summary>
        public double MaxDelay => Distance / ShortFactor.Speed + Math.Abs(Offset1Meters - Offset0Meters) / ShortFactorSensor.Speed
                                  + (OffsetInNs ? Math.Abs(Offset1 - Offset0) : 0);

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
        /// sensorDistance: v·Δt, the difference of the paths to the two sensors (sensor 1's less sensor 0's). distance:
        /// in relative mode maxDistance − v·Δt, twice the distance from sensor 0 (the callers halve it); in absolute
        /// mode the distance from sensor 0 itself, (Distance − v·Δt) / 2 over the known section length Distance.
        /// </summary>
        public void GetDistance(double difference, double maxDistance, out double distance, out double sensorDistance)
        {
            sensorDistance = CorrectedDifference(difference) * ShortFactor.Speed;
            distance = IsRelative ? maxDistance - sensorDistance : (Distance - sensorDistance) / 2;
        }

        /// <summary>
        /// GetDistance under the name the viewer calls it.
        /// </summary>
        public void GetActualDistanceDistance(double difference, double maxDistance, out double distance, out double sensorDistance)
        {
            GetDistance(difference, maxDistance, out distance, out sensorDistance);
        }
    }
}
