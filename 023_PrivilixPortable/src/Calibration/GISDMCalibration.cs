/*
 * Runs PD calibration and reference measurements for the listed device types. Start builds a
 * DefaultMonitoringDataReader that makes its own Modbus masters and raises
 * DeviceCalibrationRecieved for each batch that has a ready channel; Stop and Dispose tear that
 * loop down. Update writes one channel's sensitivity into the device setup. BaseRfm stops the loop
 * and rewrites the setup so that only one channel records. It then fires a single measurement,
 * polls until the device is idle, and reads the blocks through Function73Reader. Its Result
 * handler leaves the result in _singleResult. The original setup bytes are written back at the
 * end.
 */
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR.Config;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using Privilix.Portable.DataModel;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Privilix.Portable.Calibration
{
    public class GISDMCalibration : IDevicePDCalibration, IDisposable
    {
        /// <summary>
        /// ASCII commands sent with the user string function; the busy reply is compared as an
        /// upper-cased substring.
        /// </summary>
        const string SINGLE_REQUEST = "SINGLE;";
        const string BUSY_REQUEST = "BUSY ?;";
        const string BUSY_RESPONSE = "BUSY 0";

        /// <summary>
        /// The running monitoring loop; it is null when stopped.
        /// </summary>
        private DefaultMonitoringDataReader _loop;
        /// <summary>
        /// One reader per instance; the constructor subscribes _reader_Result, so every Execute
        /// result lands in _singleResult.
        /// </summary>
        private Function73Reader _reader = new Function73Reader();

        public GISDMCalibration()
        {
            _reader.Result += _reader_Result;
        }

        public void Start(IDeviceConnection device, CalibrationStartInfo info)
        {
            // Up to three attempts. An existing loop is disposed first, which also drops a loop
            // whose Start failed. If all three fail, the last failed loop stays in _loop until the
            // next Stop.
            for (int i = 0; i < 3; i++)
            {
                if (_loop != null)
                {
                    this.Dispose();
                }

                if (Connect(device))
                {
                    return;
                }
            }
        }

        private bool Connect(IDeviceConnection device)
        {
            _loop = new DefaultMonitoringDataReader();
            // The loop gets a factory rather than a master, so it creates its own masters.
            _loop.Callback = device.ValdConnection.CreateModbusMaster;
            _loop.SlaveAddress = device.ValdConnection.ModbusAddress;
            _loop.NewDataObtained += _loop_NewDataObtained;
            return _loop.Start();
        }

        private void _loop_NewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            // Any exception here, including one thrown by an event subscriber, is swallowed so the
            // monitoring loop keeps running.
            try
            {
                var info = new DevicePDCalibrationInfo();
                // Batches in which no channel is ready raise no event.
                if (!e.Descriptor.Data.Any(d => { return d.IsReady; })) return;
                foreach (var ch in e.Descriptor.Data)
                {
                    var item = new DevicePDCalibration { IsReady = ch.IsReady, Count = ch.FilteredPulseCount, IsHf = !ch.IsUHF, IsEnabled = ch.IsEnabled, Channel = ch.Channel, Amplitude = ch.Q02()};
                    // Example: Amplitude 0.5 with Sens 2 gives AmplitudeNc 1.0.
                    item.AmplitudeNc = item.Amplitude * ch.Sens;
                    info.Items.Add(item);
                }

                this.OnDeviceCalibrationRecieved(info);
            }
            catch { }

        }

        public void Stop()
        {
            // No loop means nothing to stop, so repeated Stop or Dispose calls do nothing.
            if (_loop == null) return;
            try
            {
                _loop.Stop();
                _loop.Callback = null;
                _loop.NewDataObtained -= _loop_NewDataObtained;
                _loop.Dispose();

            }
            finally
            {
                // Cleared even if stopping throws; the exception still propagates.
                _loop = null;
            }

        }

        public void Update(IDeviceConnection device, DevicePDCalibrationInfo calibration)
        {
            // Only the first item is applied; its Channel indexes ChannelInfo directly, so an
            // index past the array throws.
            var channel = calibration.Items.FirstOrDefault();
            if (channel == null) return;

            String backConfig;
            var config = SettingsManager.ReadConfig(device, out backConfig);
            var v1Setup = config.Deserialize<stSetup>();
            v1Setup.PDSetupInfo.ChannelInfo[channel.Channel].ChannelSensitivity = (float)channel.Scale;

            //Recalc crc
            v1Setup.CalculateCrc();
            // The CRC is computed after the change and before serializing, so the written bytes
            // carry a matching checksum.
            config = v1Setup.Serialize<stSetup>();
            SettingsManager.WriteConfig(device, config);
        }

        public event DeviceCalibrationRecievedEventHandler DeviceCalibrationRecieved;
        protected virtual void OnDeviceCalibrationRecieved(DevicePDCalibrationInfo info)
        {
            this.DeviceCalibrationRecieved?.Invoke(this, new DeviceCalibrationRecievedEventArgs(info));
        }

        public void Dispose()
        {
            this.Stop();
        }

        public string[] DeviceType
        {
            get
            {
                // Device type names this calibrator accepts.
                return new[] { "PD61", "GIS-DM", "CDR", "MDR", "PDAnalyzer", "PDAnalyzer3", "TDMM3F" };
            }
        }

        /// <summary>
        /// Runtime mode with six channels.
        /// </summary>
        private CalibrationSettigs _settings = new CalibrationSettigs() { Mode = CalibrationMode.Runtime, ChannelCount = 6 };
        public CalibrationSettigs Settings => _settings;

        public RfmResult BaseRfm(RfmSettings settings, IDeviceConnection device)
        {
            var result = new RfmResult();
            this.Stop();
            // Gives the stopped loop time to release the connection before the setup is read.
            Thread.Sleep(500);

            String backConfig;
            // config holds the untouched setup bytes; the finally block writes them back whether
            // the measurement succeeds or throws.
            var config = SettingsManager.ReadConfig(device, out backConfig);
            try
            {
                var v1Setup = config.Deserialize<stSetup>();

                v1Setup.PDSetupInfo.SaveMode = 3;//режим записи каналов
                v1Setup.PDSetupInfo.ReadingSinPeriods = 5;//Запись сигнала (синусоидальных периодов)
                v1Setup.PDSetupInfo.PDSource[0] = 2;// ДАЧ
                v1Setup.PDSetupInfo.PDSource[1] = 2;// ДАЧ
                v1Setup.PDSetupInfo.PDIntervalTime = 1;
                v1Setup.PDSetupInfo.PDMaxWidth = 1;

                // Integer division, for example Lenght 2505 gives 250 signal points.
                v1Setup.PDSetupInfo.SignalPoints = (uint)(settings.Lenght / 10);

                // Only the channel at settings.Channel is switched on; a Channel outside the array
                // leaves every channel off.
                for (int i = 0; i < v1Setup.PDSetupInfo.ChannelInfo.Length; i++)
                {
                    if (settings.Channel == i)
                        v1Setup.PDSetupInfo.ChannelInfo[i].On = 1;
                    else
                        v1Setup.PDSetupInfo.ChannelInfo[i].On = 0;

                }

                //Recalc crc
                v1Setup.CalculateCrc();
                SettingsManager.WriteConfig(device, v1Setup.Serialize<stSetup>());

                ReadMeasure(device);

                // _singleResult stays null if the reader raised no result during ReadMeasure, and
                // then Measurement stays null.
                if (_singleResult != null)
                {
                    // Only block-type results are copied; any other result type leaves Measurement
                    // null.
                    var dd = _singleResult.Result as Function73ResultBlocks;
                    if (dd != null)
                    {
                        result.Measurement = new DeviceMeasurement { Time = dd.Time };

                        foreach (var bl in dd.Blocks)
                        {
                            result.Measurement.Blocks.Add(new DeviceMeasurement.Block { Data = bl.Data, Type = bl.Type, IsArchived = bl.Archived });
                        }

                    }

                }


                return result;
            }
            finally
            {
                // Cleared so that a later call cannot pick up this call's result.
                _singleResult = null;
                SettingsManager.WriteConfig(device, config);
            }

        }


        private JalvaRel.IO.Core.ReaderResultEventArgs _singleResult;
        private void _reader_Result(object sender, JalvaRel.IO.Core.ReaderResultEventArgs e)
        {
            _singleResult = e;
        }


        /// <summary>
        /// Starting a measurement and fetching it are separate steps: SINGLE starts it, BUSY ? is
        /// polled until idle, then function 73 reads the measurement.
        /// </summary>
        private void ReadMeasure(IDeviceConnection device)
        {
            var connection = device.ValdConnection;
            DateTime startTime = DateTime.MinValue;
            using (var master = connection.CreateModbusMaster())
            {
                // startTime is set 5 seconds before the device clock, so the read after SINGLE
                // reaches back past the moment the command was sent.
                startTime = SettingsManager.GetTime(master, device).Subtract(TimeSpan.FromSeconds(5));
                master.UserStrFunctionCode(connection.ModbusAddress, Encoding.ASCII.GetBytes(SINGLE_REQUEST));//start single
            }

            // Up to 32 polls one second apart, each with a fresh master; the loop ends early only
            // once the read has been made.
            for (int area = 0; area < 32; area++)
            {
                try
                {
                    Thread.Sleep(1000);
                    using (var master = connection.CreateModbusMaster())
                    {
                        var busy = master.UserStrFunctionCode(connection.ModbusAddress, Encoding.ASCII.GetBytes(BUSY_REQUEST));//check busy
                        // An idle reply first checks device errors; the exception thrown for
                        // errors is caught by the empty catch below, so polling continues.
                        if (Encoding.ASCII.GetString(busy.CustomDataArray.ToArray()).ToUpperInvariant().Contains(BUSY_RESPONSE))
                        {
                            var errors = DeviceErrorManager.GetErrorMessage(master, connection.ModbusAddress, device.DeviceType);
                            if (errors.Any())
                            {
                                throw new Exception(String.Join(" ,", errors));
                            }

                            Thread.Sleep(1000);
                            // BaseRfm inspects _singleResult only after this method returns, so it
                            // sees only a result raised before then.
                            _reader.Execute(connection.ModbusAddress, new F73ExecutionCondition { ReadSignalCase = ReadSignalCase.UndistributedMeasurements, Command73 = 4, From = startTime }, master);
                            break;
                        }

                    }
                }
                catch { }

            }
        }




        public DevicePDCalibrationInfo LoadConfiguration(Modbus.Device.ModbusMaster master, IDeviceConnection connection)
        {
            // Returns an empty info without touching the device or master.
            return new DevicePDCalibrationInfo();
        }
    }



    /// <summary>
    /// Settings returned by the calibrator; ChannelCount starts at 6 unless set.
    /// </summary>
    public class CalibrationSettigs
    {
        private CalibrationMode _mode;
        public CalibrationMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }
        public uint ChannelCount
        {
            get { return _channelCount; }
            set
            {
                _channelCount = value;
            }
        }

        uint _channelCount = 6;
    }

    /// <summary>
    /// Start accepts this object but does not read it.
    /// </summary>
    public class CalibrationStartInfo
    {
        public uint Channel { get; set; }
        public double Charge { get; set; }
        public double Freq { get; set; }
    }

    public class DeviceCalibrationRecievedEventArgs : EventArgs
    {
        public DeviceCalibrationRecievedEventArgs(DevicePDCalibrationInfo info)
        {
            this.Info = info;
        }

        public DevicePDCalibrationInfo Info { get; private set; }
    }


    /// <summary>
    /// Channel is the index of the only channel enabled for recording; Lenght is divided by 10 to
    /// give SignalPoints.
    /// </summary>
    public class RfmSettings
    {
        public int Channel { get; set; }
        public int Lenght { get; set; }
    }

    public class RfmResult
    {
        public DeviceMeasurement Measurement { get; set; }
    }
}
