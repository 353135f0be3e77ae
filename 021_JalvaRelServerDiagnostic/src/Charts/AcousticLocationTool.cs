/*
 * Locates acoustic sources from a multichannel AcousticDevice recording, and also provides peak
 * filtering, a channel-name converter and progress event data. Solve finds triggers on every
 * channel in parallel and groups them by channel. It pairs each trigger of the busiest channel
 * with the nearest trigger on every other channel and turns those arrival times into delay
 * vectors, including slightly shifted variants. Each vector goes with the sensor coordinates to
 * Newton solves, first a three-equation system and then a four-equation one, and CheckRoots
 * filters the answers. Accepted points collect in a ConcurrentBag while Progress reports
 * completion.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using JalvaRel.Data;
using netExtensionLib.Equations;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
    using JalvaRel.Server.Diagnostic.Tools.Properties;

    public class AcousticLocationTool
    {
        private static object LL = new object();

        /// <summary>
        /// range is passed unchanged to AcousticChannel.FindPeaks, and the result is a new list, so
        /// the input list is not modified.
        /// </summary>
        public static IEnumerable<IAcousticPoint> FindPeaks(IList<IAcousticPoint> points, int range = 48)
        {
            List<IAcousticPoint> results = new List<IAcousticPoint>();

            var fp = AcousticChannel.FindPeaks(points, range);

            // Keeps only peaks above a quarter of the largest absolute amplitude, so with a
            // largest peak of 8 only peaks above 2 remain. If no peaks are found, the result is
            // empty.
            var peakRange = fp.Select(i => Math.Abs(i.Amplitude)).DefaultIfEmpty().Max() * 0.25;
            foreach (var item in fp)
            {
                if (Math.Abs(item.Amplitude) > peakRange)
                {
                    results.Add(item);
                }
            }

            return results;
        }

        /// <summary>
        /// Solve raises this from inside Parallel.ForEach, so handlers may run on pool threads and
        /// concurrently with each other.
        /// </summary>
        public event LocationProgressEvetHandler Progress;

        protected virtual void OnProgress(double value, bool isIndeterminate)
        {
            Progress?.Invoke(this, new LocationProgressEventArgs(value, isIndeterminate));
        }

        public ConcurrentBag<SensorPoint> Solve(AcousticDevice device)
        {
            ConcurrentBag<SensorPoint> result = new ConcurrentBag<SensorPoint>();

            // An indeterminate report comes first because the number of delay vectors is unknown
            // until triggers are matched.
            this.OnProgress(0, true);

            var coords = new List<SensorPoint>();

            // Sensors are taken in ascending key order, and that array is passed to Equations
            // alongside every delay vector.
            foreach (var item in device.LocationInfo.Sensors.OrderBy(i => i.Key))
            {
                coords.Add(item.Value);
            }
            var coordArray = coords.ToArray();

            ConcurrentBag<Tuple<int, AcousticChannel.Point>> autoTriggers = new ConcurrentBag<Tuple<int, AcousticChannel.Point>>();

            // Each channel's triggers are moved to the X returned by GoBack, keeping Y and Index,
            // and tagged with the channel Number for grouping below.
            Parallel.ForEach(device, c =>
            {
                foreach (var item in c.AutoTrigger(8192, 4096, 64))
                {
                    var go = AcousticChannel.GoBack(c.Points, item, 1024, 64, 0.2);
                    autoTriggers.Add(new Tuple<int, AcousticChannel.Point>(c.Number, new AcousticChannel.Point(go, item.Y, item.Index)));
                }
            });

            ConcurrentBag<double[]> delays = new ConcurrentBag<double[]>();

            var groups = new List<Tuple<int, AcousticChannel.Point[]>>();

            foreach (var group in autoTriggers.GroupBy(e => e.Item1))
            {
                groups.Add(new Tuple<int, AcousticChannel.Point[]>(group.Key, group.Select(c => c.Item2).ToArray()));
            }

            Tuple<int, AcousticChannel.Point[]> max = groups.OrderByDescending(j => j.Item2.Length).FirstOrDefault(); //Канал у которого больше всего сработок автотриггера

            if (max != null)
            {
                // With plus = 10, incr is 20.48e-6 / 10 = 2.048e-6, so the shifts below reach up
                // to 20.48e-6 in ten steps.
                int plus = 10;

                var incr = 20.48 / 1000000f / plus;

                Tuple<int, AcousticChannel.Point[]>[] others = groups.Where(c => c.Item1 != max.Item1).ToArray();

                Parallel.ForEach(max.Item2, p =>
                {
                    // times is indexed by channel Number, so numbers must lie in 0..3. A channel
                    // with no triggers keeps time 0.
                    double[] times = new double[4];
                    times[max.Item1] = p.X;

                    foreach (var c in others)
                    {
                        // Ordering by distance from p.X and breaking after the first item picks
                        // the nearest trigger. On a tie the earlier one in array order wins,
                        // because OrderBy is stable.
                        foreach (var point in c.Item2.OrderBy(j => Math.Abs(j.X - p.X)))
                        {
                            times[c.Item1] = point.X;
                            break;
                        }
                    }


                    double min = 0;

                    // Each of the four times is shifted earlier by incr·j for j = 1..10, giving 40
                    // variants per peak plus the unshifted vector added after, 41 in all.
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 1; j <= plus; j++)
                        {
                            var Ti = times.ToArray();
                            Ti[i] -= incr * j;

                            // Subtracting the minimum makes the earliest channel zero, and
                            // multiplying by SpeedOfSound converts time differences into
                            // distances.
                            min = Ti.Min();

                            for (int k = 0; k < 4; k++)
                            {
                                Ti[k] = (Ti[k] - min) * device.LocationInfo.SpeedOfSound;
                            }

                            delays.Add(Ti);
                        }
                    }

                    // Example: times [0.0010, 0.0012, 0.0011, 0.0013] with SpeedOfSound 5000 give
                    // min 0.0010 and delays [0, 1.0, 0.5, 1.5].
                    min = times.Min();

                    for (int i = 0; i < 4; i++)
                    {
                        times[i] = Math.Max(0, (times[i] - min) * device.LocationInfo.SpeedOfSound);
                    }

                    delays.Add(times);
                });
            }

            // total is read only after every delay vector exists, so the progress fraction counts
            // against the final number.
            int total = delays.Count;
            int count = 0;
            int maxIter = 35;

            double maxd = Math.Max(Math.Max(device.LocationInfo.LX, device.LocationInfo.LY), device.LocationInfo.LZ);

            // Eps is static, so setting it here affects every NewtonMethod user and also offsets
            // the start points below.
            NewtonMethod.Eps = 1e-2;

            Parallel.ForEach(delays, delay =>
            {
                var nm = new NewtonMethod();
                nm.AbsDeltaThreshold = 50;

                var eqs = new Equations(delay, coordArray);

                int iter;
                var roots = nm.Solve(new NewtonEquation[] { new NewtonEquation(eqs.F1), new NewtonEquation(eqs.F2), new NewtonEquation(eqs.F3) },
                    new double[] { device.LocationInfo.LX / 2 + NewtonMethod.Eps, device.LocationInfo.LZ / 2 - NewtonMethod.Eps, maxd / 3f + NewtonMethod.Eps }, maxIter, out iter);

                // A valid three-equation answer seeds the four-equation solve with roots[0],
                // roots[1], LZ/2 − Eps and roots[2]. Otherwise a fixed start point is used
                // instead.
                if (CheckRoots(roots, iter, maxIter, device.LocationInfo))
                {
                    var rr = nm.Solve(new NewtonEquation[] { new NewtonEquation(eqs.F14), new NewtonEquation(eqs.F24), new NewtonEquation(eqs.F34), new NewtonEquation(eqs.F44) }, new double[] { roots[0], roots[1], device.LocationInfo.LZ / 2 - NewtonMethod.Eps, roots[2] }, maxIter, out iter);
                    if (CheckRoots(rr, iter, maxIter, device.LocationInfo))
                    {
                        // The third root is forced non-negative, and the point is built in the
                        // order rr[0], rr[2], rr[1].
                        if (rr[2] < 0)
                        {
                            rr[2] *= -1;
                        }

                        result.Add(new SensorPoint(rr[0], rr[2], rr[1]));
                    }
                    else
                    {
                        // If the seeded four-equation solve fails, it is retried once from a fixed
                        // start. If that also fails, this delay vector yields no point.
                        rr = nm.Solve(new NewtonEquation[] { new NewtonEquation(eqs.F14), new NewtonEquation(eqs.F24), new NewtonEquation(eqs.F34), new NewtonEquation(eqs.F44) }, new double[] { device.LocationInfo.LX / 3 + NewtonMethod.Eps, device.LocationInfo.LZ / 2 - NewtonMethod.Eps, device.LocationInfo.LZ / 1.5 - NewtonMethod.Eps, maxd / 3f + NewtonMethod.Eps }, maxIter, out iter);

                        if (CheckRoots(rr, iter, maxIter, device.LocationInfo))
                        {
                            if (rr[2] < 0)
                            {
                                rr[2] *= -1;
                                
                            }

                            result.Add(new SensorPoint(rr[0], rr[2], rr[1]));
                        }
                    }
                }
                else
                {
                    var rr = nm.Solve(new NewtonEquation[] { new NewtonEquation(eqs.F14), new NewtonEquation(eqs.F24), new NewtonEquation(eqs.F34), new NewtonEquation(eqs.F44) }, new double[] { device.LocationInfo.LX / 2 + NewtonMethod.Eps, device.LocationInfo.LZ / 2 - NewtonMethod.Eps, device.LocationInfo.LY / 2 - NewtonMethod.Eps, maxd / 3f + NewtonMethod.Eps }, maxIter, out iter);

                    if (CheckRoots(rr, iter, maxIter, device.LocationInfo))
                    {
                        if (rr[2] < 0)
                        {
                            rr[2] *= -1;
                            
                        }

                        result.Add(new SensorPoint(rr[0], rr[2], rr[1]));
                    }
                }


                // count is incremented atomically because iterations run concurrently. The value
                // is passed with range 0..total to AcousticChannel.Scale with target range 0..1.
                this.OnProgress(AcousticChannel.Scale(Interlocked.Increment(ref count), 0, total, 0, 1), false);
            });

            return result;
        }

        /// <summary>
        /// Each root is checked only against the upper bound LX + LY + LZ. Negative roots pass this
        /// test.
        /// </summary>
        private static bool CheckRoots(double[] roots, int iter, int maxIter, LocationData info)
        {
            // Reaching exactly maxIter iterations counts as failure, even if the last step
            // happened to converge.
            if (iter == maxIter)
            {
                return false;//Не нашли решение за N итераций
            }

            if (roots.Any(r => double.IsNaN(r) || double.IsInfinity(r)))
            {
                return false;//Какое-то решение равно NaN или Inf. Метод не сошелся
            }

            if (roots.Any(r => r > info.LX + info.LY + info.LZ))
            {
                return false;//Какое-то значение выходит за границы детали
            }

            return true;
        }
    }

    /// <summary>
    /// Turns a 0-based int channel number into the Resources.Channel text followed by the 1-based
    /// number, so 0 becomes that text plus 1. Any non-int value passes through unchanged.
    /// </summary>
    internal class SensorNameConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value is int)
            {
                return string.Format("{0} {1}", Resources.Channel, (int)value + 1);
            }
            else
            {
                return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class LocationProgressEventArgs:EventArgs
    {
        /// <summary>
        /// Both values are set once here and cannot be changed afterwards, since the setters are
        /// private.
        /// </summary>
        public LocationProgressEventArgs(double progress, bool isIndeterminate)
        {
            this.Progress = progress;
            this.IsIndeterminate = isIndeterminate;
        }

        /// <summary>
        /// True only for the first report Solve sends, where Progress is 0.
        /// </summary>
        public bool IsIndeterminate { get; private set; }

        /// <summary>
        /// In Solve this is the value returned by AcousticChannel.Scale for the completed count
        /// against total.
        /// </summary>
        public double Progress { get; private set; }
    }
}
