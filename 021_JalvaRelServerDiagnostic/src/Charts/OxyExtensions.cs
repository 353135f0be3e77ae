/*
 * Chart helpers for OxyPlot in WPF: a decimating line series, a builder that fills line and
 * scatter series from arbitrary records with optional gap breaks and step shapes, a mouse and
 * keyboard binding set for PlotView, and an area series that draws only fill and markers.
 * PointEnumerator keeps the X and Y extents of its last Enumerate call for callers to read
 * afterwards.
 */
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OxyPlot.Axes;

namespace JalvaRel.Server.Diagnostic.Charts {
    public class FilteredLine : LineSeries {
        public FilteredLine() {
            // Decimate thins out points that map to the same horizontal screen position, which
            // keeps long series cheap to draw.
            Decimator = OxyPlot.Decimator.Decimate;
        }

        public FilteredLine(OxyColor color) : this() { Color = color; }
    }

    public class PointEnumerator<T> {
        private double _minX = double.MaxValue;
        private double _maxX = double.MinValue;
        private double _minY = double.MaxValue;
        private double _maxY = double.MinValue;
        /// <summary>
        /// Gaps longer than this break the line when Enumerate is called with gaps set to true.
        /// </summary>
        private TimeSpan _maxGap = TimeSpan.FromDays(1);

        public PointEnumerator(Func<T, DateTime> xSelector, Func<T, double> ySelector) {
            _xSelector = xSelector;
            _ySelector = ySelector;
        }


        private readonly Func<T, DateTime> _xSelector;
        private readonly Func<T, double> _ySelector;
        public double MinX { get => _minX; set => _minX = value; }
        public double MaxX { get => _maxX; set => _maxX = value; }
        public double MinY { get => _minY; set => _minY = value; }
        public double MaxY { get => _maxY; set => _maxY = value; }
        public TimeSpan MaxGap { get => _maxGap; set => _maxGap = value; }
        /// <summary>
        /// Points are appended in X order without clearing the series first. Extents are reset at
        /// the start, so with empty data MinX and MinY stay at double.MaxValue and MaxX and MaxY
        /// stay at double.MinValue.
        /// </summary>
        public void Enumerate(IEnumerable<T> data, LineSeries line, ScatterSeries scatter, bool stepchange, bool gaps = false) {
            double pvalue = double.NaN;
            _minX = double.MaxValue;
            _maxX = double.MinValue;
            _minY = double.MaxValue;
            _maxY = double.MinValue;
            // Starting at DateTime.MaxValue makes x - ppdt negative for the first item, so it
            // never counts as a gap.
            DateTime ppdt = DateTime.MaxValue;
            foreach(var p in data.OrderBy(_xSelector)) {
                var x = _xSelector(p);
                var xx = DateTimeAxis.ToDouble(x);
                var yy = _ySelector(p);
                // DataPoint.Undefined ends the line and restarts it at the next point; no step
                // point is added across a gap.
                if(gaps && ppdt != DateTime.MinValue && ((x - ppdt) > _maxGap)) {
                    //разрыв
                    line.Points.Add(DataPoint.Undefined);
                    line.Points.Add(new DataPoint(xx, yy));
                }
                else {
                    //простой добавим точку
                    if(stepchange && !double.IsNaN(pvalue) && pvalue != yy) {
                        //добавим ступеньку
                        line.Points.Add(new DataPoint(xx, pvalue));
                    }
                    // In step mode the point added just above carries the previous Y at this X, so
                    // Y 1 at t0 then 3 at t1 yields (t0,1), (t1,1), (t1,3).
                    line.Points.Add(new DataPoint(xx, yy));
                }
                pvalue = yy;
                ppdt = x;
                _maxY = Math.Max(yy, _maxY);
                _minY = Math.Min(yy, _minY);
                _maxX = Math.Max(xx, _maxX);
                _minX = Math.Min(xx, _minX);
                if(scatter != null) scatter.Points.Add(new ScatterPoint(xx, yy));
            }
        }
    }

