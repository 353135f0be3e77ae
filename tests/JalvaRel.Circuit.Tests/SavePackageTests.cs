/*
 * Builds a five-section cable line in code and checks what SavePackage does with it. The tests
 * cover the XML byte round trip, sensor lookup, neighbour search along joined ends, trimming to
 * one group, and end-point joining by CheckConnections. Each test calls Line for a fresh package.
 */
using System;
using System.Linq;
using JalvaRel.Circuit;
using Xunit;

namespace JalvaRel.Circuit.Tests
{
    public class SavePackageTests
    {
        /// <summary>
        /// The ids are random per run but fixed for all tests in the class.
        /// </summary>
        static readonly Guid GroupA = Guid.NewGuid(), GroupB = Guid.NewGuid();

        /// <summary>
        /// Five cable sections end to end along X (0-100, 100-200, ... 400-500); sections 0-2 in
        /// group A, 3-4 in group B. Sensors: section 0 device 1 (phases A, B on channels 1, 2),
        /// section 2 device 2, section 3 device 3, section 4 device 4 (all phase A, channel 1).
        /// </summary>
        static SavePackage Line()
        {
            var package = new SavePackage { Width = 800 };
            var groupA = new ItemGroup { Id = GroupA, Name = "A", Order = 0 };
            package.Groups.Add(groupA);
            for (var i = 0; i < 5; i++)
            {
                package.Items.Add(new SavePackageItem
                {
                    Id = Guid.NewGuid(),
                    Type = "Cable",
                    P0 = new CircuitPoint(i * 100, 0),
                    // A small gap: ends closer than 5 count as joined.
                    P1 = new CircuitPoint(i * 100 + 98, 0),
                    Settings = new BaseCItemSettings { GroupId = i < 3 ? GroupA : GroupB, Name = "S" + i }
                });
            }
            package.Settings["Title"] = "Line 1";
            // DevId D, C and P are the device, channel and phase. Only device 3 gets an explicit
            // L.
            Attach(package, 0, 20, new DevId { D = 1, C = 1, P = 0 }, new DevId { D = 1, C = 2, P = 1 });
            Attach(package, 2, 30, new DevId { D = 2, C = 1, P = 0 });
            Attach(package, 3, 40, new DevId { D = 3, C = 1, P = 0, L = 5 });
            Attach(package, 4, 50, new DevId { D = 4, C = 1, P = 0 });
            return package;
        }

        static void Attach(SavePackage package, int item, double offset, params DevId[] devices)
        {
            var attachment = new Attachment { ParentId = package.Items[item].Id, Offset = offset, Name = "T" + item };
            attachment.Devices.AddRange(devices);
            package.Attachments.Add(attachment);
        }

        [Fact]
        public void XmlRoundTripThenNeighbourSearch()
        {
            var source = Line();
            // Connections are worked out before serialising, so the round trip must keep them.
            source.CheckConnections();
            var package = SavePackage.FromByteArray(source.ToByteArray());

            Assert.Equal(5, package.Items.Count);
            Assert.Equal("Line 1", package.Settings["Title"]);
            Assert.Equal(GroupA, package.Items[2].Settings.GroupId);
            Assert.Equal(new[] { package.Items[1].P0.Id }, package.Items[0].P1.Connections);
            // GetDevices follows item order, and device 1 appears twice, once for each channel.
            Assert.Equal(new uint[] { 1, 1, 2, 3, 4 }, package.GetDevices().Select(d => d.D));

            var source1 = package.FindDevice(1, 1);
            // Device 1 had no L, so the value 20 matches its attachment offset.
            Assert.Equal(20, source1.L);
            // Device 1 has no channel 3, so the lookup gives null.
            Assert.Null(package.FindDevice(1, 3));
            // Nearest first, phase A only, at most two.
            Assert.Equal(new uint[] { 2, 3 }, package.FindNeighbours(source1, true, 2).Select(d => d.D));
            // Without the phase filter, the phase-B sensor of device 1 (channel 2) is also
            // returned.
            Assert.Equal(new uint[] { 1, 2, 3, 4 }, package.FindNeighbours(source1, false, 4).Select(d => d.D));
            // Device 3 keeps the L of 5 it was given.
            Assert.Equal(5, package.FindNeighbours(package.FindDevice(4, 1)).First().L);
        }

        [Fact]
        public void TrimCloneKeepsOneGroup()
        {
            var package = Line();
            // Only group B sections S3 and S4 are kept, on new point objects. An unknown group
            // gives null.
            var trimmed = package.TrimClone(GroupB);

            Assert.Equal(GroupB, trimmed.SourceGroupId);
            Assert.Equal(new[] { "S3", "S4" }, trimmed.Items.Select(i => i.Settings.Name));
            Assert.NotSame(package.Items[3].P0, trimmed.Items[0].P0);
            // Only the sensors on the kept elements are found.
            Assert.Equal(new uint[] { 3, 4 }, trimmed.GetDevices().Select(d => d.D));
            Assert.Null(package.TrimClone(Guid.NewGuid()));
        }

        [Fact]
        public void CheckConnectionsLinksOnlyNearEnds()
        {
            // Section 4 now starts at 410, 12 units from the end of section 3 at 398. That exceeds
            // the limit of 5, so it stays unjoined, while ends at 98 and 100 join both ways.
            var package = Line();
            package.Items[4].P0.X = 410;
            package.CheckConnections();
            package.CheckConnections();

            Assert.Equal(new[] { package.Items[1].P0.Id }, package.Items[0].P1.Connections);
            Assert.Equal(new[] { package.Items[0].P1.Id }, package.Items[1].P0.Connections);
            Assert.Empty(package.Items[0].P0.Connections);
            Assert.Empty(package.Items[4].P0.Connections);
            // Without connections there is nobody to reach.
            Assert.Empty(package.FindNeighbours(package.FindDevice(4, 1)));
        }
    }
}
