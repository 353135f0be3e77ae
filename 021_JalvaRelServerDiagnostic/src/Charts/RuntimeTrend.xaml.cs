/*
 * Keeps a rolling, time-stamped series of a bound value and draws it on a trend plot. A change to
 * either Count or Value posts a sample to the dispatcher. Each sample first drops points older
 * than the keep window, is stored with the current clock time, then starts a background redraw and
 * refreshes the three time labels under the plot. The sampling, drawing, trimming and clearing
 * paths all take one shared lock object before touching the sample list.
 */
using JalvaRel.CommonControlos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;
    /// <summary>
    /// Interaction logic for RuntimeTrend.xaml
    /// </summary>
    public partial class RuntimeTrend : UserControl
    {
        private readonly object _lock = new object();
        /// <summary>
        /// KeepTrend is read as minutes and held as seconds: a setting of 5 gives 300.
        /// </summary>
        private double _maxKeepSeconds = TimeSpan.FromMinutes(Properties.Settings.Default.KeepTrend).TotalSeconds;
        /// <summary>
        /// ClearSource re-sorts this list by time on every trim, so it stays in time order.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, double>> _dataSource = new List<KeyValuePair<DateTime, double>>();

        public RuntimeTrend()
        {
            this.InitializeComponent();
            this.plot.Drawer.SmartRounding = false;
        }


        public DateTime? PlaybackTime { get; set; }
        public ulong Count
        {
            get { return (ulong)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty CountProperty =
          DependencyProperty.Register("Count", typeof(UInt64), typeof(RuntimeTrend), 
              new FrameworkPropertyMetadata((UInt64)0, new PropertyChangedCallback(ValueChanged)));
        public static readonly DependencyProperty ValueProperty =
          DependencyProperty.Register("Value", typeof(double), typeof(RuntimeTrend),
              new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(ValueChanged)));

        /// <summary>
        /// Both properties share this callback, so a change of Count alone also records a sample,
        /// using whatever Value holds then. The work is queued with BeginInvoke, so the timestamp
        /// is taken when the dispatcher runs it, not when the property changed.
        /// </summary>
        private static void ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RuntimeTrend c)
            {
                c.Dispatcher.BeginInvoke(new Action(c.ValueChanged));
            }
        }
        internal void ValueChanged()
        {
            // ClearSource takes the same lock again on this thread; Monitor locks are re-entrant,
            // so that nested lock does not block, while DrawAsync on its worker thread waits until
            // this block ends.
            lock (_lock)
            {
                try
                {
                    // The trim age follows MaxKeepSeconds, which starts from the KeepTrend setting.
                    this.ClearSource(this._maxKeepSeconds);
                    this._dataSource.Add(new KeyValuePair<DateTime, double>(DateTime.Now, this.Value));

                    Task.Factory.StartNew(this.DrawAsync);
                    this.SetTime();
                }
                catch (Exception exc)
                {
                    this.OutDebugMessage(exc);
                }
            }
        }
        
        private void DrawAsync()
        {
            lock (_lock)
            {
                try
                {
                    if (this._dataSource != null)
                    {
                        // X is the sample time in ticks, so the horizontal axis is in
                        // 100-nanosecond units.
                        this.plot.AppendData(this._dataSource.Select(p => new Point(p.Key.Ticks, p.Value)));
                    }
                }
                catch
                {

                }
            }
        }

        public double MaxKeepSeconds
        {
            get => this._maxKeepSeconds;
            set => this._maxKeepSeconds = value;
        }
        public double? Minimum
        {
            get => this.plot.Minimum;
            set => this.plot.Minimum = value;
        }
        public double? Maximum
        {
            get => this.plot.Maximum;
            set => this.plot.Maximum = value;
        }
        /// <summary>
        /// The labels show the start, midpoint and end of the stored span. With PlaybackTime set,
        /// the same span length is moved to end at that time: data from 10:00:00 to 10:05:00 with
        /// playback at 12:00:00 gives 11:55:00, 11:57:30 and 12:00:00. With fewer than two samples,
        /// all three labels show the current time.
        /// </summary>
        private void SetTime()
        {
            if (this._dataSource.Count > 1)
            {
                var start = this._dataSource.Min(i => i.Key);
                var finish = this._dataSource.Max(i => i.Key);
                if (this.PlaybackTime.HasValue)
                {
                    var duration = finish - start;
                    finish = this.PlaybackTime.Value;
                    start = this.PlaybackTime.Value - duration;
                }
                this.t0.Text = start.ToLongTimeString();
                this.t1.Text = start.AddMinutes((finish - start).TotalMinutes / 2).ToLongTimeString();
                this.t2.Text = finish.ToLongTimeString();
            }
            else
            {
                this.t0.Text = DateTime.Now.ToLongTimeString();
                this.t1.Text = DateTime.Now.ToLongTimeString();
                this.t2.Text = DateTime.Now.ToLongTimeString();
            }
        }
        /// <summary>
        /// Removes samples older than now minus seconds and re-sorts the rest by time; with 300,
        /// anything stamped more than five minutes ago goes. Zero or a negative value drops every
        /// earlier sample.
        /// </summary>
        private void ClearSource(double seconds)
        {
            lock (_lock)
            {
                var toRemove = this._dataSource.Where(i => i.Key < DateTime.Now.Subtract(TimeSpan.FromSeconds(seconds))).ToArray();
                var result = this._dataSource.Except(toRemove).OrderBy(i => i.Key).ToArray();
                this._dataSource.Clear();
                this._dataSource.AddRange(result);
            }
        }
        public void Clear()
        {
            lock (_lock)
            {
                this._dataSource.Clear();
            }
        }
        private void OutDebugMessage(Exception exc)
        {
        }
    }
}
