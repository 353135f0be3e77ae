using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Renders an element to PNG at 96 dpi at its laid-out size; an element not yet laid out is
    /// laid out at the size it asks for first. 023 calls it as an extension (element.GetPngImage()).
    /// </summary>
    public static class UIElementRender
    {
        public static byte[] GetPngImage(this UIElement element)
        {
            var size = element.RenderSize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                size = element.DesiredSize;
                element.Arrange(new Rect(size));
                element.UpdateLayout();
            }
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height)), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
