// Stand-in for OxyPlot.Wpf.CanvasRenderContext (OxyPlot.Wpf 2.2, not served): renders a plot model onto a WPF Canvas as
// plain shapes (polylines, polygons, text blocks); lines and polygons keep to the clip rectangle, text, tooltips and
// images are not clipped or drawn.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Draws plot primitives as WPF shapes on the given Canvas: lines and polygons get the
    /// innermost pushed clip rectangle as their Clip, while text blocks are placed by a translate,
    /// rotate, translate transform and get no clip.
    /// </summary>
    public class CanvasRenderContext : RenderContextBase
    {
        private readonly Canvas canvas;
        private readonly Stack<OxyRect> clips = new Stack<OxyRect>();

        public CanvasRenderContext(Canvas canvas)
        {
            this.canvas = canvas;
        }

        public TextFormattingMode TextFormattingMode { get; set; }

        public override int ClipCount => this.clips.Count;

        public override void PushClip(OxyRect clippingRectangle)
        {
            this.clips.Push(clippingRectangle);
        }

        public override void PopClip()
        {
            this.clips.Pop();
        }

        private void Add(Shape shape)
        {
            if (this.clips.Count > 0)
            {
                var clip = this.clips.Peek();
                shape.Clip = new RectangleGeometry(new Rect(clip.Left, clip.Top, clip.Width, clip.Height));
            }
            this.canvas.Children.Add(shape);
        }

        /// <summary>
        /// The line join and edge rendering mode are ignored in this stub, unlike OxyPlot, which
        /// applies them to the drawn shape.
        /// </summary>
        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (stroke.IsInvisible() || points.Count < 2)
                return;
            this.Add(new Polyline
            {
                Points = new PointCollection(points.Select(p => new Point(p.X, p.Y))),
                Stroke = Brush(stroke),
                StrokeThickness = thickness,
                StrokeDashArray = dashArray == null ? null : new DoubleCollection(dashArray)
            });
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count < 2)
                return;
            this.Add(new Polygon
            {
                Points = new PointCollection(points.Select(p => new Point(p.X, p.Y))),
                Fill = fill.IsVisible() ? Brush(fill) : null,
                Stroke = stroke.IsVisible() ? Brush(stroke) : null,
                StrokeThickness = thickness,
                StrokeDashArray = dashArray == null ? null : new DoubleCollection(dashArray)
            });
        }

        /// <summary>
        /// The maxSize argument is ignored in this stub, unlike OxyPlot, which trims text to it.
        /// </summary>
        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var size = this.MeasureText(text, fontFamily, fontSize, fontWeight);
            var block = new TextBlock
            {
                Text = text,
                Foreground = Brush(fill),
                FontSize = fontSize > 0 ? fontSize : 12,
                FontWeight = System.Windows.FontWeight.FromOpenTypeWeight((int)System.Math.Max(1, System.Math.Min(999, fontWeight)))
            };
            if (!string.IsNullOrEmpty(fontFamily))
                block.FontFamily = new FontFamily(fontFamily);
            // The anchor point takes the alignment: the text's origin moves left/up by half or all of its size.
            var dx = halign == HorizontalAlignment.Center ? -size.Width / 2 : halign == HorizontalAlignment.Right ? -size.Width : 0;
            var dy = valign == VerticalAlignment.Middle ? -size.Height / 2 : valign == VerticalAlignment.Bottom ? -size.Height : 0;
            var transform = new TransformGroup();
            transform.Children.Add(new TranslateTransform(dx, dy));
            transform.Children.Add(new RotateTransform(rotation));
            transform.Children.Add(new TranslateTransform(p.X, p.Y));
            block.RenderTransform = transform;
            this.canvas.Children.Add(block);
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
                return OxySize.Empty;
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(string.IsNullOrEmpty(fontFamily) ? "Segoe UI" : fontFamily), fontSize > 0 ? fontSize : 12, Brushes.Black);
            return new OxySize(formatted.Width, formatted.Height);
        }

        private static SolidColorBrush Brush(OxyColor color)
        {
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }
    }
}
