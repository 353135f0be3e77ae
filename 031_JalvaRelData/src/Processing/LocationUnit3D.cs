using System;
using System.Collections.Generic;
using System.Linq;
using netExtensionLib.Equations;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// 3-D time-of-arrival location with a sensor pack: a discharge seen on every checked sensor (pulses within
    /// EventWindow of the reference sensor's pulse) is placed where the distances to the sensors best match the
    /// arrival times, by least squares (Gauss-Newton) over the position and the distance to the nearest sensor.
    /// Also the arrival time differences between two channels (Diff).
    /// </summary>
    public class LocationUnit3D
    {
        public LocationUnit3D(PDSensorPack pack)
        {
            Pack = pack;
        }

        public PDSensorPack Pack { get; }

        /// <summary>
        /// Cells of the grid the results are drawn on, along X, Y and Z.
        /// </summary>
        public int MX { get; set; } = 32;

        public int MY { get; set; } = 32;

        public int MZ { get; set; } = 32;

        /// <summary>
        /// Locates the discharges of the device's pulses (those the filters pass and at least ampThreshold) with the
        /// checked sensors of the pack; sources outside the object (by more than a tenth of its size) are left out.
        /// </summary>
        public MotorLocationResult Locate(IPdDevice<IComplexPulse> device, double ampThreshold = 0)
        {
            var result = new MotorLocationResult { Pack = Pack, MX = MX, MY = MY, MZ = MZ, Type = MotorLocationResultType.Simple };
            var channels = device.ToDictionary(c => c.Number);
            var sensors = Pack.Sensors.Where(s => s.IsChecked && channels.ContainsKey(s.Channel)).ToArray();
            if (sensors.Length < 4)
                return result;
            var points = sensors.Select(s => new SensorPoint(s.X, s.Y, s.Z)).ToArray();
            var times = sensors.Select(s => channels[s.Channel].Where(p => p.CanUsePulse() && Math.Abs(p.ActualAmplitude) >= ampThreshold)
                .Select(p => p.TimeOfArrival).OrderBy(t => t).ToArray()).ToArray();
            var margin = 0.1 * Math.Max(Pack.LX, Math.Max(Pack.LY, Pack.LZ));
            foreach (var t0 in times[0])
            {
                var arrivals = new double[sensors.Length];
                arrivals[0] = t0;
                var complete = true;
                for (int i = 1; i < sensors.Length && complete; i++)
                {
                    var nearest = Nearest(times[i], t0);
                    complete = !double.IsNaN(nearest) && Math.Abs(nearest - t0) <= EventWindow;
                    arrivals[i] = nearest;
                }
                if (!complete)
                    continue;
                var source = Solve(points, arrivals, Pack.Speed);
                if (source != null && source.X >= -margin && source.X <= Pack.LX + margin && source.Y >= -margin && source.Y <= Pack.LY + margin
                    && source.Z >= -margin && source.Z <= Pack.LZ + margin)
                    result.Result.Add(source);
            }
            return result;
        }

        private static double Nearest(double[] sorted, double t)
        {
            if (sorted.Length == 0)
                return double.NaN;
            var i = Array.BinarySearch(sorted, t);
            if (i >= 0)
                return sorted[i];
            i = ~i;
            if (i == sorted.Length)
                return sorted[i - 1];
            if (i > 0 && t - sorted[i - 1] < sorted[i] - t)
                return sorted[i - 1];
            return sorted[i];
        }

        /// <summary>
        /// The source position whose distances to the sensors differ as the arrival times (ms) do at speed (m/ns):
        /// least squares of |P - Si| - (r0 + v·(ti - tmin)) by Gauss-Newton from the sensors' centre. Needs at least
        /// four sensors; null when the iteration does not settle.
        /// </summary>
        public static SensorPoint Solve(SensorPoint[] sensors, double[] arrivals, double speed)
        {
            var n = sensors.Length;
            if (n < 4 || arrivals.Length != n)
                return null;
            var tMin = arrivals.Min();
            var d = arrivals.Select(t => speed * (t - tMin) * NsPerMs).ToArray();
            // Unknowns: X, Y, Z and r0, the distance to the first-reached sensor.
            var x = new[] { sensors.Average(s => s.X), sensors.Average(s => s.Y), sensors.Average(s => s.Z), 0.0 };
            x[3] = Math.Max(0, Enumerable.Range(0, n).Average(i => Distance(sensors[i], x) - d[i]));
            var scale = Math.Max(1e-6, sensors.Max(s => Distance(s, x)));
            for (int iteration = 0; iteration < 100; iteration++)
            {
                var jtj = new double[4, 4];
                var jtr = new double[4];
                for (int i = 0; i < n; i++)
                {
                    var r = Math.Max(Distance(sensors[i], x), 1e-12);
                    var row = new[] { (x[0] - sensors[i].X) / r, (x[1] - sensors[i].Y) / r, (x[2] - sensors[i].Z) / r, -1.0 };
                    var residual = r - (x[3] + d[i]);
                    for (int a = 0; a < 4; a++)
                    {
                        jtr[a] += row[a] * residual;
                        for (int b = 0; b < 4; b++)
                            jtj[a, b] += row[a] * row[b];
                    }
                }
                for (int a = 0; a < 4; a++)
                    jtj[a, a] += 1e-12;
                var step = NewtonMethod.SolveLinear(jtj, jtr.Select(v => -v).ToArray());
                if (step == null)
                    return null;
                for (int a = 0; a < 4; a++)
                    x[a] += step[a];
                if (step.Sum(v => v * v) < 1e-24 * scale * scale)
                    return new SensorPoint(x[0], x[1], x[2]);
            }
            return null;
        }

        private static double Distance(SensorPoint s, double[] x)
        {
            return Math.Sqrt((x[0] - s.X) * (x[0] - s.X) + (x[1] - s.Y) * (x[1] - s.Y) + (x[2] - s.Z) * (x[2] - s.Z));
        }

        /// <summary>
        /// Pulses of one discharge reach all sensors within this time (ms, i.e. 1 µs).
        /// </summary>
        public const double EventWindow = 1e-3;

        const double NsPerMs = 1e6;

        /// <summary>
        /// Matches every pulse of the reference channel with the nearest pulse in time on channel
        /// (within EventWindow) and returns their differences, channel minus reference, in ns
        /// times factor. Only pulses in filter are used when it is given, and only pulses of at
        /// least ampThreshold. Null when a channel is missing or no pulse matches.
        /// </summary>
        public static GisResultDiff Diff(PdChannelCollection<IComplexPulse> device, IComplexPulse[] filter, int channel, int reference, double ampThreshold, double factor)
        {
            if (device == null || !device.TryGetValue(channel, out var first) || !device.TryGetValue(reference, out var second))
                return null;
            var times = Usable(first, filter, ampThreshold).Select(p => p.TimeOfArrival).OrderBy(t => t).ToArray();
            var result = new GisResultDiff();
            if (times.Length == 0)
                return null;
            foreach (var pulse in Usable(second, filter, ampThreshold))
            {
                var dt = Nearest(times, pulse.TimeOfArrival) - pulse.TimeOfArrival;
                if (Math.Abs(dt) > EventWindow)
                    continue;
                result.Items.Add(new GisResultPair { Difference = dt * NsPerMs * factor });
            }
            return result.Items.Count == 0 ? null : result;
        }

        private static IEnumerable<IComplexPulse> Usable(IEnumerable<IComplexPulse> channel, IComplexPulse[] filter, double ampThreshold)
        {
            return channel.Where(p => p.FilterState != FilterState.Disabled && p.ActualAmplitude >= ampThreshold
                                      && (filter == null || filter.Contains(p)));
        }
    }
}
