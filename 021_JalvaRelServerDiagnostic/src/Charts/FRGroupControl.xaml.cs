/*
 * Draws a group of value lists as an OxyPlot chart, with time along the bottom and one vertical
 * axis for each unit key among the checked lists. Refresh swaps in a new group and moves the
 * PropertyChanged subscriptions from the old children to the new ones. It shows the voltage
 * selector only when some child is convertible, then builds the plot model on a background task.
 * When the build finishes, the dispatcher assigns the model on the UI thread. Checking a list or
 * changing the voltage selection restarts a 50 ms timer, so a burst of changes produces one
 * rebuild. A left double-click raises Selected.
 */
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;

    public partial class FRGroupControl : UserControl
    {
        private AbstractValueListGroup _values;
        /// <summary>
        /// Debounce timer: each Stop and Start pair pushes the next tick 50 ms past the latest
        /// change.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// Serializes CreateDataModel between the background tasks started by Refresh and by timer
        /// ticks.
        /// </summary>
        private readonly object _lock = new object();

        public FRGroupControl()
        {
            InitializeComponent();
            _timer.Tick += _timer_Tick;

            // The selected index becomes each convertible child's ConvertionMode, and only mode 0
            // (the first entry) draws converted voltage.
            voltageCombo.ItemsSource = new string[] { Properties.Resources.LineVoltage, Properties.Resources.PhaseVoltage };
            // The index is set before the handler is attached, so this initial selection triggers
            // no conversion or rebuild.
            voltageCombo.SelectedIndex = 0;
            voltageCombo.SelectionChanged += voltageCombo_SelectionChanged;

            OxyExtensions.SetCustomController(plot);
        }

        private void voltageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_values != null)
                {
                    // Only children that can be converted receive the mode; the others keep
                    // plotting their own points.
                    foreach (var item in _values.Children.Where(c => c.GotToConvert))
                    {
                        item.ConvertionMode = voltageCombo.SelectedIndex;
                    }
                    _timer.Stop();
                    _timer.Start();
                }
            }
            catch
            {
            }
        }

        public AbstractValueListGroup Values
        {
            get => _values;
            set
            {
                _values = value;
            }
        }

        /// <summary>
        /// The values argument must not be null, because its Children are read below.
        /// </summary>
        public void Refresh(AbstractValueListGroup values, bool setHeader = true)
        {
            // Unsubscribing from the old children stops them from scheduling rebuilds once they
            // are no longer shown.
            if (_values != null)
                foreach (var child in _values.Children)
                {
                    child.PropertyChanged -= _values_PropertyChanged;
                }
            _values = values;

            if (!Values.Children.Any(c => c.GotToConvert))
            {
                // Hidden keeps the selector's layout space, so the header does not shift between
                // groups.
                voltageCombo.Visibility = Visibility.Hidden;
            }
            else
            {
                voltageCombo.Visibility = Visibility.Visible;
            }

            if (setHeader)
            {
                this.group.Text = values.Name;
            }
            foreach (var child in _values.Children)
            {
                child.PropertyChanged += _values_PropertyChanged;
            }

            // Unlike the timer path, this rebuild starts at once without waiting 50 ms.
            Task.Factory.StartNew(RefreshAsync);
        }

        private void _values_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsChecked changes matter, because they decide which series and axes exist.
            if (e.PropertyName == nameof(AbstractValueList.IsChecked))
            {
                _timer.Stop();
                _timer.Start();
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer makes each burst of changes produce exactly one rebuild.
            _timer.Stop();
            Task.Factory.StartNew(RefreshAsync);
        }

        private void RefreshAsync()
        {
            try
            {
                // The model is built on the worker thread and handed to the UI thread, since the
                // plot control belongs to the dispatcher.
                var dataModel = CreateDataModel();
                this.Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
                {
                    try
                    {
                        this.plot.Model = m;
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }), dataModel);
            }
            catch (Exception exc)
            {
                // A failure while building shows a message box instead of leaving the task faulted
                // unobserved.
                MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Colors
        public static OxyColor[] RelayColors
        {
            get => relayColors;
            set => relayColors = value;
        }

        /// <summary>
        /// Relay lines pick their color by Id minus 100, so Id 100 is Gold and Id 112 is Tomato.
        /// </summary>
        private static OxyColor[] relayColors = new OxyColor[]
        {
            OxyColors.Gold, OxyColors.Green, OxyColors.Red, OxyColors.Gray, OxyColors.Black,
            OxyColors.Blue, OxyColors.DarkBlue, OxyColors.Purple, OxyColors.DarkRed, OxyColors.Brown,
            OxyColors.BlueViolet, OxyColors.DodgerBlue, OxyColors.Tomato
        };

        #endregion Colors

        public PlotModel CreateDataModel()
        {
            lock (_lock)
            {
                var result = new PlotModel()
                {
                    PlotAreaBackground = OxyColors.WhiteSmoke,
                    Background = OxyColors.White
                };

                // This bottom time axis is shared by every series.
                result.Axes.Add(new LinearAxis()
                {
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    Position = AxisPosition.Bottom,
                    AxisTitleDistance = 0,
                    TextColor = OxyColors.Blue,
                    Title = Properties.Resources.Time + ", " + Properties.Resources.Second,
                    TickStyle = TickStyle.Inside,
                });

                int num = 0;
                // Checked children are grouped by UnitKey, and each group adds one vertical axis
                // keyed by that number, which series match through YAxisKey. The first axis goes
                // on the left in red and all later axes on the right in green. Each axis takes its
                // title from the first list in its group.
                foreach (var unit in from i in _values.Children where i.IsChecked group i by i.UnitKey)
                {
                    int key = unit.Key;
                    string keyStr = key.ToString();

                    result.Axes.Add(new LinearAxis()
                    {
                        MajorGridlineStyle = LineStyle.Solid,
                        MinorGridlineStyle = LineStyle.Solid,
                        MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                        Position = num == 0 ? AxisPosition.Left : AxisPosition.Right,
                        TextColor = num == 0 ? OxyColors.Red : OxyColors.Green,
                        Title = unit.First().Units,
                        TickStyle = TickStyle.Inside,
                        Key = keyStr,
                    });
                    num++;
                }

                foreach (var item in _values.Children.Where(c => c.IsChecked))
                {
                    var color = OxyColors.Gray;
                    double thickness = 1d;
                    // Conversion applies only to convertible lists whose mode is 0, the first
                    // combo entry.
                    var toConvert = item.GotToConvert && item.ConvertionMode == 0;
                    if (item.IsRelay)
                    {
                        // Relays are drawn at thickness 4, while other lists use 1, or 2 for unit
                        // key 3.
                        thickness = 4d;
                        color = relayColors[item.Id - 100];
                    }
                    else
                    {
                        if (item.UnitKey == 3)
                        {
                            thickness = 2d;
                        }
                        // Phases 0, 1 and 2 get gold, green and red; any other phase stays gray.
                        switch (item.Phase)
                        {
                            case 0:
                                color = OxyColors.Gold;
                                break;
                            case 1:
                                color = OxyColors.Green;
                                break;
                            case 2:
                                color = OxyColors.Red;
                                break;
                            default:
                                break;
                        }
                    }
                    var serie = new FilteredLine(color)
                    {
                        YAxisKey = item.UnitKey.ToString(),
                        StrokeThickness = thickness,
                        TrackerFormatString = "{1}: {2:0.00}" + Properties.Resources.Second + "\n{3}, " + item.Units + ": {4:0.00}",
                    };

                    // max holds the largest time value, so threshold lines span from 0 to the last
                    // sample. If no points exist or all times are 0 or less, max stays 0 and no
                    // thresholds are drawn.
                    double max = 0;
                    if (toConvert)
                    {
                        // Converted points come from the group, computed for this list's phase,
                        // instead of from the list's own points.
                        foreach (var point in _values.GetConvertedVoltage(item.Phase))
                        {
                            serie.Points.Add(new DataPoint(point.Item1, point.Item2));
                            max = Math.Max(max, point.Item1);
                        }
                    }
                    else
                        foreach (var point in item.Children)
                        {
                            serie.Points.Add(new DataPoint(point.Item1, point.Item2));
                            max = Math.Max(max, point.Item1);
                        }

                    if (max != 0)
                    {
                        // Thresholds are skipped for a convertible unit-key-2 list drawn
                        // unconverted. For example, with the second combo entry (mode 1) such a
                        // list gets no thresholds, but with mode 0 they are drawn against the
                        // converted curve.
                        if (!(item.UnitKey == 2 && item.GotToConvert) || toConvert)
                        {
                            AddThresholds(result, item, max);
                        }
                    }

                    // A series with no points is left out of the model.
                    if (serie.Points.Count > 0)
                    {
                        result.Series.Add(serie);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Each nonzero Min or Max adds a mirrored pair of horizontal lines. For example, Min 5 and
        /// Max 10 give lines at 5, -5, 10 and -10, and a value of 0 adds nothing.
        /// </summary>
        private static void AddThresholds(PlotModel model, AbstractValueList item, double max)
        {
            if (item.Min != 0d)
            {
                model.Series.Add(GetLine(max, item.Min, OxyColors.Blue, 4d));
                model.Series.Add(GetLine(max, -item.Min, OxyColors.Blue, 4d));
            }
            if (item.Max != 0d)
            {
                model.Series.Add(GetLine(max, item.Max, OxyColors.Blue, 4d));
                model.Series.Add(GetLine(max, -item.Max, OxyColors.Blue, 4d));
            }
        }

        /// <summary>
        /// Builds a horizontal two-point line at height y running from time 0 to x.
        /// </summary>
        private static LineSeries GetLine(double x, double y, OxyColor color, double thickness)
        {
            var result = new LineSeries()
            {
                Color = color,
                StrokeThickness = thickness,
            };
            result.Points.Add(new DataPoint(0, y));
            result.Points.Add(new DataPoint(x, y));
            return result;
        }

        public event EventHandler Selected;

        private void Border_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Requires more than one click with the left button, so single clicks and other
            // buttons do not raise Selected.
            if (Selected != null && e.ClickCount > 1 && e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                Selected(this, new EventArgs());
            }
        }
    }
}
