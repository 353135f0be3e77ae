using System;
using JalvaRel.CommonObjects;
using Xunit;

namespace JalvaRel.CommonObjects.Tests
{
    public class DistObjectTests
    {
        /// <summary>
        /// Cable 0..100 measured by device 1, then 100..150 by device 2 whose segment turns from
        /// cable to air at 120, then 150..200 by device 3.
        /// </summary>
        static DistObject Line()
        {
            var line = new DistObject { Id = 1, Name = "L1" };
            line.Segments.Add(new DistSegment(line) { DeviceId = 1, Channel = 1, From = 0, To = 100 });
            var s2 = new DistSegment(line) { DeviceId = 2, Channel = 1, From = 100, To = 150 };
            s2.Joints.Add(new DistJoint(s2) { Distance = 120, Type = JointType.CableToAir });
            line.Segments.Add(s2);
            line.Segments.Add(new DistSegment(line) { DeviceId = 3, Channel = 1, From = 150, To = 200 });
            return line;
        }

        [Fact]
        public void DistancesAndVop()
        {
            var line = Line();
            Assert.Equal(150, line.GetDistance(1, 1, 3, 1));
            // Segments 1 and 3 keep speed 0.6; segment 2 is weighted (0.6 * 20 + 1.05 * 30) / 50.
            var vop = line.GetVop(1, 1, 3, 1, s => 0.6);
            Assert.Equal((0.6 + (0.6 * 20 + 1.05 * 30) / 50 + 0.6) / 3, vop, 9);
            // The cable part of segment 2 ends at the joint.
            Assert.Equal(20, line.GetDistanceForCable(2, 1, out var from, out var to));
            Assert.Equal((100.0, 120.0), (from, to));
            Assert.True(double.IsNaN(line.GetDistance(1, 1, 4, 1)));
            Assert.True(double.IsNaN(line.GetVop(4, 1, 2, 1, s => 0.6)));
        }

        [Fact]
        public void WithoutTransitionsTheLineIsOneCable()
        {
            var line = Line();
            line.Segments[1].Joints.Clear();
            line.Segments.RemoveAt(2);

            // Two devices: far ends are compared.
            Assert.Equal(50, line.GetDistance(1, 1, 2, 1));
            Assert.Equal(0.6, line.GetVop(1, 1, 2, 1, s => s.DeviceId == 1 ? 0.6 : 0.9));
            Assert.Equal(150, line.GetDistanceForCable(2, 1, out var from, out var to));
            Assert.Equal((0.0, 150.0), (from, to));
        }
    }
}
