using System;
using System.IO;
using System.Text;
using netExtensionLib.Audio;
using netExtensionLib.Equations;
using Xunit;

namespace netExtensionLib.Tests
{
    /// <summary>What the diagnostic tools' acoustic location and PD sound export rest on.</summary>
    public class NumericsAndAudioTests
    {
        [Fact]
        public void NewtonSolvesASystemAndReportsDivergence()
        {
            // A point 5 from the origin, 5 from (6, 0) and 5 from (3, 8) (the acoustic location solves distance equations).
            NewtonEquation[] equations =
            {
                x => Math.Sqrt(x[0] * x[0] + x[1] * x[1]) - 5,
                x => Math.Sqrt((x[0] - 6) * (x[0] - 6) + x[1] * x[1]) - 5,
                x => Math.Sqrt((x[0] - 3) * (x[0] - 3) + (x[1] - 8) * (x[1] - 8)) - x[2],
            };
            var roots = new NewtonMethod().Solve(equations, new[] { 2.0, 2.0, 1.0 }, 35, out var iterations);
            Assert.True(iterations < 35);
            Assert.Equal(3, roots[0], 4);
            Assert.Equal(4, roots[1], 4);
            Assert.Equal(4, roots[2], 4);

            _ = new NewtonMethod { AbsDeltaThreshold = 0.1 }.Solve(equations, new[] { 100.0, 100.0, 1.0 }, 35, out iterations);
            Assert.Equal(35, iterations);
        }

        [Fact]
        public void WaveIsA16BitMonoPcmFile()
        {
            var path = Path.GetTempFileName();
            try
            {
                WaveSaver.SaveToWave(new short[] { 0, 1000, -1000, short.MaxValue }, path, 20000);
                var bytes = File.ReadAllBytes(path);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
                Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(bytes, 8, 8));
                Assert.Equal(1, BitConverter.ToInt16(bytes, 20));
                Assert.Equal(1, BitConverter.ToInt16(bytes, 22));
                Assert.Equal(20000, BitConverter.ToInt32(bytes, 24));
                Assert.Equal(16, BitConverter.ToInt16(bytes, 34));
                Assert.Equal("data", Encoding.ASCII.GetString(bytes, 36, 4));
                Assert.Equal(8, BitConverter.ToInt32(bytes, 40));
                Assert.Equal(-1000, BitConverter.ToInt16(bytes, 48));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
