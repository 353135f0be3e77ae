/*
 * Checks that each Render call replaces the single line series with new points, where X steps from
 * 0 by the given interval and Y takes the samples.
 */
using System.Linq;
using Xunit;

namespace Jalvarel.Expert.Kernel.Tools.Tests
{
    public class WaveformRendererTests
    {
        [Fact]
        public void RenderReplacesTheLineWithTheSamples()
        {
            var renderer = new WaveformRenderer("ns", "mV");
            renderer.Render(new double[] { 5, 6, 7, 8 }, true, 1);
            // Three samples at step 0.5 replace the four earlier points, giving X values of 0, 0.5
            // and 1.
            renderer.Render(new double[] { 1, -2, 3 }, true, 0.5);

            Assert.Equal(new[] { 0, 0.5, 1 }, renderer.Line.Points.Select(p => p.X));
            Assert.Equal(new[] { 1.0, -2, 3 }, renderer.Line.Points.Select(p => p.Y));

            renderer.Render(new float[] { 2.5f, 4 }, false, 2);
            Assert.Equal(new[] { 0.0, 2 }, renderer.Line.Points.Select(p => p.X));
            Assert.Equal(new[] { 2.5, 4 }, renderer.Line.Points.Select(p => p.Y));
            Assert.Same(renderer.Line, renderer.Model.Series.Single());
        }
    }
}