    public static class OxyExtensions {
        /// <summary>
        /// Left drag zooms to a rectangle and right drag pans. A middle click, a left double-click
        /// or Alt+left shows the snap tracker. A right double-click and Space reset the view, and
        /// keypad + and − zoom. Single-click bindings of all three buttons are removed before
        /// rebinding. The controller is assigned last, so if any step throws, the view keeps its
        /// previous controller.
        /// </summary>
        public static void SetCustomController(this PlotView view) {
            try {
                var c = new PlotController();
                c.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 1);
                c.UnbindMouseDown(OxyMouseButton.Middle, OxyModifierKeys.None, 1);
                c.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 1);
                c.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
                c.BindMouseDown(OxyMouseButton.Middle, PlotCommands.SnapTrack);
                c.BindMouseDown(OxyMouseButton.Right, PlotCommands.PanAt);
                c.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
                c.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.SnapTrack);
                c.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Alt, PlotCommands.SnapTrack);

                c.BindKeyDown(OxyKey.Space, PlotCommands.Reset);
                c.BindKeyDown(OxyKey.Add, PlotCommands.ZoomIn);
                c.BindKeyDown(OxyKey.Subtract, PlotCommands.ZoomOut);
                c.BindTouchDown(new DelegatePlotCommand<OxyTouchEventArgs>((v, controller, args) => controller.AddTouchManipulator(v, new CustomTouchManipulator(v), args)));
                view.Controller = c;
            }
            catch {

            }
        }

    }

    /// <summary>
    /// Render fills each chunk with the selection-aware fill colour and draws its markers, without
    /// an outline.
    /// </summary>
    public class AreaSeriesSelect : AreaSeries {
        public AreaSeriesSelect() {
            this.ConstantY2 = double.NaN;
        }

        public override void Render(IRenderContext rc) {
            this.VerifyAxes();

            var actualPoints = this.ActualPoints;
            if(actualPoints == null || actualPoints.Count == 0) {
                return;
            }

            int windowStartIndex = 0;
            double xmax = double.MaxValue;
            // For X-monotonic data, drawing starts at the window index for the visible range and
            // XMax limits it to ClipMaximum; otherwise every point from index 0 is passed on.
            if(this.IsXMonotonic) {
                double xmin = this.XAxis.ClipMinimum;
                xmax = this.XAxis.ClipMaximum;

                this.WindowStartIndex = this.UpdateWindowStartIndex(actualPoints, point => point.X, xmin, this.WindowStartIndex);
                windowStartIndex = this.WindowStartIndex;
            }

            // Squared so the polygon reduction can compare squared screen distances without square
            // roots.
            double minDistanceSquared = this.MinimumSegmentLength * this.MinimumSegmentLength;
            
            var areaContext = new AreaRenderContext
            {
                Points = actualPoints,
                WindowStartIndex = windowStartIndex,
                XMax = xmax,
                RenderContext = rc,
                MinDistSquared = minDistanceSquared,
                Reverse = false,
                Color = this.ActualColor,
                DashArray = this.ActualDashArray
            };
            var chunks = this.RenderChunkedPoints(areaContext);
            for(int i = 0; i < chunks.Count; i++)
            {
                var segment = chunks[i];
                var p2 = new List<ScreenPoint>();
                p2.AddRange(segment);
                // The stroke colour is Undefined with thickness 0, so only the fill is drawn.
                rc.DrawReducedPolygon(p2, minDistanceSquared, GetSelectableFillColor(this.ActualFill), OxyColors.Undefined, 0, this.EdgeRenderingMode);

                // Render the markers
                double[] actualMarkerSize = new double[] { this.MarkerSize };
                rc.DrawMarkers(segment, MarkerType, null, actualMarkerSize, this.ActualMarkerFill, this.MarkerStroke, this.MarkerStrokeThickness, this.EdgeRenderingMode,1);
            }
        }
    }
}
