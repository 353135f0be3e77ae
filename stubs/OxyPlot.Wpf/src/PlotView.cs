// Stand-in for OxyPlot.Wpf.PlotView (OxyPlot.Wpf 2.2, not served): a WPF control that hosts a PlotModel and its
// controller. It keeps the model attached and updates it on InvalidatePlot; it draws nothing (a plain renderer stand-in).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        private PlotModel model;

        public PlotModel Model
        {
            get => this.model;
            set
            {
                if (this.model == value) return;
                ((IPlotModel)this.model)?.AttachPlotView(null);
                this.model = value;
                ((IPlotModel)this.model)?.AttachPlotView(this);
                this.InvalidatePlot(true);
            }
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
    }
}
