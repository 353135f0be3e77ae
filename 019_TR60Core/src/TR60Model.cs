/*
 * Holds a tank model made of world and tank dimensions plus collections of cubes, cylinders,
 * bushings, ascending cubes and sensors. It reads and writes the model as XML and uses it to
 * locate events from sensor pulse timings. FillXmlDocument writes every public property of each
 * type under an element named after it, and LoadModelFromXML reads listed elements back by name,
 * with '.' as the decimal separator in both directions. The expected order is a load, then
 * InitMapper to build the LocationMapper, then CalculateResultEvents, which turns pulses into
 * per-sensor delay differences, matches them against the mapper and scales the matched cells by
 * the result's multiplier.
 */
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace TR60.Core
{
    public class TR60Model
    {
        /// <summary>
        /// Tank, World and the collections stay null until LoadModelFromXML runs, so saving or
        /// locating before a load throws.
        /// </summary>
        public Tank Tank { get; private set; }
        public ObservableCollection<Cylinder> Cylinder { get; private set; }
        public ObservableCollection<Cube> Cube { get; private set; }
        public ObservableCollection<Sensor> Sensor { get; private set; }
        public ObservableCollection<CubeAscend> CubeAscend { get; private set; }

        public ObservableCollection<Bushing> Bushing { get; private set; }

        public World World { get; private set; }
        public string Title { get; set; }
        public async Task SaveFileAsync(string filename)
        {
            await Task.Run(() => { SaveFile(filename); });
        }

        public void SaveFile(string filename)
        {
            var dom = new XmlDocument();
            // A null resolver keeps Load from fetching external resources such as DTDs or entities
            // that the file references.
            dom.XmlResolver = null;
            XmlElement rot;
            if (!File.Exists(filename))
            {
                // If no file exists make the basic xml document
                var dec = dom.CreateXmlDeclaration("1.0", "utf-8", null);
                dom.AppendChild(dec);
                rot = dom.CreateElement("xml");
                dom.AppendChild(rot);
            }
            else
            {
                // An existing file is loaded only to reuse its declaration and root element;
                // RemoveAll then drops the root's attributes and children before they are
                // rewritten.
                dom.Load(filename);
                rot = dom.DocumentElement;
                rot.RemoveAll();
            }
            FillXmlDocument(dom, rot);
            dom.Save(filename);
        }

        /// <summary>
        /// Each section is built by reflection over the public properties of its type, with one
        /// child element per property, so a new property on World, Tank or an item type appears in
        /// the output automatically. The loader reads only the names it lists. Values are formatted
        /// with nfi, so the current culture does not change the text.
        /// </summary>
        public void FillXmlDocument(XmlDocument dom, XmlElement rot, bool ignoreSensorNumber = false)
        {
            rot.SetAttribute("type", "transformer model");
            var xtitle = dom.CreateElement("title");
            xtitle.InnerText = Title;
            rot.AppendChild(xtitle);

            var xworld = dom.CreateElement("world");
            foreach (PropertyInfo prop in typeof(World).GetProperties())
            {
                var xl = dom.CreateElement(prop.Name);
                xl.InnerText = Convert.ToString(prop.GetValue(World), nfi);
                xworld.AppendChild(xl);
            }
            rot.AppendChild(xworld);

            XmlElement xtank = dom.CreateElement("tank");
            foreach (PropertyInfo prop in typeof(Tank).GetProperties())
            {
                var xl = dom.CreateElement(prop.Name);
                xl.InnerText = Convert.ToString(prop.GetValue(Tank), nfi);
                xtank.AppendChild(xl);
            }
            rot.AppendChild(xtank);

            XmlElement xcubes = dom.CreateElement("cubes");
            foreach (var cube in Cube)
            {
                var xc = dom.CreateElement("item");
                foreach (PropertyInfo prop in typeof(Cube).GetProperties())
                {
                    var xl = dom.CreateElement(prop.Name);
                    xl.InnerText = Convert.ToString(prop.GetValue(cube), nfi);
                    xc.AppendChild(xl);
                }
                xcubes.AppendChild(xc);
            }
            rot.AppendChild(xcubes);

            XmlElement xcylinders = dom.CreateElement("cylinders");
            foreach (var cylinder in Cylinder)
            {
                var xc = dom.CreateElement("item");
                foreach (PropertyInfo prop in typeof(Cylinder).GetProperties())
                {
                    var xl = dom.CreateElement(prop.Name);
                    xl.InnerText = Convert.ToString(prop.GetValue(cylinder), nfi);
                    xc.AppendChild(xl);
                }
                xcylinders.AppendChild(xc);
            }
            rot.AppendChild(xcylinders);

            XmlElement xbushings = dom.CreateElement("bushings");
            foreach (var bushing in Bushing)
            {
                var xc = dom.CreateElement("item");
                foreach (PropertyInfo prop in typeof(Bushing).GetProperties())
                {
                    var xl = dom.CreateElement(prop.Name);
                    xl.InnerText = Convert.ToString(prop.GetValue(bushing), nfi);
                    xc.AppendChild(xl);
                }
                xbushings.AppendChild(xc);
            }
            rot.AppendChild(xbushings);

            XmlElement xcubeAscends = dom.CreateElement("cubeAscends");
            foreach (var cubeAscend in CubeAscend)
            {
                var xc = dom.CreateElement("item");
                foreach (PropertyInfo prop in typeof(CubeAscend).GetProperties())
                {
                    var xl = dom.CreateElement(prop.Name);
                    xl.InnerText = Convert.ToString(prop.GetValue(cubeAscend), nfi);
                    xc.AppendChild(xl);
                }
                xcubeAscends.AppendChild(xc);
            }
            rot.AppendChild(xcubeAscends);

            XmlElement xs = dom.CreateElement("sensors");
            var sn = 0;
            foreach (var sensor in Sensor)
            {
                sn += 1;
                var xc = dom.CreateElement("item");
                foreach (PropertyInfo prop in typeof(Sensor).GetProperties())
                {
                    var xl = dom.CreateElement(prop.Name);
                    // With ignoreSensorNumber, the stored n is replaced by the sensor's 1-based
                    // position in the collection; for example, sensors numbered 4 and 7 are
                    // written as 1 and 2.
                    if (prop.Name == "n" & ignoreSensorNumber)
                        xl.InnerText = Convert.ToString(sn, nfi);
                    else
                        xl.InnerText = Convert.ToString(prop.GetValue(sensor), nfi);
                    xc.AppendChild(xl);
                }
                xs.AppendChild(xc);
            }
            rot.AppendChild(xs);
        }
        /// <summary>
        /// Parsing runs on a worker thread, and the model is built after the await on the caller's
        /// context. Comments are skipped because the loader casts every child of a section to
        /// XmlElement, and a comment node would make that cast throw.
        /// </summary>
        public async Task FromByteArray(byte[] data)
        {
            var dom = new XmlDocument();
            await Task.Run(() =>
            {
                using (var stream = new MemoryStream(data))
                {
                    var settings = new XmlReaderSettings
                    {
                        IgnoreComments = true
                    };
                    using (var xr = XmlReader.Create(stream, settings))
                    {
                        dom.Load(xr);
                    }
                }
            });
            LoadModelFromXML(dom);
        }

        public async Task InitMapper(int size = 32)
        {
            // Only Tank is checked; the delay table comes from DelayCache, which receives the
            // whole model.
            if (Tank == null) throw new Exception("Tank geomerty is not defined!");

            var delays = await DelayCache.CalculateDelaysOrLoadCache(this);

            // Mapper is assigned here and its Matrix is filled by the Init call that follows, so
            // callers must await this method before locating.
            Mapper = new LocationMapper(size);
            await Task.Run(() => { Mapper.Init(delays); });
        }

        public LocationMapper Mapper { get; private set; }

        /// <summary>
        /// Every collection is replaced before parsing, so an exception partway through leaves a
        /// partly filled model. title, world, cubeAscends and bushings are optional. tank, cubes,
        /// cylinders and sensors are required, as is every field inside an item, and a missing one
        /// throws NullReferenceException. Colour fields go through Convert.ToByte, which throws
        /// OverflowException outside 0..255.
        /// </summary>
        public void LoadModelFromXML(XmlDocument dom)
        {
            this.World = new World();
            this.Tank = new Tank();
            this.Cube = new ObservableCollection<Cube>();
            this.Cylinder = new ObservableCollection<Cylinder>();
            this.Sensor = new ObservableCollection<Sensor>();
            this.Bushing = new ObservableCollection<Bushing>();
            this.CubeAscend = new ObservableCollection<CubeAscend>();
            var settings = new XmlReaderSettings()
            {
                IgnoreComments = true
            };
            Title = dom.DocumentElement.SelectSingleNode("title")?.InnerText;
            var xtank = dom.DocumentElement.SelectSingleNode("tank");
            {
                Tank.lenx = Convert.ToDouble(xtank.SelectSingleNode("lenx").InnerText, nfi);
                Tank.leny = Convert.ToDouble(xtank.SelectSingleNode("leny").InnerText, nfi);
                Tank.lenz = Convert.ToDouble(xtank.SelectSingleNode("lenz").InnerText, nfi);
                Tank.R = Convert.ToByte(xtank.SelectSingleNode("R").InnerText, nfi);
                Tank.G = Convert.ToByte(xtank.SelectSingleNode("G").InnerText, nfi);
                Tank.B = Convert.ToByte(xtank.SelectSingleNode("B").InnerText, nfi);
                Tank.trans = Convert.ToByte(xtank.SelectSingleNode("trans").InnerText, nfi);
            }
            var xworld = dom.DocumentElement.SelectSingleNode("world");
            // Without a world element, the world takes the tank's size, reads res and vf from the
            // tank element, and gets a fixed sampleRate of 100.
            if (xworld == null)
            {
                World.lenx = Tank.lenx;
                World.leny = Tank.leny;
                World.lenz = Tank.lenz;
                World.res = Convert.ToDouble(xtank.SelectSingleNode("res").InnerText, nfi);
                World.vf = Convert.ToDouble(xtank.SelectSingleNode("vf").InnerText, nfi);
                World.sampleRate = 100;
            }
            else
            {
                World.lenx = Convert.ToDouble(xworld.SelectSingleNode("lenx").InnerText, nfi);
                World.leny = Convert.ToDouble(xworld.SelectSingleNode("leny").InnerText, nfi);
                World.lenz = Convert.ToDouble(xworld.SelectSingleNode("lenz").InnerText, nfi);
                World.res = Convert.ToDouble(xworld.SelectSingleNode("res").InnerText, nfi);
                World.vf = Convert.ToDouble(xworld.SelectSingleNode("vf").InnerText, nfi);
                World.sampleRate = Convert.ToDouble(xworld.SelectSingleNode("sampleRate").InnerText, nfi);
            }
            var xcubes = dom.DocumentElement.SelectSingleNode("cubes");
            foreach (XmlElement x in xcubes)
            {
                var tmp = new Cube();
                {
                    tmp.n = Convert.ToInt32(x.SelectSingleNode("n").InnerText, nfi);
                    tmp.x = Convert.ToDouble(x.SelectSingleNode("x").InnerText, nfi);
                    tmp.y = Convert.ToDouble(x.SelectSingleNode("y").InnerText, nfi);
                    tmp.z = Convert.ToDouble(x.SelectSingleNode("z").InnerText, nfi);
                    tmp.lenx = Convert.ToDouble(x.SelectSingleNode("lenx").InnerText, nfi);
                    tmp.leny = Convert.ToDouble(x.SelectSingleNode("leny").InnerText, nfi);
                    tmp.lenz = Convert.ToDouble(x.SelectSingleNode("lenz").InnerText, nfi);
                    tmp.rho = Convert.ToDouble(x.SelectSingleNode("rho").InnerText, nfi);
                    tmp.R = Convert.ToByte(x.SelectSingleNode("R").InnerText, nfi);
                    tmp.G = Convert.ToByte(x.SelectSingleNode("G").InnerText, nfi);
                    tmp.B = Convert.ToByte(x.SelectSingleNode("B").InnerText, nfi);
                    tmp.trans = Convert.ToByte(x.SelectSingleNode("trans").InnerText, nfi);
                }
                Cube.Add(tmp);
            }
            var xcylinders = dom.DocumentElement.SelectSingleNode("cylinders");
            foreach (XmlElement x in xcylinders)
            {
                var tmp = new Cylinder();
                {
                    tmp.n = Convert.ToInt32(x.SelectSingleNode("n").InnerText, nfi);
                    tmp.x = Convert.ToDouble(x.SelectSingleNode("x").InnerText, nfi);
                    tmp.y = Convert.ToDouble(x.SelectSingleNode("y").InnerText, nfi);
                    tmp.z = Convert.ToDouble(x.SelectSingleNode("z").InnerText, nfi);
                    tmp.lenx = Convert.ToDouble(x.SelectSingleNode("lenx").InnerText, nfi);
                    tmp.leny = Convert.ToDouble(x.SelectSingleNode("leny").InnerText, nfi);
                    tmp.lenz = Convert.ToDouble(x.SelectSingleNode("lenz").InnerText, nfi);
                    tmp.radius = Convert.ToDouble(x.SelectSingleNode("radius").InnerText, nfi);
                    tmp.rho = Convert.ToDouble(x.SelectSingleNode("rho").InnerText, nfi);
                    tmp.R = Convert.ToByte(x.SelectSingleNode("R").InnerText, nfi);
                    tmp.G = Convert.ToByte(x.SelectSingleNode("G").InnerText, nfi);
                    tmp.B = Convert.ToByte(x.SelectSingleNode("B").InnerText, nfi);
                    tmp.trans = Convert.ToByte(x.SelectSingleNode("trans").InnerText, nfi);
                }
                Cylinder.Add(tmp);
            }
            XmlNode xcubeAscends = dom.DocumentElement.SelectSingleNode("cubeAscends");
            if (xcubeAscends != null)
                foreach (XmlElement x in xcubeAscends)
                {
                    var tmp = new CubeAscend();
                    {
                        tmp.n = Convert.ToInt32(x.SelectSingleNode("n").InnerText, nfi);
                        tmp.x = Convert.ToDouble(x.SelectSingleNode("x").InnerText, nfi);
                        tmp.y = Convert.ToDouble(x.SelectSingleNode("y").InnerText, nfi);
                        tmp.z = Convert.ToDouble(x.SelectSingleNode("z").InnerText, nfi);
                        tmp.lenx = Convert.ToDouble(x.SelectSingleNode("lenx").InnerText, nfi);
                        tmp.leny = Convert.ToDouble(x.SelectSingleNode("leny").InnerText, nfi);
                        tmp.lenz = Convert.ToDouble(x.SelectSingleNode("lenz").InnerText, nfi);
                        tmp.rho = Convert.ToDouble(x.SelectSingleNode("rho").InnerText, nfi);
                        tmp.R = Convert.ToByte(x.SelectSingleNode("R").InnerText, nfi);
                        tmp.G = Convert.ToByte(x.SelectSingleNode("G").InnerText, nfi);
                        tmp.B = Convert.ToByte(x.SelectSingleNode("B").InnerText, nfi);
                        tmp.trans = Convert.ToByte(x.SelectSingleNode("trans").InnerText, nfi);
                    }
                    CubeAscend.Add(tmp);
                }
            XmlNode xбushings = dom.DocumentElement.SelectSingleNode("bushings");
            if (xбushings != null)
                foreach (XmlElement x in xбushings)
                {
                    var tmp = new Bushing();
                    {
                        tmp.n = Convert.ToInt32(x.SelectSingleNode("n").InnerText, nfi);
                        tmp.x = Convert.ToDouble(x.SelectSingleNode("x").InnerText, nfi);
                        tmp.y = Convert.ToDouble(x.SelectSingleNode("y").InnerText, nfi);
                        tmp.z = Convert.ToDouble(x.SelectSingleNode("z").InnerText, nfi);
                        tmp.lenx = Convert.ToDouble(x.SelectSingleNode("lenx").InnerText, nfi);
                        tmp.leny = Convert.ToDouble(x.SelectSingleNode("leny").InnerText, nfi);
                        tmp.lenz = Convert.ToDouble(x.SelectSingleNode("lenz").InnerText, nfi);
                        tmp.radius = Convert.ToDouble(x.SelectSingleNode("radius").InnerText, nfi);
                        tmp.rho = Convert.ToDouble(x.SelectSingleNode("rho").InnerText, nfi);
                        tmp.R = Convert.ToByte(x.SelectSingleNode("R").InnerText, nfi);
                        tmp.G = Convert.ToByte(x.SelectSingleNode("G").InnerText, nfi);
                        tmp.B = Convert.ToByte(x.SelectSingleNode("B").InnerText, nfi);
                        tmp.trans = Convert.ToByte(x.SelectSingleNode("trans").InnerText, nfi);
                    }
                    Bushing.Add(tmp);
                }
            var xsensors = dom.DocumentElement.SelectSingleNode("sensors");
            foreach (XmlElement x in xsensors)
            {
                var tmp = new Sensor();
                {
                    tmp.n = Convert.ToInt32(x.SelectSingleNode("n").InnerText, nfi);
                    tmp.x = Convert.ToDouble(x.SelectSingleNode("x").InnerText, nfi);
                    tmp.y = Convert.ToDouble(x.SelectSingleNode("y").InnerText, nfi);
                    tmp.z = Convert.ToDouble(x.SelectSingleNode("z").InnerText, nfi);
                    tmp.R = Convert.ToByte(x.SelectSingleNode("R").InnerText, nfi);
                    tmp.G = Convert.ToByte(x.SelectSingleNode("G").InnerText, nfi);
                    tmp.B = Convert.ToByte(x.SelectSingleNode("B").InnerText, nfi);
                    tmp.trans = Convert.ToByte(x.SelectSingleNode("trans").InnerText, nfi);
                }
                Sensor.Add(tmp);
            }
        }

        #region Delays

        /// <summary>
        /// A new NumberFormatInfo starts with invariant settings, so numbers are written and parsed
        /// the same way under any current culture.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo { NumberDecimalSeparator = "." };

        /// <summary>
        /// Solves the line through (X1, Y1) and (X2, Y2) for the X where Y equals CrossPoint. For
        /// example, (0, 1) and (1, 3) with CrossPoint 2 give k 2, b 1 and X 0.5. A flat segment has
        /// no single crossing, so its midpoint is returned.
        /// </summary>
        private static float CalcAccurateX(float X1, float Y1, float X2, float Y2, float CrossPoint)
        {
            if (Y1 == Y2) return (X1 + X2) / 2;
            var k = (Y2 - Y1) / (X2 - X1);
            var b = Y1 - k * X1;
            return (CrossPoint - b) / k;
        }

        /// <summary>
        /// Largest Y among the points, or float.MinValue when there are none.
        /// </summary>
        private static float Max(IPulseSource source)
        {
            float max = float.MinValue;

            for (int i = 0; i < source.Points.Count; i++)
                if (source.Points[i].Y > max)
                    max = source.Points[i].Y;

            return max;
        }

        /// <summary>
        /// Converts dBm to watts: 30 dBm gives 10^0 = 1 W.
        /// </summary>
        public static double FromDbmsPwr(double ampInDbm) => Math.Pow(10, (ampInDbm - 30) / 10);

        /// <summary>
        /// RMS volts across 50 ohms from dBm: 30 dBm gives sqrt(50 × 1) ≈ 7.07 V.
        /// </summary>
        public static double FromDbmsVolts(double ampInDbm) => Math.Sqrt(50 * FromDbmsPwr(ampInDbm));


        /// <summary>
        /// Inverse of FromDbmsVolts, 10·log10(v² × 1000 / 50), so 7.07 V returns 30 dBm.
        /// </summary>
        public static double FromVoltsToDbms(double v) => 10 * Math.Log((Math.Pow(v, 2) * 1000) / 50) / Math.Log(10);

        /// <summary>
        /// Scales the interpolated sample offset before it is added to TimeOfArrival.
        /// </summary>
        static readonly double msFactor = Math.Pow(10, -5);

        /// <summary>
        /// Moves a pulse's time of arrival to the point where its trace first rises above a
        /// fraction of its peak. Selected pulses, pulses whose owner is HF, and pulses that do not
        /// implement both IPulseSource and IComplexPulseChangeToa are left unchanged. Y values are
        /// treated as dBm: the peak is converted to volts, scaled and converted back, so a 30 dBm
        /// peak with startThreshold 0.3 gives 2.12 V, about 19.5 dBm.
        /// </summary>
        private static void RecalculateStart(IComplexPulse pulse, double startThreshold = 0.3)
        {
            if (pulse.FilterState == FilterState.Selected)
                return;
            if (pulse.Owner.IsHF)
            {
                return;
            }
            if (!(pulse is IPulseSource source))
                return;
            var changeToa = pulse as IComplexPulseChangeToa;
            if (changeToa == null)
                return;
            var amp = FromDbmsVolts(Max(source));
            var threshold = amp * startThreshold;
            threshold = FromVoltsToDbms(threshold);
            // Starts at 1 because the crossing is interpolated between the previous and the
            // current sample. If no sample exceeds the threshold, the time of arrival is kept.
            for (int i = 1; i < source.Points.Count; i++)
            {
                if (source.Points[i].Y > threshold)
                {
                    changeToa.IsToaChanged = false;
                    var x = CalcAccurateX(i - 1, source.Points[i - 1].Y, i, source.Points[i].Y, (float)threshold);
                    // x is a fractional sample index, so a crossing at 3.5 adds 3.5 × msFactor to
                    // the previous time.
                    changeToa.SetTOA(pulse.TimeOfArrival + msFactor * x, x);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a five-entry delay vector with one slot per non-reference sensor and matches it
        /// against mapper using Locate's defaults of 150 results and an error limit of 500. Sensor
        /// numbers are made 0-based (clamped at 0) and sorted, and the lowest one is the reference
        /// for every difference, computed with 1 / vop. Non-null differences are appended to the
        /// caller's resultDiffs.
        /// </summary>
        public List<DelayCalculationResultItem> CalculateDelays(PdChannelCollection<IComplexPulse> device, IComplexPulse[] filter, List<GisResultDiff> resultDiffs, double ampThreshold, double vop, LocationMapper mapper, bool usewWaveform = false, double threshold = 0.3)
        {
            TryUseWaveform(device, usewWaveform, threshold);
            var op1 = new GisResultDiff[5];
            var sensors = this.Sensor.Select(s => Math.Max(0, s.n - 1)).OrderBy((int i) => i).ToArray();
            // op1 has five slots, so at most six sensors fit. With sensors numbered 1, 2 and 3,
            // only slots 0 and 1 are filled and the rest stay null.
            for (int i = 1; i < sensors.Length; i++)
                op1[i - 1] = LocationUnit3D.Diff(device, filter, sensors[i], sensors[0], ampThreshold, 1.0 / vop);
            resultDiffs.AddRange(op1.Where(d => d != null));

            var values = new float[op1.Length];
            // Empty slots become NaN, which ErrorAny skips; a filled slot holds the mean
            // Difference of its items.
            for (int i = 0; i < values.Length; i++)
                if (op1[i] == null)
                    values[i] = float.NaN;
                else
                    values[i] = (float)op1[i].Items.Average(j => j.Difference);
            return mapper.Locate(values);
        }

        /// <summary>
        /// Only when asked: the device waveform is initialised, then every pulse of every channel
        /// has its start recalculated in parallel.
        /// </summary>
        private static void TryUseWaveform(PdChannelCollection<IComplexPulse> device, bool usewWaveform, double threshold)
        {
            if (usewWaveform)
            {
                device.Waveform?.Init();
                Parallel.ForEach(device.Values.SelectMany(k => k), p =>
                {
                    RecalculateStart(p, threshold);
                });
            }
        }

        /// <summary>
        /// Runs the synchronous overload on a worker with the model's vf and Mapper, so InitMapper
        /// must have completed first.
        /// </summary>
        public async Task<List<DelayCalculationResultItem>> CalculateDelays(PdChannelCollection<IComplexPulse> device, IComplexPulse[] filter, double ampThreshold, List<GisResultDiff> resultDiffs)
        {
            return await Task.Run<List<DelayCalculationResultItem>>(() => CalculateDelays(device, filter, resultDiffs, ampThreshold, World.vf, Mapper));
        }

        /// <summary>
        /// A null resultDiffs is replaced by a local list, so callers see the differences only if
        /// they pass their own list. Matched cells keep their Error, and their locations are
        /// multiplied by the multiplier of the mapper's calculation result.
        /// </summary>
        public async Task<List<ResultEvent>> CalculateResultEvents(PdChannelCollection<IComplexPulse> device, IComplexPulse[] filter, double ampThreshold, List<GisResultDiff> resultDiffs = null)
        {
            if (resultDiffs is null)
                resultDiffs = new List<GisResultDiff>();
            var q = await CalculateDelays(device, filter, ampThreshold, resultDiffs);
            return q.Select((r) => new ResultEvent()
            {
                locx = r.locx * Mapper.CalculationResult.multiplier,
                locy = r.locy * Mapper.CalculationResult.multiplier,
                locz = r.locz * Mapper.CalculationResult.multiplier,
                Error = r.Error
            }).ToList();
        }

        #endregion
    }


    /// <summary>
    /// One candidate cell in LocateActual: its grid coordinates as bytes, matching the byte loop
    /// counters there, and its error score, which is later copied onto the cell.
    /// </summary>
    struct DelayItem
    {
        public byte X;
        public byte Y;
        public byte Z;
        public double Error;
    }
}
