using JalvaRel.IO;
using JalvaRel.IO.F73;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// Calibration of the VLF PD location on the cable: with a calibration pulse injected at the near
    /// end, the device's TDR traces of the selected channel hold the pulse and its reflection from the
    /// far end. From each trace: the velocity Vop = 2 * line length / delay of the reflection (the unit
    /// of the location's velocity factor) and the attenuation Att = reflected / injected amplitude in
    /// percent; both are averaged over the traces. The VLF window stores them when Save* is checked.
    /// </summary>
    public class VLFCalibrationWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private const double TriggerMv = 5000;
        private readonly IDeviceConnection _connection;
        private readonly int _selectedChannel;
        private readonly Action _sync;
        private readonly double _lineLength;
        private readonly object _lock = new object();
        private double _vopSum;
        private double _attSum;
        private IMonitoringDataReader _reader;

        public VLFCalibrationWindowViewModel(IDeviceConnection connection, string rootDirectory, VLFOptions options, int selectedChannel, Action sync, double lineLength)
        {
            _connection = connection;
            _selectedChannel = selectedChannel;
            _sync = sync;
            _lineLength = lineLength;
            Att = options?.AttenuationFactorPercent ?? double.NaN;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public double Vop { get; private set; } = double.NaN;

        public double Att { get; private set; }

        public bool SaveVop { get; set; } = true;

        public bool SaveAtt { get; set; } = true;

        /// <summary>
        /// Traces analysed so far.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// The calibration keeps no measurement file of its own: null (the VLF window then lists none).
        /// </summary>
        public string SavedFilePath { get; private set; }

        public DateTime SavedFileTime { get; private set; }

        /// <summary>
        /// Starts the device's online reader on the selected channel with TDR traces on.
        /// </summary>
        public async Task Start()
        {
            var reader = MonitoringDataReaderPlugins.GetMonitorDataReader(_connection.DeviceType);
            if (reader is Cdm6153045OnlineReader cdm)
            {
                cdm.FrequencyTableAvailable = false;
                cdm.IsVLF = true;
            }
            reader.SlaveAddress = _connection.ValdConnection.ModbusAddress;
            reader.SelectedChannel = _selectedChannel;
            reader.Callback = () => _connection.ValdConnection.CreateModbusMasterDelay(1000);
            reader.NewTdr += Reader_NewTdr;
            _reader = reader;
            await Task.Run(() => reader.Start());
            if (reader.TdrControl != null)
            {
                reader.TdrControl.ReadTdr = true;
                reader.TdrControl.Areas[0] = VLFWindowViewModel.GetTdrAreaMv(TriggerMv, 6000, true);
                reader.TdrControl.Areas[1] = VLFWindowViewModel.GetTdrAreaMv(TriggerMv, 6000, false);
            }
        }

        private void Reader_NewTdr(object sender, MonitorDataObtainedEventArgs e)
        {
            if (e.Descriptor.Tdr == null)
            {
                return;
            }
            foreach (var item in e.Descriptor.Tdr.Items)
            {
                Analyse(item.TDR, item.Owner.Dt);
            }
            _sync?.Invoke();
        }

        /// <summary>
        /// The injected pulse is the strongest sample; the reflection is the strongest one after the
        /// pulse has fallen below half its height.
        /// </summary>
        private void Analyse(double[] trace, double dt)
        {
            if (trace == null || trace.Length < 3 || dt <= 0)
            {
                return;
            }
            var first = Enumerable.Range(0, trace.Length).OrderByDescending(i => Math.Abs(trace[i])).First();
            var tail = first;
            while (tail < trace.Length && Math.Abs(trace[tail]) > Math.Abs(trace[first]) / 2)
            {
                tail++;
            }
            if (tail >= trace.Length - 1)
            {
                return;
            }
            var second = Enumerable.Range(tail, trace.Length - tail).OrderByDescending(i => Math.Abs(trace[i])).First();
            if (trace[first] == 0 || second == first)
            {
                return;
            }
            lock (_lock)
            {
                _vopSum += 2 * _lineLength / ((second - first) * dt);
                _attSum += Math.Abs(trace[second] / trace[first]) * 100;
                Count++;
                Vop = _vopSum / Count;
                Att = _attSum / Count;
            }
        }

        /// <summary>
        /// Shows the values of the traces analysed so far (on the UI thread).
        /// </summary>
        public void Sync()
        {
            OnPropertyChanged(nameof(Vop));
            OnPropertyChanged(nameof(Att));
            OnPropertyChanged(nameof(Count));
        }

        /// <summary>
        /// Ends the calibration: the reader stops; with revert the measured values are dropped, so the
        /// VLF window keeps its own.
        /// </summary>
        public async Task Apply(bool revert)
        {
            var reader = _reader;
            _reader = null;
            if (reader != null)
            {
                reader.NewTdr -= Reader_NewTdr;
                await Task.Run(() => reader.Dispose());
            }
            if (revert)
            {
                SaveVop = false;
                SaveAtt = false;
            }
            SavedFileTime = DateTime.Now;
        }

        public void Dispose()
        {
            _reader?.Dispose();
            _reader = null;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
