/*
 * Drives a repeating measurement cycle for a device folder over a Modbus connection and reports
 * progress to the parent device. Start sends an initial query and launches a background loop that
 * calls Run every 100 ms. Meanwhile a one-second timer repeats the latest progress message, so the
 * elapsed time and new-measurement count keep updating. Each Run waits for the device to be ready
 * and reads stored series since LastSeriesTime, raising NewData after a delay when something was
 * read. Once SeriesSpan has passed since the last trigger, it sends a single-measurement command
 * and polls for readiness and device errors. Dispose sets a flag that ends the loop and turns
 * messages into closing the device, then schedules the thread and device aborts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaRel.Configuration;
using JalvaRel.Data.Processing;
using JalvaRel.Data.Standard;
using netExtensionLib;
using System.Windows.Threading;
using System.Windows;

namespace Privilix.Portable
{
    public class SeriesProcessor : IDisposable
    {
        readonly System.Timers.Timer _clock = new System.Timers.Timer(1000);
        readonly object _lock = new object();
        readonly Thread _timerThread;
        /// <summary>
        /// Time the last "SINGLE;" command was sent; MinValue makes the first Run treat SeriesSpan
        /// as already elapsed and trigger a measurement at once.
        /// </summary>
        DateTime _lastRead = DateTime.MinValue;
        bool _hasConfig = false;
        bool _hasTime = false;
        DateTime _started;
        /// <summary>
        /// Number of RegularDisplay measures at construction, the baseline for the new-measurement
        /// count shown in progress messages.
        /// </summary>
        int _startCount;
        readonly DataModel.IDeviceSingleProgress _singleProcessor;
        readonly System.Globalization.CultureInfo _culture;
        readonly DataModel.DeviceFolder _folder;
        bool _isDisposed;
        /// <summary>
        /// Last non-repeat progress text, re-sent each second by the timer; cleared after a
        /// connection error so the timer stops repeating it.
        /// </summary>
        string _lastMessage;
        /// <summary>
        /// Device error lines from the latest post-measurement poll, appended to every progress
        /// message until a poll finds none.
        /// </summary>
        string _lastError;
        Thread _readThread;

        public SeriesProcessor(DataModel.DeviceFolder folder, Dispatcher dispatcher)
        {
            this.Dispatcher = dispatcher;
            _folder = folder;
            _clock.Elapsed += _clock_Elapsed;
            _culture = Thread.CurrentThread.CurrentUICulture;
            _startCount = _folder.Measures.Count(m => m.RegularDisplay);
            _timerThread = new Thread(this.TimerThreadProc);
            _timerThread.IsBackground = true;
            // _singleProcessor stays null when no plugin exists for the device type, and
            // AbortDeviceThread then does nothing.
            var handler = DataModel.DeviceBrowserManager.GetPlugin(folder.DeviceType);
            if (handler != null)
            {
                _singleProcessor = handler.GetSingleProgressHandler();
            }
        }

        public Dispatcher Dispatcher { get; }
        public DataModel.DeviceFolder Folder
        {
            get { return _folder; }
        }
        public bool IsDisposed
        {
            get { return _isDisposed; }
        }
        public bool HasShown { get; set; }

        /// <summary>
        /// Runs on the caller's thread, and the connect message and the "VER ?;" command go out
        /// before any timing starts. An exception from the Modbus call propagates to the caller
        /// with neither the timer nor the loop thread started.
        /// </summary>
        public void Start()
        {
            _folder.ParentDevice.AppendMessage(Properties.Resources.MSG_Connecting);
            using (var master = _folder.ValdConnection.CreateModbusMaster())
            {
                master.UserStrFunctionCode(_folder.ValdConnection.ModbusAddress, System.Text.Encoding.ASCII.GetBytes("VER ?;"));
            }
            // Zero point for the duration shown in every progress message.
            _started = DateTime.Now;
            _clock.Start();
            _timerThread.Start();
        }

        private void TimerThreadProc()
        {
            try
            {
                _readThread = Thread.CurrentThread;
                // The loop thread takes the constructor caller's UI culture for both cultures, so
                // resource strings and number formatting match the UI.
                Thread.CurrentThread.CurrentUICulture = _culture;
                Thread.CurrentThread.CurrentCulture = _culture;
                // The loop ends once Dispose sets _isDisposed; an exception escaping Run ends the
                // thread silently.
                while (!_isDisposed)
                {
                    Run();
                    Thread.Sleep(100);
                }
            }
            catch { }
        }
        void _clock_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RepeatMessage();
        }
        void RepeatMessage()
        {
            try
            {
                // Nothing to repeat before the first progress message, or after a connection error
                // has cleared it.
                if (string.IsNullOrEmpty(_lastMessage))
                {
                    return;
                }
                AppendMessage(_lastMessage, true);
            }
            catch { }
        }
        /// <summary>
        /// Add or repeat last progress message
        /// </summary>
        /// <param name="text"></param>
        /// <param name="isRepeat"></param>
        void AppendMessage(string text, bool isRepeat = false)
        {
            // The lock serialises timer repeats and loop-thread messages, so _lastMessage updates
            // and the composed texts do not interleave.
            lock (_lock)
            {
                try
                {
                    if (!_isDisposed)
                    {
                        if (!isRepeat)
                        {
                            _lastMessage = text;
                        }
                        // Example: 125 s since Start gives min 2 and sec 5. The new count is
                        // RegularDisplay measures now minus _startCount, floored at 0 if measures
                        // were removed.
                        var d = DateTime.Now - _started;
                        var min = (int)(d.TotalSeconds / 60);
                        var sec = (int)(d.TotalSeconds % 60);
                        var new_count = Math.Max(_folder.Measures.Count(m => m.RegularDisplay) - _startCount, 0);
                        var mtext = string.Format("{0} {1}{2} {3}{4} {5}{6} {7}{8}{9}",
                            Properties.Resources.Duration,
                            min,
                            Properties.Resources.Min,
                            sec,
                            Properties.Resources.Sec,
                            Environment.NewLine,
                            Properties.Resources.MeasureCount,
                            new_count,
                            Environment.NewLine,
                            text);
                        if (!string.IsNullOrEmpty(_lastError))
                        {
                            mtext = mtext + Environment.NewLine + Properties.Resources.Error + ": " + _lastError;
                        }
                        _folder.ParentDevice.AppendMessage(mtext);
                        return;
                    }
                    // Reached only after disposal: instead of posting a message, the parent device
                    // is marked closed on its dispatcher thread.
                    _folder.ParentDevice.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _folder.ParentDevice.IsOpen = false;
                        }));
                }
                catch { }
            }
        }
        void Run()
        {
            try
            {
                var connection = _folder.ValdConnection;
                //Subtract last found date by safe interval due the device specific
                if (!_hasTime)
                {
                    // Set once on the first pass, like the config read below. If either call
                    // throws, its flag stays false and the next pass retries it.
                    _folder.ParentDevice.LastSeriesTime = SettingsManager.GetTime(_folder).Subtract(TimeSpan.FromSeconds(10));
                    _hasTime = true;
                }
                if (!_hasConfig)
                {                    
                    _folder.ReadConfig();
                    _hasConfig = true;
                }
                using (var master = connection.CreateModbusMaster())
                {
                    // MSG_Read is shown only when a new measurement is due; between triggers the
                    // wait message below is shown instead.
                    if ((DateTime.Now - _lastRead) > Properties.Settings.Default.SeriesSpan)
                    {
                        AppendMessage(Properties.Resources.MSG_Read);
                    }
                    //Wait device free
                    try
                    {
                        // Up to 10 readiness polls 100 ms apart. If the device is still busy the
                        // read goes ahead anyway, but a communication exception ends this pass
                        // quietly.
                        for (int i = 0; i < 10; i++)
                        {
                            if (IsReady(connection, master))
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }
                    catch { return; }
                }
                if (_isDisposed)
                {
                    return;
                }
                // Reads from LastSeriesTime to one day ahead, and a non-null result counts as new
                // data. NewData is raised from a separate task after 500 ms, so its handlers run
                // without blocking this loop.
                var readed = _folder.ReadRange(_folder.ParentDevice.LastSeriesTime, DateTime.Now.AddDays(1), 0).HasValue;
                //Wait if something written after the read
                Thread.Sleep(50);
                if (readed)
                {
                    System.Threading.Tasks.Task.Factory.StartNew(RaiseNewDataDelayed);
                }
                // Example: with SeriesSpan at, say, 30 s and the last SINGLE sent 12 s ago, the
                // pass ends with MSG_Wait after only the read above.
                if ((DateTime.Now - _lastRead) < Properties.Settings.Default.SeriesSpan)
                {
                    AppendMessage(Properties.Resources.MSG_Wait);
                    return;
                }
                //Single measure
                if (Single(connection))
                {
                    return;
                }
                AppendMessage(Properties.Resources.MSG_Measure);
                //Check response
                for (int i = 0; i < 10 && !_isDisposed; )
                {
                    try
                    {
                        using (var master = connection.CreateModbusMaster())
                        {
                            if (IsReady(connection, master))
                            {
                                // Once ready, device errors are fetched and joined into
                                // _lastError, or _lastError is cleared when the list is empty.
                                var errors = DeviceErrorManager.GetErrorMessage(master, connection.ModbusAddress, _folder.DeviceType);
                                if (errors.Any())
                                {
                                    _lastError = string.Join(Environment.NewLine, errors);
                                }
                                else
                                {
                                    _lastError = null;
                                }
                                break;
                            }
                        }
                    }
                    catch
                    {
                        if (++i >= 10)
                        {
                            throw;
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            catch
            {
                // Any failure clears the repeated message and reports a connection error unless
                // disposing; the loop calls Run again 100 ms later.
                _lastMessage = null;
                if (!_isDisposed)
                {
                    _folder.ParentDevice.AppendMessage(Properties.Resources.MSG_ConnectionError);
                }
            }
        }

        /// <summary>
        /// Waits up to 1 s for ready, continuing regardless, then announces the start and sends
        /// "SINGLE;". It records _lastRead so the next SeriesSpan interval counts from this
        /// trigger. Returns true to make Run stop the current pass.
        /// </summary>
        private bool Single(JalvaRel.IO.ConnectionSettings connection)
        {
            if (_isDisposed)
            {
                return true;
            }
            using (var master = connection.CreateModbusMaster())
            {
                try
                {
                    for (int i = 0; i < 10; i++)
                    {
                        if (IsReady(connection, master))
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    //Start reading
                    AppendMessage(Properties.Resources.MSG_Meas_start);
                    master.UserStrFunctionCode(connection.ModbusAddress, System.Text.Encoding.ASCII.GetBytes("SINGLE;"));
                    _lastRead = DateTime.Now;
                    return false;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// Sends "BUSY ?;" and counts the device as ready only if the uppercased ASCII reply
        /// contains "BUSY 0"; any other reply means busy, and communication errors propagate to the
        /// caller.
        /// </summary>
        private static bool IsReady(JalvaRel.IO.ConnectionSettings connection, Modbus.Device.ModbusMaster master)
        {
            var read = master.UserStrFunctionCode(connection.ModbusAddress, System.Text.Encoding.ASCII.GetBytes("BUSY ?;"));
            var busy = Encoding.ASCII.GetString(read.CustomDataArray.ToArray()).ToUpperInvariant();
            return busy.Contains("BUSY 0");
        }

        /// <summary>
        /// Raise new data event delayed
        /// </summary>
        private void RaiseNewDataDelayed()
        {
            Thread.Sleep(500);
            OnNewData();
        }

        public event DeviceErrorEventHandler DeviceError;
        DeviceErrorEventArgs OnDeviceError(IEnumerable<string> messages)
        {
            var e = new DeviceErrorEventArgs(messages);
            if (DeviceError != null)
            {
                DeviceError(this, e);
            }
            return e;
        }

        public event EventHandler NewData;
        void OnNewData()
        {
            if (NewData != null)
            {
                NewData(this, new EventArgs());
            }
        }

        /// <summary>
        /// Setting _isDisposed ends the loop, makes AppendMessage close the device instead of
        /// reporting, and makes Run and Single stop early. The aborts run on pool tasks, so Dispose
        /// returns at once.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _clock.Elapsed -= _clock_Elapsed;
                _isDisposed = true;
                _clock.Dispose();
                System.Threading.Tasks.Task.Factory.StartNew(AbortTimerThread);
                System.Threading.Tasks.Task.Factory.StartNew(AbortDeviceThread);
            }
            catch { }
        }

        /// <summary>
        /// After a 1 s grace period in which the loop can see the flag, the thread is aborted only
        /// if its state equals exactly Background, with no other state flag such as sleeping or
        /// stopped set.
        /// </summary>
        void AbortTimerThread()
        {
            try
            {
                Thread.Sleep(1000);
                if (_timerThread.ThreadState == ThreadState.Background)
                {
                    _timerThread.Abort();
                }                
            }
            catch { }
        }
        /// <summary>
        /// After 200 ms, asks the plugin's single-measurement handler to abort for this folder;
        /// skipped when no plugin was found.
        /// </summary>
        void AbortDeviceThread()
        {
            try
            {                
                if (_singleProcessor == null)
                {
                    return;
                }
                Thread.Sleep(200);
                _singleProcessor.Abort(_folder);
            }
            catch { }
        }
    }

    /// <summary>
    /// Event data carrying device error lines. OnDeviceError returns the args, so the raiser can
    /// read Exit after handlers have set it.
    /// </summary>
    public class DeviceErrorEventArgs : EventArgs
    {
        public DeviceErrorEventArgs(IEnumerable<string> messages)
        {
            // ToArray copies the messages into a new array, so later changes to the source
            // sequence do not affect Messages.
            this.Messages = messages.ToArray();
        }
        /// <summary>
        /// The error of a device read, as its message.
        /// </summary>
        public DeviceErrorEventArgs(Exception exception)
            : this(new[] { exception.Message })
        {
        }
        public bool Exit { get; set; }
        public string[] Messages { get; private set; }
    }
}
