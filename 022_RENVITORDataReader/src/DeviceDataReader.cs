/*
 * Owns the reader's runtime. Start applies the settings, loads plugin provider and converter
 * types, creates one ReaderDevice per configured device and starts a one-second timer. On each
 * tick SaveTimeCounter decides whether a polling slot has passed. If so, every device is saved on
 * the thread pool, at most four at once, and each device writes its dataset through FileService
 * and publishes it through CommunicationModule. Start can be called again: it first disposes the
 * previous communication module and devices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENVITOR.Data;
using RENVITOR.Data.Dataset;
using RENVITOR.Data.Utils;
using System.Timers;

namespace RENVITOR.DataReader
{
	public class DeviceDataReader : IDisposable
	{
		/// <summary>
		/// Ticks every 1000 ms, but a tick only checks the schedule, so the real save cadence comes
		/// from SaveTimeCounter.
		/// </summary>
		private Timer DatasetSaveTimer { get; } = new Timer(1000);
		public SaveTimeCounter SaveTimeCounter { get; private set; } = new SaveTimeCounter();
		public ConcurrentDictionary<string, ReaderDevice> Devices { get; } = new ConcurrentDictionary<string, ReaderDevice>();
		public Dictionary<string, Type> ProviderTypes { get; } = new Dictionary<string, Type>();
		public Dictionary<string, Type> ConverterTypes { get; } = new Dictionary<string, Type>();
		public DeviceDataReader()
		{
			DatasetSaveTimer.Elapsed += StartSaveDatasets;
		}

		public RENVITORLog Log { get; set; }

		private void InitDevice()
		{
			Task.Factory.StartNew(InitAsync);
		}
		private void InitAsync()
		{
			if (Devices.Count > 0)
			{
				Parallel.ForEach(Devices.Values, new ParallelOptions() { MaxDegreeOfParallelism = 4 }, (m) =>
				{
					InitOne(m);
				});
			}
		}


		private void  StartSaveDatasets(object sender, ElapsedEventArgs e)
		{
			// time is the scheduled slot, not the tick time, so every device stamps the same slot
			// value.
			if(SaveTimeCounter.IsTimeToSave(DateTime.Now, out DateTime time))
			{
				Task.Factory.StartNew(SaveAsync, time);
			}
		}

		private void SaveAsync(object state)
		{
			try
			{
				if (state is DateTime time)
				{
					Log?.Append($"Starting dataset saving...");
					if (Devices.Count > 0)
					{
						Parallel.ForEach(Devices.Values, new ParallelOptions() { MaxDegreeOfParallelism = 4 }, (m) =>
						{
							SaveOne(m, time);
						});
					}
				}
			}
			catch
			{

			}
		}

		private void SaveOne(ReaderDevice device, DateTime stopTime)
		{
			try
			{
				device.StartSave(stopTime);
			}
			catch (Exception ex)
			{
				ex.ErrorToLog(Log);
			}
		}

		private void InitOne(ReaderDevice device)
		{
			try
			{
				device.InitProvider();
			}
			catch (Exception ex)
			{
				ex.ErrorToLog(Log);
			}
		}

		public DeviceDataReaderSettings Settings { get; private set; }
		public FileService FileService { get; private set; }
		public VariableStorage VariableStorage { get; private set; }
		public CommunicationModule Communication { get; private set; }

		public void Start(DeviceDataReaderSettings settings, string datasetStoragePath)
		{
			// Settings must be assigned before Communication.Init, because Init reads the MQTT
			// section through this object.
			Settings = settings;
			Communication?.Dispose();
			ProviderTypes.Clear();
			ConverterTypes.Clear();
			DisposeDevices();
			Communication = new CommunicationModule(Log);
			Communication.Init(this);

			SaveTimeCounter = new SaveTimeCounter(settings.GeneralSettings.PollingInterval);
			FileService = new FileService(datasetStoragePath, Log)
			{
				MaxDatasetPerDevice = settings.GeneralSettings.MaxDeviceDatasets,
			};
			VariableStorage = new VariableStorage(datasetStoragePath, Log);

			// Types are keyed by full name, and Dictionary.Add throws if two plugins expose the
			// same one. Both maps must be filled before ReaderDevice.Init, which looks its types
			// up here.
			foreach (var type in PluginLoader.Current.LoadTypes(typeof(IDataConnection), System.IO.SearchOption.TopDirectoryOnly))
				ProviderTypes.Add(type.FullName, type);

			foreach (var type in PluginLoader.Current.LoadTypes(typeof(IWaveformConverter), System.IO.SearchOption.TopDirectoryOnly))
				ConverterTypes.Add(type.FullName, type);

			foreach (var device in settings.Devices)
			{
				var dev = new ReaderDevice(device, this);
				dev.Init();
				// If a device id repeats, TryAdd keeps the first device; the later one has already
				// been initialised but is not stored.
				Devices.TryAdd(device.Id, dev);
			}

			// Provider initialisation runs in the background, so the timer may fire before every
			// provider is ready.
			InitDevice();
			DatasetSaveTimer.Start();
			Log?.Append($"Server started.");
		}

		public void DisposeDevices()
		{
			foreach(var connection in Devices)
			{
				connection.Value.Dispose();
			}
			Devices.Clear();
		}

		public bool IsDisposed { get; private set; }

		public void Dispose()
		{
			IsDisposed = true;
			DatasetSaveTimer.Elapsed -= StartSaveDatasets;
			DatasetSaveTimer.Dispose();
			Communication?.Dispose();
			DisposeDevices();
		}
	}
}
