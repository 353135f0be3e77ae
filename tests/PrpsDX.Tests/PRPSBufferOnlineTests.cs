using System.Linq;
using PrpsDX.Views;
using Xunit;

namespace PrpsDX.Tests
{
    // The online test window's buffer: the PRPD it draws is made of the last cycles only.
    public class PRPSBufferOnlineTests
    {
        [Fact]
        public void PrpdHoldsTheLargestPulseOfEachBinOfTheLastCycles()
        {
            var buffer = new PRPSBufferOnline(2, 4);
            // (amplitude, phase, sine count)
            var first = new[] { (3f, 10f, 0), (5f, 20f, 0), (-7f, 200f, 1) };
            buffer.Append(50, 50, 0, first, p => p.Item1, p => p.Item2, p => p.Item3, false);
            var data = buffer.Prpd.Get(4, 2, false);
            // Cycle 0: one pulse (5) in bin 0; cycle 1: -7 counted unsigned in bin 2.
            Assert.Equal((5.0, 7.0), (data.Min, data.Max));
            Assert.Equal(1u, data.PRPD[0, 0]);
            Assert.Equal(1u, data.PRPD[2, 1]);

            // A third cycle pushes the first out; bipolar keeps the sign.
            buffer.Append(50, 50, 1, new[] { (-4f, 100f, 0) }, p => p.Item1, p => p.Item2, p => p.Item3, true);
            data = buffer.Prpd.Get(4, 2, false);
            Assert.Equal((-4.0, 7.0), (data.Min, data.Max));
            Assert.Equal(2u, data.PRPD.Cast<uint>().Aggregate((a, b) => a + b));

            buffer.Clear();
            Assert.Null(buffer.Prpd.Get(4, 2, false));
        }
    }
}
