using JalvaRel.Data;
using JalvaRel.Data.CDMv2;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using netExtensionLib.Xml;
using Privilix.Portable.DataModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// Calibration of the VLF PD location on the cable: with a calibration pulse injected at the near
    /// end, the device's TDR traces of the selected channel hold the pulse and its reflection from the
    /// far end. From each trace: the velocity Vop = 2 * line length / delay of the reflection (the unit
    /// of the location's velocity factor) and the attenuation Att = reflected / injected amplitude in
    /// percent; both are averaged over the traces. The VLF window stores them when Save* is checked. Done keeps the
    /// traces analysed as a measurement of the device in the root directory, which the VLF window lists.
    /// </summary>
    public class VLFCalibrationWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private const double TriggerMv = 5000;
        private readonly IDeviceConnection _connection;
        private readonly int _selectedChannel;
        private readonly Action _sync;
        private readonly double _lineLength;
        private readonly string _rootDirectory;
        private readonly object _lock = new object();
        private readonly List<double[]> _traces = new List<double[]>();
        private double _dt;
        private double _vopSum;
        private double _attSum;
        private IMonitoringDataReader _reader;

        public VLFCalibrationWindowViewModel(IDeviceConnection connection, string rootDirectory, VLFOptions options, int selectedChannel, Action sync, double lineLength)
        {
            _connection = connection;
            _selectedChannel = selectedChannel;
            _sync = sync;
            _lineLength = lineLength;
            _rootDirectory = rootDirectory;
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
        /// The measurement Done saved (at SavedFileTime); null when none was saved.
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
                _traces.Add(trace);
                _dt = dt;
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
        /// VLF window keeps its own, else the traces analysed are saved (SavedFilePath).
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
            if (!revert)
            {
                SavedFilePath = await Task.Run(() => Save(SavedFileTime));
            }
        }

        /// <summary>
        /// Saves the traces analysed as a measurement of the device, &lt;ticks&gt;.ms in the root directory, in the form
        /// of the online TDR window's snapshot: header block 0 (CDMv2 stParameters: the channel on, with TDR blocks) and
        /// block 8 (stTDRParam, then each trace as SizeRFM 16-bit counts of Coeff mV), both packed. Returns its path;
        /// null when no trace was analysed or there is no root directory.
        /// </summary>
        private string Save(DateTime time)
        {
            double[][] traces;
            double dt;
            lock (_lock)
            {
                traces = _traces.ToArray();
                dt = _dt;
            }
            if (traces.Length == 0 || string.IsNullOrEmpty(_rootDirectory))
            {
                return null;
            }
            var parameters = new byte[Marshal.SizeOf(typeof(stParameters))].Deserialize<stParameters>();
            parameters.PDParameters.PDTableParam[_selectedChannel].On = 1;
            parameters.PDParameters.PDTableParam[_selectedChannel].TDRBlocks = 1;
            var tdr = new stTDRParam
            {
                NumChan = (ushort)(_selectedChannel + 1),
                SizeRFM = (ushort)traces.Max(t => t.Length),
                CountRFM = (ushort)traces.Length,
                dt = (float)(dt / 1e9),
                // The largest sample, in mV, is short.MaxValue counts.
                Coeff = (float)(traces.Max(t => t.Max(v => Math.Abs(v))) * 1000 / short.MaxValue)
            };
            var measurement = new DeviceMeasurement { Time = time, DeviceType = _connection.DeviceType };
            measurement.Blocks.Add(new DeviceMeasurement.Block { Type = 0, IsArchived = true, Data = DeviceMeasurement.Block.Compress(parameters.Serialize()) });
            using (var stream = new MemoryStream())
            {
                var header = tdr.Serialize();
                stream.Write(header, 0, header.Length);
                foreach (var trace in traces)
                {
                    var counts = trace.Select(v => (short)(v * 1000 / tdr.Coeff)).Concat(new short[tdr.SizeRFM - trace.Length]).ToArray();
                    var bytes = new byte[counts.Length * 2];
                    Buffer.BlockCopy(counts, 0, bytes, 0, bytes.Length);
                    stream.Write(bytes, 0, bytes.Length);
                }
                measurement.Blocks.Add(new DeviceMeasurement.Block { Type = 8, IsArchived = true, Data = DeviceMeasurement.Block.Compress(stream.ToArray()) });
            }
            var path = Path.Combine(_rootDirectory, measurement.GetFileName());
            measurement.FileSerializeAs(path);
            return path;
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
