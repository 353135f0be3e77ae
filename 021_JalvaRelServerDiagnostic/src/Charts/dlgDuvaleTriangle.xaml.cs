/*
 * Charts three signals of one device over a time window that ends at a chosen moment. Each small
 * browser class is tied to a device type string and opens the window modally with that type's
 * three signal addresses. When the time selector asks for a refresh, a background task reads the
 * history of the three signals and keeps only the timestamps all three share. It then hands the
 * joined rows to the triangle control on the UI thread. The busy indicator is set before the task
 * starts and cleared when it ends, whether by success, early return or error.
 */
using JalvaRel.CommonControlos;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for DuvaleTriangleWindow.xaml
    /// </summary>
    public partial class DuvaleTriangleWindow : Window
    {
        /// <summary>
        /// Assigned on the background task from the data source and read later in the dispatcher
        /// callback to build the title.
        /// </summary>
        private Device _device;
        private readonly long _deviceId;
        private DateTime _time;

        /// <summary>
        /// These are signal addresses, not signal ids. GetDataAsync matches them against each
        /// signal's Address to find the id used for history reads.
        /// </summary>
        public int _ch4;    //сигнал CH4
        public int _c2h4;   //сигнал C2H4
        public int _c2h2;   //сигнал C2H2

        public DuvaleTriangleWindow(long deviceId, DateTime time, int ch4, int c2h4, int c2h2)
        {

            _ch4 = ch4;
            _c2h4 = c2h4;
            _c2h2 = c2h2;

            _deviceId = deviceId;
            _time = time;

            InitializeComponent();

            // The window takes 85% of the primary screen, so a 1920x1080 screen gives a 1632x918
            // window.
            Width = SystemParameters.PrimaryScreenWidth * 0.85;
            Height = SystemParameters.PrimaryScreenHeight * 0.85;
        }

        private void TimeRangeSelector_RefreshNeeded(object sender, EventArgs e)
        {
            // The busy flag set here is cleared on the UI thread by the finally block of
            // GetDataAsync.
            if (indicator != null)
                indicator.IsBusy = true;

            // StartNew passes a single state object, so both selector bounds travel to the worker
            // as one tuple.
            Task.Factory.StartNew(GetDataAsync, new Tuple<DateTime, DateTime>(selector.Start, selector.End));
        }

        private void GetDataAsync(object state)
        {
            try
            {
                if (state is Tuple<DateTime, DateTime> parameters)
                {
                    // Only the selector's length is used, and the window is anchored at _time. A
                    // selector from 10:00 to 12:00 with _time 15:00 reads history from 13:00 to
                    // 15:00.
                    TimeSpan period = parameters.Item2 - parameters.Item1;

                    var objects = DataSourceAdapter.Current.GetRootObjects();

                    // Returning here still runs the finally block, so the busy flag is cleared.
                    if (objects == null)
                        return;

                    _device = objects.GetDeviceById(_deviceId);

                    // If any of the three addresses has no matching signal, nothing is read and
                    // the chart keeps its previous data.
                    var sign = _device.GetSignals().FirstOrDefault(s => s.Address == _ch4);
                    var sinc = _device.GetSignals().FirstOrDefault(s => s.Address == _c2h4);
                    var sinh = _device.GetSignals().FirstOrDefault(s => s.Address == _c2h2);

                    var ft = _time - period;

                    if (sign != null && sinc != null && sinh != null)
                    {
                        HistoryItem[] ha = DataSourceAdapter.Current.GetHistory(ft, _time, sign.Id);
                        HistoryItem[] hb = DataSourceAdapter.Current.GetHistory(ft, _time, sinc.Id);
                        HistoryItem[] hc = DataSourceAdapter.Current.GetHistory(ft, _time, sinh.Id);

                        DuvaleData data = new DuvaleData();

                        // This is an inner join on exact timestamps. With times {1,2,3}, {2,3} and
                        // {3}, only the row at 3 survives, and a timestamp repeated within one
                        // signal yields one row per pairing.
                        foreach (var i in ha.Join(hb, a => a.Time, b => b.Time, (a, b) => new Tuple<HistoryItem, HistoryItem>(a, b))
                                            .Join(hc, a => a.Item2.Time, c => c.Time, (a, c) => new Tuple<HistoryItem, HistoryItem, HistoryItem>(a.Item1, a.Item2, c)))
                        {
                            data.Items.Add(new DuvaleDataItem(i.Item1.Time, i.Item1.Value, i.Item2.Value, i.Item3.Value));
                        }

                        // The chart and title belong to the UI thread, so they are updated through
                        // the dispatcher, with the data passed as the state argument.
                        Dispatcher.BeginInvoke(new Action<DuvaleData>(d =>
                        {
                            if (_device != null)
                                this.Title = string.Format("{0} {1} ({2})", JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MeasureFrom, _time, _device.Name);

                            triangle.AppendNewData(d);

                        }), data);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown before the dispatcher call means no data is drawn, and only
                // the exception message is shown.
                MessageBox.Show(ex.Message, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (indicator != null)
                        indicator.IsBusy = false;
                }));
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the dialog, which also returns the ShowDialog call of the browser that
            // opened it.
            if (e.Key == Key.Escape)
                Close();
        }
    }

    /// <summary>
    /// Opens the window for devices whose type matches DeviceType. It passes three addresses in the
    /// constructor's order: ch4, c2h4, c2h2.
    /// </summary>
    public class TGABrowser : IIndependantSignalDetailsBrowser
    {
        public bool IsTypeBased => true;

        public string DeviceType => "TGA-7";

        public void Show(object caller, SignalBrowserContext context)
        {
            if (caller is DependencyObject dObj)
            {
                // A caller that is itself a window becomes the owner; otherwise its containing
                // window is used. Callers that are not DependencyObjects open nothing.
                Window owner = dObj as Window ?? Window.GetWindow(dObj);

                new DuvaleTriangleWindow(context.DeviceId, context.Time, 3, 4, 6)
                {
                    Owner = owner,
                    Title = context.Time.ToString()
                }
                .ShowDialog();
            }
        }
    }

    /// <summary>
    /// Works like the browser above, with its own device type and addresses.
    /// </summary>
    public class TRANSFIXBrowser : IIndependantSignalDetailsBrowser
    {
        public bool IsTypeBased => true;

        public string DeviceType => "TRANSFIX";

        public void Show(object caller, SignalBrowserContext context)
        {
            if (caller is DependencyObject dObj)
            {
                Window owner = dObj as Window ?? Window.GetWindow(dObj);

                new DuvaleTriangleWindow(context.DeviceId, context.Time, 4125, 4121, 4127)
                {
                    Owner = owner,
                    Title = context.Time.ToString()
                }
                .ShowDialog();
            }
        }
    }

    /// <summary>
    /// Works like the browser above, with its own device type and addresses.
    /// </summary>
    public class D7XBrowser : IIndependantSignalDetailsBrowser
    {
        public bool IsTypeBased => true;

        public string DeviceType => "7X";

        public void Show(object caller, SignalBrowserContext context)
        {
            if (caller is DependencyObject dObj)
            {
                Window owner = dObj as Window ?? Window.GetWindow(dObj);

                new DuvaleTriangleWindow(context.DeviceId, context.Time, 41, 45, 49)
                {
                    Owner = owner,
                    Title = context.Time.ToString()
                }
                .ShowDialog();
            }
        }
    }

    /// <summary>
    /// Works like the browser above, with its own device type and addresses.
    /// </summary>
    public class HYDROCAL1008Browser : IIndependantSignalDetailsBrowser
    {
        public bool IsTypeBased => true;

        public string DeviceType => "HYDROCAL 1008";

        public void Show(object caller, SignalBrowserContext context)
        {
            if (caller is DependencyObject dObj)
            {
                Window owner = dObj as Window ?? Window.GetWindow(dObj);

                new DuvaleTriangleWindow(context.DeviceId, context.Time, 1007, 1003, 1002)
                {
                    Owner = owner,
                    Title = context.Time.ToString()
                }
                .ShowDialog();
            }
        }
    }
}
