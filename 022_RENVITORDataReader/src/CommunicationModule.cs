/*
 * Bridges the dataset reader to MQTT. Init starts an embedded broker when the settings enable it
 * and subscribes MqttHandler to incoming messages. A request on /dev/dat/req names a device and a
 * time range. The handler reads that device's file index, loads each matching dataset and
 * republishes it on /dev/dat. SendDataset uses the same publish path when a device finishes a new
 * save. Both paths read DataReader.Settings and Server, so Init must run first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RENVITOR.Data;
using RENVITOR.Data.Dataset;
using RENVITOR.DataReader.MQTT;
using MQTTnet;
using MQTTnet.Server;

namespace RENVITOR.DataReader
{
	public class CommunicationModule : IDisposable
	{
		public CommunicationModule(RENVITORLog log)
		{
			Log = log;
		}
		public RENVITORLog Log { get; }
		/// <summary>
		/// Async void: DeviceDataReader.Start carries on before the broker has finished starting,
		/// and any exception here is only logged, not rethrown.
		/// </summary>
		public async void Init(DeviceDataReader dataReader)
		{
			try
			{
				DataReader = dataReader;

				if (DataReader.Settings.Mqtt.IsServerEnabled)
				{
					Server = new GLBMQTTServer(DataReader.Settings.Mqtt.ServerAddress, DataReader.Settings.Mqtt.ServerPort);
					await Server.Start();
					Server.Server.UseApplicationMessageReceivedHandler(MqttHandler);
					Log?.Append($"MQTT server ({DataReader.Settings.Mqtt.ServerAddress}:{DataReader.Settings.Mqtt.ServerPort}) started.", null, RENVITORLogCategory.Communication);
				}
			}
			catch(Exception ex)
			{
				ex.ErrorToLog( Log, RENVITORLogCategory.Communication, $"Communication init");
			}
		}

		public async void MqttHandler(MqttApplicationMessageReceivedEventArgs e)
		{
			try
			{
				if (e.ApplicationMessage?.Topic == "/dev/dat/req")
				{
					if(MQTTJsonRequest.TryParse(e.ApplicationMessage.Payload, out MQTTJsonRequest request))
					{
						var index = await Task.Run(() =>
						{
							return DataReader.FileService.GetIndex(request.Id);
						});

						if(index != null)
						{
							// From and To are both inclusive. Items go out one at a time in
							// snapshot order, and each publish is awaited before the next file is
							// loaded.
							var items = index.Where(f => f.Key >= request.From && f.Key <= request.To).ToList();
							foreach(var item in items)
							{
								var id = request.Id;
								var data = await FileService.LoadDatasetAsync(item.Value);
								await SendDatasetAsync(id, data);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				ex.ErrorToLog(Log, RENVITORLogCategory.Communication, ex.ToString());
			}
		}

		/// <summary>
		/// Fire-and-forget wrapper for synchronous callers such as ReaderDevice.StartSave; errors
		/// are already logged inside SendDatasetAsync under the device id.
		/// </summary>
		internal async void SendDataset(string deviceId, DeviceData data)
		{
			await SendDatasetAsync(deviceId, data);
		}
		internal async Task SendDatasetAsync(string deviceId, DeviceData data)
		{
			try 
			{
				if (DataReader.Settings.Mqtt.IsServerEnabled)
				{
					var bytes = await Task.Run(() =>
					{
						return data.ToByteArray();
					});
					await Server.Server.PublishAsync(new MqttApplicationMessage()
					{
						Payload = MQTTJsonPayload.Create(deviceId,data),
						Topic = "/dev/dat",
						QualityOfServiceLevel = MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce
					});
				}
			}
			catch (Exception ex)
			{
				ex.DeviceErrorToLog(Log, deviceId);
			}
		}

		public GLBMQTTServer Server { get; private set; }

		public DeviceDataReader DataReader { get; private set; }

		public void Dispose()
		{
			try
			{
				Server?.Dispose();
			}
			catch { }
			finally
			{
				Server = null;
				DataReader = null;
			}
		}
	}
}
