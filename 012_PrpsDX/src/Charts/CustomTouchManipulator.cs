using OxyPlot;
using System;
using System.Diagnostics;

// Moved here from 021_JalvaRelServerDiagnostic/src/Charts/OxyExtensions.cs: PrpsDX (012) and 021 both use it,
// and it builds once, in the lower assembly.
namespace JalvaRel.Server.Diagnostic.Charts {
    public class CustomTouchManipulator : PlotManipulator<OxyTouchEventArgs> {
        /// <summary>
        /// The stopwatch and the last tap location are static, so double-tap detection is shared by
        /// every chart and manipulator.
        /// </summary>
        static readonly Stopwatch _doubleTapStopwatch = new Stopwatch();
        private DateTime _lastPan;
        public CustomTouchManipulator(IPlotView plotView) : base(plotView) { }

        /// <summary>
        /// Hack! Fixes bug that causes the Completed event to be called twice.
        /// </summary>
        private bool IsPanEnabled { get; set; }

        /// <summary>
        /// Hack! Fixes bug that causes the Completed event to be called twice.
        /// </summary>
        private bool IsZoomEnabled { get; set; }

        public override void Completed(OxyTouchEventArgs e) {
            base.Completed(e);
            // Marks the event as handled only when this manipulation actually pans or zooms.
            e.Handled |= this.IsPanEnabled || this.IsZoomEnabled;
        }

        public override void Delta(OxyTouchEventArgs e) {
            base.Delta(e);

            if(!this.IsPanEnabled && !this.IsZoomEnabled) {
                return;
            }

            ScreenPoint position = e.Position;
            // The previous position is rebuilt from the translation delta so both axes can pan by
            // that delta.
            ScreenPoint previousPosition = position - e.DeltaTranslation;

            if(this.XAxis != null) {
                this.XAxis.Pan(previousPosition, position);
            }

            if(this.YAxis != null) {
                this.YAxis.Pan(previousPosition, position);
            }

            // Zoom is centred on the current touch point, converted to data coordinates after the
            // pan.
            var c = this.InverseTransform(position.X, position.Y);

            if(this.XAxis != null) {
                this.XAxis.ZoomAt(e.DeltaScale.X, c.X);
            }

            if(this.YAxis != null) {
                this.YAxis.ZoomAt(e.DeltaScale.Y, c.Y);
            }

            // Redraws at most once every 0.1 s. Pan and zoom are applied on every delta; only the
            // invalidation is skipped.
            if((DateTime.Now - _lastPan).TotalSeconds < 0.1) { return; }
            _lastPan = DateTime.Now;
            this.PlotView.InvalidatePlot(false);
            e.Handled = true;
        }

        private static ScreenPoint _lastTapLocation;
        static double GetDistanceTo(ScreenPoint p1, ScreenPoint p2) { return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2)); }
        /// <summary>
        /// Checks if this is the second part of a double tap. Not perfect!
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public bool IsDoubleTap(OxyTouchEventArgs e) {
            try {
                var tapPosition = e.Position;
                // Taps count as close together when they are less than 60 screen units apart.
                bool tapsCloseTogether = GetDistanceTo(tapPosition, _lastTapLocation) < 60;
                _lastTapLocation = tapPosition;

                var timeBetweenTaps = _doubleTapStopwatch.Elapsed;
                _doubleTapStopwatch.Restart();
                // An elapsed time of zero means the stopwatch has not yet run, so the very first
                // tap can never be a double tap.
                bool tapsQuickTogether = (timeBetweenTaps != TimeSpan.Zero && timeBetweenTaps < TimeSpan.FromSeconds(0.75));

                return tapsCloseTogether && tapsQuickTogether;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Called when the manipulation is started.
        /// </summary>
        /// <param name="e">The <see cref="OxyTouchEventArgs" /> instance containing the event data.</param>
        public override void Started(OxyTouchEventArgs e) {

            this.AssignAxes(e.Position);

            base.Started(e);


            // A double tap resets every axis, and the pan and zoom flags are left false, so the
            // following deltas are ignored.
            if(this.IsDoubleTap(e) && this.PlotView is OxyPlot.Wpf.PlotView w) {
                w.ResetAllAxes();
            }
            else {
                // Hack to get the axes to pan and zoom independently
                this.IsPanEnabled = (this.XAxis != null && this.XAxis.IsPanEnabled) || (this.YAxis != null && this.YAxis.IsPanEnabled);
                this.IsZoomEnabled = (this.XAxis != null && this.XAxis.IsZoomEnabled) || (this.YAxis != null && this.YAxis.IsZoomEnabled);
                e.Handled |= this.IsPanEnabled || this.IsZoomEnabled;
            }
        }
    }
}
