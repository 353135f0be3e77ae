using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Location;

namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// Locates a PD source on a cable from the pulses a reflectogram shows. A pulse from a defect at x meters reaches
    /// the sensor (at sensorPosition) straight, by the far end of the line, and by the joints beyond the defect;
    /// times are in ns, the short factor is c / v of the cable.
    /// </summary>
    public static class CWTReflectometer
    {
        /// <summary>
        /// Light speed, m/ns.
        /// </summary>
        private const double C = 0.299792458;

        /// <summary>
        /// A joint of the line at Meters from its start.
        /// </summary>
        public class LineElement
        {
            public LocationTreeItemJointType Type { get; set; }

            public double Meters { get; set; }
        }

        public static double GetNsPerMeter(double shortFactor) => shortFactor / C;

        /// <summary>
        /// Time a pulse takes to the end of a line of lineLength and back.
        /// </summary>
        public static double GetDoubleFlight(double lineLength, double shortFactor) => 2 * lineLength * GetNsPerMeter(shortFactor);

        /// <summary>
        /// The arrivals a defect at defect meters gives, with their delays after the direct pulse times scale (1: ns).
        /// Joints of no kind (None) and set by hand (Manual) reflect nothing.
        /// </summary>
        public static List<RfmModelResult> GetPossiblePulses(LineElement[] elements, double defect, double lineLength, double shortFactor, double scale, double sensorPosition)
        {
            var k = GetNsPerMeter(shortFactor) * scale;
            var direct = Math.Abs(defect - sensorPosition);
            var result = new List<RfmModelResult>
            {
                new RfmModelResult { Type = RfmModelResultType.Direct, Delay = 0 },
                new RfmModelResult { Type = RfmModelResultType.Reflection, Delay = ((lineLength - defect) + (lineLength - sensorPosition) - direct) * k }
            };
            foreach (var element in elements ?? new LineElement[0])
            {
                if (element.Type == LocationTreeItemJointType.None || element.Type == LocationTreeItemJointType.Manual)
                    continue;
                // A joint on the far side of the defect (seen from the sensor) sends part of the pulse back past it.
                var beyond = defect >= sensorPosition ? element.Meters > defect && element.Meters < lineLength : element.Meters < defect && element.Meters > 0;
                if (beyond)
                    result.Add(new RfmModelResult { Type = RfmModelResultType.ReflectOnPoints, Delay = 2 * Math.Abs(element.Meters - defect) * k });
            }
            return result;
        }

        /// <summary>
        /// The defect position (m) whose expected reflections best match the found pulses (delays after the main
        /// pulse): each expected reflection scores the amplitude of the nearest found pulse within half a period of
        /// the pulse frequency (MHz), less by how far off it is. With strict every expected reflection must be found.
        /// NaN when nothing matches. maxValid is the distance from the sensor within which the pulse is too long to
        /// tell the arrivals apart.
        /// </summary>
        public static double GetPulseLocation(LineElement[] elements, List<CalculatedPulseDelay> delays, double lineLength, double shortFactor, double sensorPosition, double frequencyMhz, out double maxValid, bool strict)
        {
            var tolerance = frequencyMhz > 0 && !double.IsNaN(frequencyMhz) ? 500 / frequencyMhz : 20;
            maxValid = tolerance / 2 / GetNsPerMeter(shortFactor);
            var found = (delays ?? new List<CalculatedPulseDelay>()).Where(d => d.Delay > 0).ToList();
            if (found.Count == 0 || lineLength <= 0)
                return double.NaN;
            var step = Math.Max(lineLength / 2000, 0.1);
            double best = double.NaN, bestScore = 0;
            for (var x = 0.0; x <= lineLength; x += step)
            {
                double score = 0;
                bool all = true;
                foreach (var expected in GetPossiblePulses(elements, x, lineLength, shortFactor, 1, sensorPosition).Where(r => r.Type != RfmModelResultType.Direct))
                {
                    var match = found.Select(d => new { d.Amp, Off = Math.Abs(d.Delay - expected.Delay) }).Where(d => d.Off < tolerance).OrderBy(d => d.Off).FirstOrDefault();
                    if (match == null)
                    {
                        all = false;
                        continue;
                    }
                    score += Math.Abs(match.Amp) * (1 - match.Off / tolerance);
                }
                if (strict && !all)
                    continue;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = x;
                }
            }
            return best;
        }

        /// <summary>
        /// The mean X of the points within range of x, weighted by Y times Value; x when they weigh nothing.
        /// </summary>
        public static double GetWeightLineXAvg(List<P2D> line, double x, double range)
        {
            double sum = 0, weight = 0;
            foreach (var p in line.Where(p => Math.Abs(p.X - x) < range))
            {
                sum += p.X * p.Y * p.Value;
                weight += p.Y * p.Value;
            }
            return weight == 0 ? x : sum / weight;
        }
    }
}
