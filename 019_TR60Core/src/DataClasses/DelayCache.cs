/*
 * Calculates, for every point of a regular grid over the world box, the arrival-time differences
 * of up to five sensors against the first sensor in sorted order. The results are kept in a binary
 * file in the temp folder, named by a SHA1 hash of the world size, grid step and sensor positions.
 * CalculateDelaysOrLoadCache tries that file first; otherwise it calculates and saves, and it
 * returns the result either way. Load must read the fields in exactly the order and types that
 * Save writes them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TR60.Core
{
    /// <summary>
    /// Sensor delays over the world grid of a model, kept in a cache file per world and sensor
    /// layout so a model opened again skips the calculation.
    /// </summary>
    public static class DelayCache
    {
        /// <summary>
        /// Light speed in m/ns. Delays are path differences over it; the measured differences are
        /// divided by the VOP factor to meet them.
        /// </summary>
        const double LightSpeed = 0.299792458;

        /// <summary>
        /// Shared by all models; their files differ only by the hashed name.
        /// </summary>
        static readonly string CacheFolder = Path.Combine(Path.GetTempPath(), "TR60");

        public static async Task<DelayCalculationResult> CalculateDelaysOrLoadCache(TR60Model model)
        {
            var world = model.World;
            // Sensors in the order CalculateDelays takes them: the lowest number is the reference.
            var sensors = model.Sensor.OrderBy(s => Math.Max(0, s.n - 1)).ToArray();
            // Neither the VOP factor nor the sample rate enters the key, since the stored delays
            // are pure geometry; sensor numbers count only through the order they give the
            // positions.
            var file = Path.Combine(CacheFolder, Key(world, sensors) + ".delays");
            // File access and the grid loop both run on the thread pool, off the caller's thread.
            return await Task.Run(() =>
            {
                try
                {
                    if (File.Exists(file))
                        return Load(file);
                }
                catch (Exception)
                {
                    // An unreadable cache file is calculated again and replaced.
                }
                var result = Calculate(world, sensors);
                try
                {
                    Directory.CreateDirectory(CacheFolder);
                    Save(result, file);
                }
                catch (Exception)
                {
                    // Without a writable cache the result is still used.
                }
                return result;
            });
        }

        private static DelayCalculationResult Calculate(World world, Sensor[] sensors)
        {
            // Round gives the number of steps per axis and the loops run to it inclusive, so lenx
            // 2 and res 0.1 give maxx 20 and 21 points along x.
            var result = new DelayCalculationResult
            {
                maxx = Math.Round(world.lenx / world.res),
                maxy = Math.Round(world.leny / world.res),
                maxz = Math.Round(world.lenz / world.res),
                multiplier = world.res
            };
            for (int x = 0; x <= result.maxx; x++)
                for (int y = 0; y <= result.maxy; y++)
                    for (int z = 0; z <= result.maxz; z++)
                    {
                        // The five slots fill delay21..delay61: with fewer than six sensors the
                        // rest stay 0, and sensors past the sixth are ignored.
                        var d = new float[5];
                        if (sensors.Length > 0)
                        {
                            var reference = Distance(sensors[0], x * world.res, y * world.res, z * world.res);
                            // Example: 1.3 m to sensor 2 and 1.0 m to the reference give (1.3 -
                            // 1.0) / 0.2998 ≈ 1.0 ns; a point nearer sensor 2 than the reference
                            // gives a negative delay.
                            for (int i = 1; i < sensors.Length && i <= d.Length; i++)
                                d[i - 1] = (float)((Distance(sensors[i], x * world.res, y * world.res, z * world.res) - reference) / LightSpeed);
                        }
                        // Items go in x, then y, then z order, so point (x, y, z) sits at index
                        // (x*(maxy+1)+y)*(maxz+1)+z.
                        result.Items.Add(new DelayCalculationResultItem
                        {
                            locx = x, locy = y, locz = z,
                            delay21 = d[0], delay31 = d[1], delay41 = d[2], delay51 = d[3], delay61 = d[4]
                        });
                    }
            return result;
        }

        private static double Distance(Sensor s, double x, double y, double z) =>
            Math.Sqrt((s.x - x) * (s.x - x) + (s.y - y) * (s.y - y) + (s.z - z) * (s.z - z));

        private static string Key(World world, Sensor[] sensors)
        {
            var text = new StringBuilder();
            // Invariant culture keeps the decimal separator, and so the hash, the same on every
            // locale.
            text.Append(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", world.lenx, world.leny, world.lenz, world.res));
            foreach (var s in sensors)
                text.Append(string.Format(CultureInfo.InvariantCulture, "|{0};{1};{2}", s.x, s.y, s.z));
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(b => b.ToString("x2")));
        }

        private static void Save(DelayCalculationResult result, string file)
        {
            // Writing to .tmp and moving afterwards means a half-written file never carries the
            // final name that Load checks for.
            var temp = file + ".tmp";
            using (var w = new BinaryWriter(File.Create(temp)))
            {
                w.Write(result.maxx); w.Write(result.maxy); w.Write(result.maxz); w.Write(result.multiplier);
                w.Write(result.Items.Count);
                foreach (var i in result.Items)
                {
                    w.Write(i.locx); w.Write(i.locy); w.Write(i.locz);
                    w.Write(i.delay21); w.Write(i.delay31); w.Write(i.delay41); w.Write(i.delay51); w.Write(i.delay61);
                }
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }

        private static DelayCalculationResult Load(string file)
        {
            using (var r = new BinaryReader(File.OpenRead(file)))
            {
                // Error is not stored, so loaded items start with Error 0.
                var result = new DelayCalculationResult { maxx = r.ReadDouble(), maxy = r.ReadDouble(), maxz = r.ReadDouble(), multiplier = r.ReadDouble() };
                var count = r.ReadInt32();
                for (int n = 0; n < count; n++)
                    result.Items.Add(new DelayCalculationResultItem
                    {
                        locx = r.ReadDouble(), locy = r.ReadDouble(), locz = r.ReadDouble(),
                        delay21 = r.ReadSingle(), delay31 = r.ReadSingle(), delay41 = r.ReadSingle(), delay51 = r.ReadSingle(), delay61 = r.ReadSingle()
                    });
                return result;
            }
        }
    }
}
