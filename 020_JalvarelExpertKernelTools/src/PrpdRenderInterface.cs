/*
 * Draws pulse phase against amplitude as blue dots on a white SkiaSharp surface and returns the
 * PNG as a base64 string; the 3-D location method returns null.
 */
using System;
using System.Linq;
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;
using SkiaSharp;

namespace Jalvarel.Expert.Kernel.Tools
{
    /// <summary>
    /// Draws the images of the diagnostic reports: a PRPD (phase 0-360° across, amplitude up) as a base64 PNG.
    /// </summary>
    public class PrpdRenderInterface : IRenderInterface
    {
        public string RebderPrpdBase64(PDDomain pulses, double w, double h, PRPDSettings settings)
        {
            // Sizes below one pixel are raised to 1, so the surface always has an area.
            var width = Math.Max(1, (int)w);
            var height = Math.Max(1, (int)h);
            // A null domain is drawn like one without pulses, with only the grey middle line.
            var points = pulses?.Pulses ?? new JalvaRel.Data.IComplexPulse[0];
            using (var surface = SKSurface.Create(new SKImageInfo(width, height)))
            using (var paint = new SKPaint { Color = SKColors.Blue, IsAntialias = true })
            using (var axis = new SKPaint { Color = SKColors.Gray, StrokeWidth = 1 })
            {
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.White);
                canvas.DrawLine(0, height / 2f, width, height / 2f, axis);
                if (points.Length > 0)
                {
                    var min = points.Min(p => p.ActualAmplitude);
                    var max = points.Max(p => p.ActualAmplitude);
                    // Equal amplitudes would divide by zero; a span of 1 puts them all on the
                    // bottom row instead.
                    var span = max > min ? max - min : 1;
                    foreach (var pulse in points)
                    {
                        // Phase is wrapped into 0..360 first, so -90 gives 270 and lands at three
                        // quarters of the width.
                        var x = (float)((pulse.Phase % 360 + 360) % 360 / 360 * (width - 1));
                        // The lowest amplitude goes to the bottom row and the highest to row 0 at
                        // the top.
                        var y = (float)((height - 1) * (1 - (pulse.ActualAmplitude - min) / span));
                        canvas.DrawCircle(x, y, 1.5f, paint);
                    }
                }
                using (var image = surface.Snapshot())
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return Convert.ToBase64String(png.ToArray());
                }
            }
        }

        /// <summary>
        /// 3-D location images are not drawn by this renderer: null, which the reports leave out.
        /// </summary>
        public string Rebder3DLocationRecult(MotorLocationResult result, double w, double h)
        {
            return null;
        }
    }
}
