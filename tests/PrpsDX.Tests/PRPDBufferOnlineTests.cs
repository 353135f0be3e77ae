/*
 * Checks the matrix OnlinePRPD draws: pulses are counted per phase and amplitude cell, and a
 * centred read makes the amplitude range symmetric about zero.
 */
using PrpsDX;
using Xunit;

namespace PrpsDX.Tests
{
    // OnlinePRPD itself is a WPF control, which Mono cannot construct; this is the matrix its Refresh(PRPDBufferOnline) draws.
    public class PRPDBufferOnlineTests
    {
        [Fact]
        public void PulsesAreCountedByPhaseAndAmplitude()
        {
            var buffer = new PRPDBufferOnline();
            Assert.Null(buffer.Get(128, 96, false));

            buffer.Add(90, 10);
            buffer.Add(91, 10);
            buffer.Add(450, 10);
            buffer.Add(270, -5);

            var data = buffer.Get(128, 96, false);
            Assert.Equal((128, 96, -5.0, 10.0), (data.MX, data.MY, data.Min, data.Max));
            // Phases 90, 91 and 450 (wrapped to 90) all fall in column 32 of 128, and amplitude
            // 10, the maximum, falls in the top row.
            Assert.Equal(3u, data.PRPD[32, 95]);
            Assert.Equal(1u, data.PRPD[96, 0]);

            var centred = buffer.Get(128, 96, true);
            Assert.Equal((-10.0, 10.0), (centred.Min, centred.Max));
            // The centred range of −10 to 10 puts −5 halfway up, in row 24 of 96.
            Assert.Equal(1u, centred.PRPD[96, 24]);
        }
    }
}
