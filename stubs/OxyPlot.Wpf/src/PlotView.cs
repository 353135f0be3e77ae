// Stand-in for OxyPlot.Wpf.PlotView (OxyPlot.Wpf 2.2, not served): a WPF control that hosts a PlotModel and its
// controller. It keeps the model attached and updates it on InvalidatePlot; it draws nothing (a plain renderer stand-in).
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        private PlotModel model;

        public PlotModel Model
        {
            get => (PlotModel)this.GetValue(ModelProperty);
            set => this.SetValue(ModelProperty, value);
        }

        public IPlotController Controller { get; set; }

        public Model ActualModel => this.model;

        PlotModel IPlotView.ActualModel => this.model;

        public IController ActualController => this.Controller ?? (this.Controller = new PlotController());

        public OxyRect ClientArea => new OxyRect(0, 0, this.ActualWidth, this.ActualHeight);

        public void InvalidatePlot(bool updateData = true)
        {
            ((IPlotModel)this.model)?.Update(updateData);
        }

        public void ResetAllAxes()
        {
            this.model?.ResetAllAxes();
            this.InvalidatePlot(false);
        }

        public void HideTracker() { }

        public void HideZoomRectangle() { }

        public void SetCursorType(CursorType cursorType) { }

        public void ShowTracker(TrackerHitResult trackerHitResult) { }

        public void ShowZoomRectangle(OxyRect rectangle) { }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// Saves the view as a PNG of the given size. The stand-in draws no plot, so the image holds the control as shown.
        /// </summary>
        public void SaveBitmap(string fileName, int width, int height)
        {
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(fileName))
                encoder.Save(stream);
        }

        // The model set or bound is detached from its former view and attached to this one, then updated.
        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            ((IPlotModel)view.model)?.AttachPlotView(null);
            view.model = (PlotModel)e.NewValue;
            ((IPlotModel)view.model)?.AttachPlotView(view);
            view.InvalidatePlot(true);
        }
    }
}
