/*
 * Binds one configured device to its plugin provider and converter, and runs a single save cycle
 * on request. Init creates the types by name from DeviceDataReader's plugin maps, and InitProvider
 * hands the provider its context. StartSave reads waveforms, converts them to a dataset, stores it
 * and publishes it over MQTT.
 */
using RENVITOR.Data;
using System;
using System.Text;

namespace RENVITOR.DataReader
{
	public class ReaderDevice : IDisposable
	{
		public ReaderDevice(DeviceInfo deviceInfo, DeviceDataReader server)
		{
			DeviceInfo = deviceInfo;
			Server = server;
		}

		IDataConnection Provider { get; set; }
		IWaveformConverter Converter { get; set; }

		public DeviceInfo DeviceInfo { get; private set; }

		DeviceDataReader Server { get; set; }

		public void Init()
		{
			try
			{
				if (!string.IsNullOrEmpty(DeviceInfo.ProviderTypeName))
				{
					// An unknown type name leaves Provider or Converter null. InitProvider and
					// StartSave then do nothing for this device.
					if (Server.ProviderTypes.TryGetValue(DeviceInfo.ProviderTypeName, out Type providerType))
						Provider = Activator.CreateInstance(providerType) as IDataConnection;
				}

				if (!string.IsNullOrEmpty(DeviceInfo.ConverterTypeName))
				{
					if (Server.ConverterTypes.TryGetValue(DeviceInfo.ConverterTypeName, out Type converterType))
						Converter = Activator.CreateInstance(converterType) as IWaveformConverter;
				}
			}
			catch (Exception ex)
			{
				ex.DeviceErrorToLog(Server.Log, DeviceInfo.Id);
			}
		}

		public void InitProvider()
		{
			try
			{
				if (Provider is IWaveformProvider wp)
				{
					wp.Init(GetProviderContext());
				}
			}
			catch (Exception ex)
			{
				ex.DeviceErrorToLog(Server.Log, DeviceInfo.Id);
			}
		}

		private ProviderContext GetProviderContext()
		{
			return new ProviderContext()
			{
				Settings = DeviceInfo.SettingsDictionary,
				Log = Server.Log,
				DeviceInfo = DeviceInfo,
				VariableStorage = Server.VariableStorage
			};
		}
		
		public void StartSave(DateTime time)
		{
			try
			{
				if (Provider is IWaveformProvider wp)
				{
					try
					{
						wp.Start(GetProviderContext());
						var waveforms = wp.GetChannelWaveforms();
						var set = Converter?.Convert(waveforms);
						if (set != null)
						{
							// Stamped with the scheduled slot time rather than the moment reading
							// finished.
							set.TimeUtc = time.ToUniversalTime();
							Server?.FileService?.Save(set, DeviceInfo );
							Server?.Communication?.SendDataset(DeviceInfo.Id, set);
						}
					}
					finally
					{
						// Stop runs even when reading or conversion throws, so each Start is
						// paired with a Stop.
						wp.Stop();
					}
				}
			}
			catch (Exception ex)
			{
				ex.DeviceErrorToLog(Server.Log, this.DeviceInfo.Id);
			}
		}

		public void Dispose()
		{
			try
			{
				Provider?.Dispose();
			}
			catch { }
			finally
			{
				Server = null;
				DeviceInfo = null;
				Provider = null;
				Converter = null;
			}
		}
	}
}
