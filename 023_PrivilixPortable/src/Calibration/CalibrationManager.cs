/*
 * Finds and runs partial-discharge calibration for several device families over Modbus. A static
 * manager loads every IDevicePDCalibration plugin once and picks one by device-type string. Each
 * implementation reads the device configuration block, turns it into per-channel calibration info,
 * and writes edited sensitivities back. Start runs a one-channel calibration on a worker task: it
 * sends a text command, polls progress, checks device errors, then re-reads the configuration for
 * the new sensitivity. Each step raises DeviceCalibrationRecieved with a single-item info.
 */
using JalvaRel.Data;
using static JalvaRel.Data.Extensions;
using Privilix.Portable.DataModel;
using Modbus.Device;
using TORROZO.Conversion.Zaltadex;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Privilix.Portable.Calibration
{
    /// <summary>
    /// Pulse count and Ncls settings with change notification; defaults are 300 and 25. Setters
    /// raise PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public class CalibrationGeneratorInfo : System.ComponentModel.INotifyPropertyChanged
    {
		public int PulseCount
		{
			get { return _pulseCount; }
			set { _pulseCount = value; OnPropertyChanged("PulseCount"); }
		}

		public double Ncls
		{
			get { return _ncls; }
			set { _ncls = value; OnPropertyChanged("Ncls"); }
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }

		private int _pulseCount = 300;
		private double _ncls = 25;

	}
    public static class CalibrationManager
    {
        /// <summary>
        /// Filled once, when the static class is first touched; Init runs before Load or
        /// GetCalibrationModule can read it.
        /// </summary>
        static IDevicePDCalibration[] items = Init();

        static private IDevicePDCalibration[] Init()
        {
			try
			{
				// Activates every IDevicePDCalibration implementation found in the top directory
				// only; subfolders are not searched.
				return netExtensionLib.Plugin.PluginLoader.Current.ActivaleAll<IDevicePDCalibration>(System.IO.SearchOption.TopDirectoryOnly).ToArray();
			}
			catch
			{
				// Any loader failure leaves an empty array, so later lookups return false or null
				// instead of throwing.
				return new IDevicePDCalibration[0];
			}
		}

        public static Boolean Load()
        {
            // True only when at least one calibration module was activated.
            return items.Length > 0;
        }

        public static IDevicePDCalibration GetCalibrationModule(string deviceType)
        {
            // Matches an exact element of a module's DeviceType array, so "CDM-30" finds
            // CDM30Calibration but "CDM" finds nothing. Returns null when no module matches; if
            // several match, the first in loader order wins.
            return items.FirstOrDefault(i => i.DeviceType.Contains(deviceType));
        }
    }

    public class IDR10Calibration : IDevicePDCalibration
    {
        #region Protected fields
        protected CalibrationSettigs _settings;
		private System.Globalization.CultureInfo _culture;


		#endregion
		#region Public fields
		/// <summary>
		/// Returns a fresh array on each call; element 0 is also the key used to find the device
		/// plugin in StartAsync.
		/// </summary>
		public virtual string[] DeviceType => new string[] { "IDR-10" };

        public virtual CalibrationSettigs Settings
        {
            get
            {
                // Created lazily on first read and then reused, so changes made to the returned
                // object persist for this instance.
                if (_settings == null)
                {
                    _settings = new CalibrationSettigs()
                    {
                        ChannelCount = 3,
                        Mode = CalibrationMode.OneByOne
                    };
                }
                return _settings;
            }
        }
        #endregion
        #region Public events
        public event DeviceCalibrationRecievedEventHandler DeviceCalibrationRecieved;
        protected virtual void OnDeviceCalibrationRecieved(DevicePDCalibrationInfo info)
        {
            DeviceCalibrationRecieved?.Invoke(this, new DeviceCalibrationRecievedEventArgs(info));
        }
        /// <summary>
        /// Wraps one channel's status in a new single-item info and raises the event. Because
        /// StartAsync calls it, handlers run on the worker task's thread, not the caller's.
        /// </summary>
        protected virtual void OnOneChannelProgress(double progress, bool isDone, Exception exc, uint channel, double sens = double.NaN)
        {
            var pds = new DevicePDCalibration()
            {
                Sens = sens,
                Channel = channel,
                Progress = progress,
                IsReady = isDone,
                Exception = exc,
            };
            var info = new DevicePDCalibrationInfo();
            info.Items.Add(pds);
            OnDeviceCalibrationRecieved(info);
        }
        #endregion
        #region Public methods
        public RfmResult BaseRfm(RfmSettings settings, JalvaRel.IO.IDeviceConnection device)
        {
            throw new NotImplementedException();
        }
		protected virtual byte[] LoadConfig(JalvaRel.IO.IDeviceConnection connection)
		{
			// Opens a Modbus master only for this read and disposes it afterwards; the
			// two-argument overload reuses one the caller already holds.
			using (var master = connection.ValdConnection.CreateModbusMaster())
			{
				return LoadConfig(master, connection);
			}
		}
		protected virtual byte[] LoadConfig(ModbusMaster master, JalvaRel.IO.IDeviceConnection connection)
		{
			// Reads four holding registers starting at address 32000. The block is read only when
			// exactly four values come back and the first equals 1; otherwise the result is null.
			// The same four values are passed on to the complex read.
			var vals = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 32000, 4);
			if (vals.Length != 4) return null;
			if (vals[0] == 1)
			{
				return JalvaRel.IO.F73.Function73Reader.ReadComplexConfig(connection.ValdConnection.ModbusAddress, master, new Modbus.Custom.F73Data(1, 0, 0, 0, new byte[0]), vals, null);
			}
			return null;
		}
		public virtual DevicePDCalibrationInfo LoadConfiguration(ModbusMaster master, JalvaRel.IO.IDeviceConnection connection)
        {
			var info = new DevicePDCalibrationInfo();
			var data = LoadConfig(master, connection);
			if (data == null) return info;
			// The raw block is mapped onto the IDR setup structure; ChannelInfo and PDCalibration
			// are indexed directly by channel number up to ChannelCount.
			var setup = data.Deserialize<JalvaRel.Data.IDR.stSetup>();
			var enc = Encoding.GetEncoding(1251);
			for (int i = 0; i < Settings.ChannelCount; i++)
			{
				var pd = new DevicePDCalibration()
				{
					Channel = (uint)i,
					IsEnabled = setup.PDSetupInfo.ChannelInfo[i].On > 0,
					Sens = setup.PDSetupInfo.ChannelInfo[i].ChannelSensitivity,
				};
				// Tests bit i of channel i's own status; for channel 2 the status must have the
				// value-4 bit set.
				pd.Info.WasCalibrated = ((setup.Calibration.PDCalibration[i].Status & (1 << i)) > 0);
				info.Items.Add(pd);
			}
			return info;
		}
		
        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            //nothing to dispose
        }


		/// <summary>
		/// Starts calibration with specified info
		/// </summary>
		/// <param name="device">Device</param>
		/// <param name="info">Info</param>
		public void Start(JalvaRel.IO.IDeviceConnection device, CalibrationStartInfo info)
        {
            // Captured on the calling thread so the worker task can apply the same culture.
            _culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Tasks.Task.Factory.StartNew(StartAsync, new Tuple<JalvaRel.IO.IDeviceConnection, CalibrationStartInfo>(device, info));
        }
        private void StartAsync(object state)
        {
            var tuple = state as Tuple<JalvaRel.IO.IDeviceConnection, CalibrationStartInfo>;
            if (tuple == null) return;
            try
            {
                // Task threads do not inherit the caller's culture, so both culture and UI culture
                // are set before any work.
                System.Threading.Thread.CurrentThread.CurrentCulture = _culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = _culture;

                var mpHandler = DeviceBrowserManager.GetPlugin(DeviceType[0]).GetSingleProgressHandler();

                // The command numbers channels from 1 and sends charge and frequency times ten as
                // integers. For channel 0, charge 2.5 and frequency 50, it sends "PDCALIBRATION 1
                // 25 500;". Convert.ToInt32 rounds to the nearest integer rather than truncating.
                using (var master = tuple.Item1.ValdConnection.CreateModbusMaster())
                {
                    //## старт
                    master.UserStrFunctionCode(tuple.Item1.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(String.Format("PDCALIBRATION {0} {1} {2};", tuple.Item2.Channel + 1, Convert.ToInt32(tuple.Item2.Charge * 10), Convert.ToInt32(tuple.Item2.Freq * 10))));
                    OnOneChannelProgress(0, false, null, tuple.Item2.Channel);
                    System.Threading.Thread.Sleep(1000);
                    //## ждем
                    for (int i = 0; i < 300; i++)
                    {
						// Polls up to 300 times, one second apart, so a run waits roughly five
						// minutes at most. Poll failures are swallowed and retried. A timeout
						// falls through to the error check exactly like a finished run.
						try
						{
							var mpInfo = mpHandler.GetProgressInfo(tuple.Item1, master);
							if (mpInfo.IsDone)
							{
								break;
							}
							else
							{
								OnOneChannelProgress(mpInfo.Progress, false, null, tuple.Item2.Channel);
								System.Threading.Thread.Sleep(1000);
							}
						}
						catch
						{
							System.Threading.Thread.Sleep(1000);
						}                       
                    }
                    //## ошибки
                    var msg = DeviceErrorManager.GetErrorMessage(master, tuple.Item1.ValdConnection.ModbusAddress, tuple.Item1.DeviceType);
                    // Any error text reported by the device ends the run with progress 100, not
                    // ready, and the joined messages as one exception.
                    if (msg.Any())
                    {
                        OnOneChannelProgress(100, false, new Exception(String.Join(Environment.NewLine, msg)), tuple.Item2.Channel);
                    }
                    else
                    {
						//## читаем результат с устройства
						var cal = LoadConfiguration(master, tuple.Item1);
						// NaN stays when the re-read configuration has no item for this channel,
						// for example when LoadConfig returned null and the info is empty.
						var val = double.NaN;
						var item = cal.Items.FirstOrDefault(i => i.Channel == tuple.Item2.Channel);
						if (item != null)
						{
							val = item.Sens;
						}
						OnOneChannelProgress(100, true, null, tuple.Item2.Channel, val);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure outside the polling loop, including connection or plugin lookup
                // errors, is reported as progress 0 with the exception.
                OnOneChannelProgress(0, false, exc, tuple.Item2.Channel);
            }
        }
        /// <summary>
        /// Stops calibration
        /// </summary>
        public void Stop()
        {
        }
		/// <summary>
		/// Updates device with specified calibration settings
		/// </summary>
		/// <param name="device">Device</param>
		/// <param name="calibration">Calibration</param>
		public virtual void Update(JalvaRel.IO.IDeviceConnection device, DevicePDCalibrationInfo calibration)
        {
			var data = LoadConfig(device);
            if (data == null) return;
			// Only sensitivities are replaced; every other field of the device's current setup is
			// written back unchanged.
			var setup = data.Deserialize<JalvaRel.Data.IDR.stSetup>();
			for (int i = 0; i < Settings.ChannelCount; i++)
			{
				// Channels missing from the supplied info keep the values already on the device,
				// and items with channel numbers at or above ChannelCount are ignored.
				var pd = calibration.Items.FirstOrDefault(j => j.Channel == i);
				if (pd != null)
				{
					// Narrowed to float to fit the setup structure, so tiny differences in the
					// double value may be lost.
					setup.PDSetupInfo.ChannelInfo[i].ChannelSensitivity = (float)pd.Sens;
				}
			}
			// The whole setup block is serialized and written back in one call. Nothing is written
			// when the initial read returned null.
			SettingsManager.WriteConfig(device, setup.Serialize());
		}
		#endregion
	}

    /// <summary>
    /// Calibration for the 45-channel CDM family. It shares its flow with the IDR module but uses
    /// the CDM45 setup layout and its own calibrated-status and name rules.
    /// </summary>
    public class CDMCalibration : IDevicePDCalibration
	{
		#region Protected fields
		protected CalibrationSettigs _settings;
		private System.Globalization.CultureInfo _culture;
		#endregion
		#region Public fields
		public virtual string[] DeviceType => new string[] { "CDM-45" };

        /// <summary>
        /// Cuts text at the first NUL after stripping leading and trailing NULs: "A\0B\0\0" gives
        /// "A", and "\0\0" or "" gives an empty string.
        /// </summary>
        public static string FromZeroTerminated(string text)
        {
            text = text.Trim('\0');
            var items = text.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length > 0) return items[0];
            return string.Empty;
        }

        public virtual CalibrationSettigs Settings
		{
			get
			{
				if (_settings == null)
				{
					_settings = new CalibrationSettigs()
					{
						ChannelCount = 45,
						Mode = CalibrationMode.OneByOne
					};
				}
				return _settings;
			}
		}
		#endregion
		#region Public events
		public event DeviceCalibrationRecievedEventHandler DeviceCalibrationRecieved;
		protected virtual void OnDeviceCalibrationRecieved(DevicePDCalibrationInfo info)
		{
			DeviceCalibrationRecieved?.Invoke(this, new DeviceCalibrationRecievedEventArgs(info));
		}
		protected virtual void OnOneChannelProgress(double progress, bool isDone, Exception exc, uint channel, double sens = double.NaN)
		{
			var pds = new DevicePDCalibration()
			{
				Sens = sens,
				Channel = channel,
				Progress = progress,
				IsReady = isDone,
				Exception = exc,
			};
			var info = new DevicePDCalibrationInfo();
			info.Items.Add(pds);
			OnDeviceCalibrationRecieved(info);
		}
		#endregion
		#region Public methods
		public RfmResult BaseRfm(RfmSettings settings, JalvaRel.IO.IDeviceConnection device)
		{
			throw new NotImplementedException();
		}
		protected virtual byte[] LoadConfig(JalvaRel.IO.IDeviceConnection connection)
		{
			using (var master = connection.ValdConnection.CreateModbusMaster())
			{
				return LoadConfig(master, connection);
			}
		}
		protected virtual byte[] LoadConfig(ModbusMaster master, JalvaRel.IO.IDeviceConnection connection)
		{
			 var vals = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 32000, 4);
			if (vals.Length != 4) return null;
            if (vals[0] == 1)
            {
                return JalvaRel.IO.F73.Function73Reader.ReadComplexConfig(connection.ValdConnection.ModbusAddress, master, new Modbus.Custom.F73Data(1, 0, 0, 0, new byte[0]), vals, null);
             }
			return null;
		}
		public virtual DevicePDCalibrationInfo LoadConfiguration(ModbusMaster master, JalvaRel.IO.IDeviceConnection connection)
		{
			var info = new DevicePDCalibrationInfo();
			var data = LoadConfig(master,connection);
			if (data == null) return info;
			var setup = data.Deserialize<JalvaRel.Data.CDM45.stSetup>();
			var enc = Encoding.GetEncoding(1251);
			for (int i = 0; i < Settings.ChannelCount; i++)
			{
				var pd = new DevicePDCalibration()
				{
					Channel = (uint)i,
					IsEnabled = setup.PDSetupInfo.ChannelInfo[i].On > 0,
					Sens = setup.PDSetupInfo.ChannelInfo[i].ChannelSensitivity,
				};

                // Here a channel counts as calibrated only when its status equals exactly 1.
                pd.Info.WasCalibrated = setup.PDCalibration[i].Status == 1;

				info.Items.Add(pd);

				// SchemeElement is one-based and 0 means no linked element: a value of 3 reads
				// Elements[2]. The cable name is decoded with code page 1251 and cut at its first
				// NUL.
				if (setup.PDSetupInfo.ChannelInfo[i].SchemeElement != 0)
				{
					pd.Info.Name = FromZeroTerminated(enc.GetString(setup.Scheme.Elements[setup.PDSetupInfo.ChannelInfo[i].SchemeElement - 1].cablename));
				}
			}
			return info;
		}

		/// <summary>
		/// Dispose method
		/// </summary>
		public void Dispose()
		{
			//nothing to dispose
		}


		/// <summary>
		/// Starts calibration with specified info
		/// </summary>
		/// <param name="device">Device</param>
		/// <param name="info">Info</param>
		public void Start(JalvaRel.IO.IDeviceConnection device, CalibrationStartInfo info)
		{
			_culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			System.Threading.Tasks.Task.Factory.StartNew(StartAsync, new Tuple<JalvaRel.IO.IDeviceConnection, CalibrationStartInfo>(device, info));
		}
		private void StartAsync(object state)
		{
			var tuple = state as Tuple<JalvaRel.IO.IDeviceConnection, CalibrationStartInfo>;
			if (tuple == null) return;
			try
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = _culture;
				System.Threading.Thread.CurrentThread.CurrentUICulture = _culture;

				var mpHandler = DeviceBrowserManager.GetPlugin(DeviceType[0]).GetSingleProgressHandler();

				// For this family the third command field is always 0, so a frequency in the start
				// info is not sent. The error query also passes an extra argument of 2.
				using (var master = tuple.Item1.ValdConnection.CreateModbusMaster())
				{
					//## старт
					master.UserStrFunctionCode(tuple.Item1.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(String.Format("PDCALIBRATION {0} {1} 0;", tuple.Item2.Channel + 1, Convert.ToInt32(tuple.Item2.Charge * 10))));
					OnOneChannelProgress(0, false, null, tuple.Item2.Channel);
					System.Threading.Thread.Sleep(1000);
					//## ждем
					for (int i = 0; i < 300; i++)
					{
						try
						{
							var mpInfo = mpHandler.GetProgressInfo(tuple.Item1, master);
							if (mpInfo.IsDone)
							{
								break;
							}
							else
							{
								OnOneChannelProgress(mpInfo.Progress, false, null, tuple.Item2.Channel);
								System.Threading.Thread.Sleep(1000);
							}
						}
						catch
						{
							System.Threading.Thread.Sleep(1000);
						}
					}
					//## ошибки
					var msg = DeviceErrorManager.GetErrorMessage(master, tuple.Item1.ValdConnection.ModbusAddress, tuple.Item1.DeviceType, 2);
					if (msg.Any())
					{
						OnOneChannelProgress(100, false, new Exception(String.Join(Environment.NewLine, msg)), tuple.Item2.Channel);
					}
					else
					{
						//## читаем результат с устройства
						var cal = LoadConfiguration(master, tuple.Item1);
						var val = double.NaN;
						var item = cal.Items.FirstOrDefault(i => i.Channel == tuple.Item2.Channel);
						if (item != null)
						{
							val = item.Sens;
						}
						OnOneChannelProgress(100, true, null, tuple.Item2.Channel, val);
					}
				}
			}
			catch (Exception exc)
			{
				OnOneChannelProgress(0, false, exc, tuple.Item2.Channel);
			}
		}
		/// <summary>
		/// Stops calibration
		/// </summary>
		public void Stop()
		{
		}
		/// <summary>
		/// Updates device with specified calibration settings
		/// </summary>
		/// <param name="device">Device</param>
		/// <param name="calibration">Calibration</param>
		public virtual void Update(JalvaRel.IO.IDeviceConnection device, DevicePDCalibrationInfo calibration)
		{
			var data = LoadConfig(device);
			if (data == null) return;
			var setup = data.Deserialize<JalvaRel.Data.CDM45.stSetup>();
			// Same merge rule as the IDR update: only channels present in the supplied info get
			// their sensitivity replaced.
			for (int i = 0; i < Settings.ChannelCount; i++)
			{
				var pd = calibration.Items.FirstOrDefault(j => j.Channel == i);
				if (pd != null)
				{
					setup.PDSetupInfo.ChannelInfo[i].ChannelSensitivity = (float)pd.Sens;
				}
			}
			SettingsManager.WriteConfig(device, setup.Serialize());
		}
		#endregion
	}

    /// <summary>
    /// Reuses the CDM command and polling flow with 30 channels. It overrides only the parts that
    /// depend on the CDM30 setup layout.
    /// </summary>
    public class CDM30Calibration : CDMCalibration
	{
        public override string[] DeviceType => new string[] { "CDM-30" };

        public override CalibrationSettigs Settings
        {
            get
            {
                // Shares the inherited _settings field, so only the most derived Settings override
                // creates it.
                if (_settings == null)
                {
                    _settings = new CalibrationSettigs()
                    {
                        ChannelCount = 30,
                        Mode = CalibrationMode.OneByOne
                    };
                }
                return _settings;
            }
        }

        public override DevicePDCalibrationInfo LoadConfiguration(ModbusMaster master, JalvaRel.IO.IDeviceConnection connection)
        {
            var info = new DevicePDCalibrationInfo();
            var data = LoadConfig(master, connection);
            if (data == null) return info;
            // Same channel mapping as the CDM-45 version, but over the CDM30 structure layout.
            var setup = data.Deserialize<JalvaRel.Data.CDM30.stSetup>();
            var enc = Encoding.GetEncoding(1251);
            for (int i = 0; i < Settings.ChannelCount; i++)
            {
                var pd = new DevicePDCalibration()
                {
                    Channel = (uint)i,
                    IsEnabled = setup.PDSetupInfo.ChannelInfo[i].On > 0,
                    Sens = setup.PDSetupInfo.ChannelInfo[i].ChannelSensitivity,
                };

                pd.Info.WasCalibrated = setup.PDCalibration[i].Status == 1;

                info.Items.Add(pd);

                if (setup.PDSetupInfo.ChannelInfo[i].SchemeElement != 0)
                {
                    pd.Info.Name = FromZeroTerminated(enc.GetString(setup.Scheme.Elements[setup.PDSetupInfo.ChannelInfo[i].SchemeElement - 1].cablename));
                }
            }
            return info;
        }

        public override void Update(JalvaRel.IO.IDeviceConnection device, DevicePDCalibrationInfo calibration)
        {
            var data = LoadConfig(device);
            if (data == null) return;
            var setup = data.Deserialize<JalvaRel.Data.CDM30.stSetup>();
            for (int i = 0; i < Settings.ChannelCount; i++)
            {
                var pd = calibration.Items.FirstOrDefault(j => j.Channel == i);
                if (pd != null)
                {
                    setup.PDSetupInfo.ChannelInfo[i].ChannelSensitivity = (float)pd.Sens;
                }
            }
            SettingsManager.WriteConfig(device, setup.Serialize());
        }
    }

    /// <summary>
    /// 15-channel variant that reads and writes through the CDM30 setup layout; only the device
    /// type and channel count change.
    /// </summary>
    public class CDM15Calibration : CDM30Calibration
    {
        public override string[] DeviceType => new string[] { "CDM-15" };

        public override CalibrationSettigs Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new CalibrationSettigs()
                    {
                        ChannelCount = 15,
                        Mode = CalibrationMode.OneByOne
                    };
                }
                return _settings;
            }
        }
    }
}
