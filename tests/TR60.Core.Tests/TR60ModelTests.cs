/*
 * Tests TR60Model on an older-format transformer model: loading it from XML, saving and reloading
 * it, rejecting incomplete input, and locating a synthetic discharge source from sensor arrival
 * times. It also checks LocationMapper's averaging of delay cells. Model() fills the sensors slot
 * of the OldModel template from Places and passes the text to Load, which parses it and calls
 * LoadModelFromXML. The location test calls InitMapper before CalculateResultEvents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using JalvaRel.Data;
using TR60.Core;
using Xunit;

namespace TR60.Core.Tests
{
    public class TR60ModelTests
    {
        // An older file: no <world>, so the world takes the tank size and the tank's res and vf.
        const string OldModel = @"<xml type='transformer model'><title>T1</title>
<tank><lenx>2</lenx><leny>1.5</leny><lenz>1.2</lenz><R>10</R><G>20</G><B>30</B><trans>40</trans><res>0.05</res><vf>1.5</vf></tank>
<cubes><item><n>1</n><x>0.5</x><y>0.5</y><z>0</z><lenx>1</lenx><leny>0.5</leny><lenz>1</lenz><rho>7.8</rho><R>1</R><G>2</G><B>3</B><trans>4</trans></item></cubes>
<cylinders />
<sensors>{0}</sensors></xml>";

        /// <summary>
        /// Five sensor positions inside the 2 × 1.5 × 1.2 tank: three top corners at z = 1.2 and
        /// two points at z = 0.
        /// </summary>
        static readonly double[][] Places = { new[] { 0, 0, 1.2 }, new[] { 2, 0, 1.2 }, new[] { 0, 1.5, 1.2 }, new[] { 2, 1.5, 0.0 }, new[] { 1, 0, 0.0 } };

        static TR60Model Load(string xml)
        {
            var dom = new XmlDocument();
            dom.LoadXml(xml);
            var model = new TR60Model();
            model.LoadModelFromXML(dom);
            return model;
        }

        /// <summary>
        /// Sensor n counts from 1, so the fifth place gets n = 5; the template has no other braces,
        /// so string.Format only fills {0}.
        /// </summary>
        static TR60Model Model() => Load(string.Format(OldModel, string.Concat(Places.Select((p, i) => string.Format(
            "<item><n>{0}</n><x>{1}</x><y>{2}</y><z>{3}</z><R>0</R><G>0</G><B>0</B><trans>255</trans></item>", i + 1, p[0], p[1], p[2])))));

        [Fact]
        public void SavedModelLoadsBackTheSame()
        {
            var model = Model();
            Assert.Equal(0.05, model.World.res);
            Assert.Equal(1.2, model.World.lenz);
            // The file has no sampleRate, so 100 comes from the loader.
            Assert.Equal(100, model.World.sampleRate);

            // GetTempFileName creates the file; deleting it leaves a free path for SaveFile to
            // write.
            var file = Path.GetTempFileName();
            File.Delete(file);
            try
            {
                model.SaveFile(file);
                var dom = new XmlDocument();
                dom.Load(file);
                var back = new TR60Model();
                back.LoadModelFromXML(dom);

                Assert.Equal("T1", back.Title);
                Assert.Equal(1.5, back.World.vf);
                Assert.Equal(1.5, back.Tank.leny);
                Assert.Equal(40, back.Tank.trans);
                Assert.Equal(7.8, back.Cube.Single().rho);
                Assert.Equal(Places.Length, back.Sensor.Count);
                Assert.Equal(1.5, back.Sensor[2].y);
                Assert.Equal(5, back.Sensor[4].n);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task MissingPartsAreRejected()
        {
            // A file with no title, cubes, cylinders or sensors fails with a
            // NullReferenceException or a subtype of it.
            Assert.ThrowsAny<NullReferenceException>(() => Load("<xml><tank><lenx>1</lenx></tank></xml>"));
            // ThrowsAsync needs exactly Exception, so InitMapper on a model with nothing loaded
            // must throw that base type.
            await Assert.ThrowsAsync<Exception>(() => new TR60Model().InitMapper());
        }

        /// <summary>
        /// Minimal pulse: arrival time and amplitude are set directly, Time turns milliseconds into
        /// seconds, and delay, duration and phase are zero.
        /// </summary>
        class Pulse : IComplexPulse
        {
            public IPdChannel<IComplexPulse> Owner { get; set; }
            public double AdditionalShift { get; set; }
            public float TimeDelay => 0;
            public float Duration => 0;
            public double ActualAmplitude { get; set; }
            public double TimeOfArrival { get; set; }
            public double ActualTimeOfArrival => TimeOfArrival;
            public double Phase => 0;
            public double Amplitude => ActualAmplitude;
            public double Time => TimeOfArrival / 1000;
            public FilterState FilterState { get; set; }
        }

        [Fact]
        public async Task PlacedSourceIsFoundNearItsPlace()
        {
            var model = Model();
            await model.InitMapper(32);

            double[] source = { 1.43, 0.41, 0.72 };
            var device = new PdChannelCollection<IComplexPulse>();
            for (int s = 0; s < Places.Length; s++)
            {
                var channel = new PdChannel<IComplexPulse>(s, device);
                device.Add(s, channel);
                for (int e = 0; e < 3; e++)
                {
                    // Straight-line distance from this sensor to the source.
                    var metres = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(Places[s][i] - source[i], 2)));
                    // Wave speed is light speed over vf; arrival times are in ms, events 20 ms apart.
                    var ns = metres * model.World.vf / 0.299792458;
                    // Light covers 0.299792458 m per ns, so with vf 1.5 one metre takes 5 ns,
                    // added as 5e-6 ms; each channel gets events at 0.5, 20.5 and 40.5 ms plus its
                    // own travel time.
                    channel.Add(new Pulse { Owner = channel, ActualAmplitude = -40, TimeOfArrival = 20 * e + 0.5 + ns * 1e-6 });
                }
            }

            var events = await model.CalculateResultEvents(device, null, -60);

            // The first result event must lie within 15 cm of the placed source.
            var best = events.First();
            var miss = Math.Sqrt(Math.Pow(best.locx - source[0], 2) + Math.Pow(best.locy - source[1], 2) + Math.Pow(best.locz - source[2], 2));
            Assert.True(miss < 0.15, $"found {best.locx} {best.locy} {best.locz}, {miss} m off");
        }

        [Fact]
        public void MapperAveragesACellWithoutChangingTheCalculatedDelays()
        {
            // A single 1 × 1 × 1 grid holding two delay items.
            var delays = new DelayCalculationResult { maxx = 1, maxy = 1, maxz = 1 };
            delays.Items.Add(new DelayCalculationResultItem { delay21 = 2 });
            delays.Items.Add(new DelayCalculationResultItem { delay21 = 4 });
            var mapper = new LocationMapper(2);
            mapper.Init(delays);
            // Cell 0,0,0 holds the mean of the two items' delay21: (2 + 4) / 2 = 3.
            Assert.Equal(3, mapper.Matrix[0, 0, 0].delay21);
            // The input item still holds 2, so Init left the delays it was given unchanged.
            Assert.Equal(2, delays.Items[0].delay21);
            // A second Init on the same delays builds the same cell.
            mapper.Init(delays);
            Assert.Equal(3, mapper.Matrix[0, 0, 0].delay21);
        }
    }
}
