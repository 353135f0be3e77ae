/*
 * Fetches device datasets over MQTT. One RenvitorMqttReader is kept per broker IP:port and shared
 * by every device on that broker. Incoming "/dev/dat" messages are buffered per device id.
 * ReadData polls the buffer, may publish a request for newer data, turns each dataset into a
 * measure, and then disposes readers that have not been polled for an hour. Subclasses supply
 * ProcessData to fill measure values and may override BeforeSave to change the dataset stored as a
 * raw block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using RENVITOR.Data.Dataset;
using RENVITOR.DataReader.MQTT;
using MQTTnet;
using MQTTnet.Client;

namespace JalvaRel.Server.CustomProtocols
{
	public abstract class GLBMQTTReaderBase : ICustomProtocolHandler
	{
		public abstract string DeviceType { get; }
		internal ConcurrentDictionary<string, RenvitorMqttReader> Readers { get; } = new ConcurrentDictionary<string, RenvitorMqttReader>();
		private object CreateLock { get; } = new object();

		protected abstract void ProcessData(DeviceData data, CustomMeasure measure, long deviceKey);

		public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;

		public string ProtocolId => null;

		public bool CanConvertValue => false;

		public bool CanLimitValue => false;

		private void DisposeOld()
		{
			try
			{
				foreach (var key in Readers.Where(r => r.Value.IsInactive).ToList())
				{
					if (Readers.TryRemove(key.Key, out var reader))
						reader.Dispose();
				}
			}
			catch
			{

			}
		}

		public virtual DeviceData BeforeSave(DeviceData data, long deviceKey)
		{
			return data;
		}

		public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
		{
			try
			{
				// Ip, Port and ConnectionDeviceId are all required. If one is missing, the
				// exception is caught below and the result is Disconnected.
				if (!device.Attributes.TryGetValue((uint)BaseDeviceAttribute.Ip, out string ip)
					|| !device.Attributes.TryGetValue((uint)BaseDeviceAttribute.Port, out string p)
					|| !device.Attributes.TryGetValue((uint)BaseDeviceAttribute.ConnectionDeviceId, out string id))
				{
					throw new Exception($"{DeviceType}: Unsupported connection type!");
				}

				int port = Convert.ToInt32(p);
				string key = RenvitorMqttReader.GetKey(ip, port);
				RenvitorMqttReader r = null;

				// The lock keeps two callers from each creating and starting a reader for the same
				// broker.
				lock (CreateLock)
				{
					if (!Readers.TryGetValue(key, out r))
					{
						r = new RenvitorMqttReader(ip, port);
						Readers.TryAdd(key, r);
					}

					if (!r.IsConnected)
						r.Start();
				}

				// Reflects the broker connection only, so it can be true even when no dataset
				// arrived.
				var result = new AddressRelatedList() { HasConnected = r.IsConnected, IsFaulted = false };

				var datasets = r.Poll(id, readFrom);
				if (datasets != null && datasets.Count > 0)
				{
					ServerLog.Instance.Write($"Received datasets: {datasets.Count}", ServerLogType.DataRead, ServerLogGroup.Message, device.UniqueId);

					DateTime lastTime = DateTime.MinValue;

					foreach (var dataTime in datasets.OrderBy(s => s.Key))
					{
						// Datasets less than 10 seconds after the last kept one are skipped. For
						// example, 12:00:00, 12:00:05 and 12:00:12 keep 12:00:00 and 12:00:12. The
						// first dataset is always kept because lastTime starts at MinValue.
						if (Math.Abs((lastTime - dataTime.Key).TotalSeconds) < 10) continue;
						lastTime = dataTime.Key;

						var data = dataTime.Value;

						var measure = new CustomMeasure() { Time = lastTime };

						ProcessData(data, measure, device.UniqueId);

						measure.BlockResult = new Function73ResultBlocks() { Time = lastTime };
						// The whole dataset, after BeforeSave, is also stored as a single block at
						// offset 0.
						measure.BlockResult.Blocks.Add(new F73Block(BeforeSave(data, device.UniqueId).ToByteArray(), 0, false));

						result.Measures.Add(measure);
					}
				}

				return result;
			}
			catch (Exception e)
			{
				OutDebugMessage(e, device.UniqueId);
				return AddressRelatedList.Disconnected;
			}
			finally
			{
				// Runs on success and on failure, so idle readers are removed even when a read
				// fails.
				DisposeOld();
			}
		}

		protected virtual void OutDebugMessage(Exception exc, long device)
		{
			ServerLog.Instance.Write("GLBMQTT: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device);
		}
	}

	internal class RenvitorMqttReader : IDisposable
	{
		/// <summary>
		/// Buffered datasets per device id, keyed by dataset time. Poll empties them.
		/// </summary>
		private ConcurrentDictionary<string, ConcurrentDictionary<DateTime, DeviceData>> Datasets { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<DateTime, DeviceData>>();
		/// <summary>
		/// Per device id, this holds the last requested time, the newest buffered time and the time
		/// since the last message or request.
		/// </summary>
		private ConcurrentDictionary<string, PollInfo> Info { get; } = new ConcurrentDictionary<string, PollInfo>();
		private object Lock { get; } = new object();

		private class PollInfo
		{
			public DateTime Requested { get; set; } = DateTime.MinValue;
			public DateTime Max { get; set; } = DateTime.MinValue;
			public System.Diagnostics.Stopwatch NotReceivedFor { get; } = new System.Diagnostics.Stopwatch();
		}

		public DateTime LastPoll { get; private set; } = DateTime.Now;

		public RenvitorMqttReader(string ip, int port)
		{
			Client = new GLBMQTTClient(ip, port);
			Client.TopicFilter = new[] { new MqttTopicFilter { Topic = "/dev/dat" }, };
		}

		/// <summary>
		/// Runs on the MQTT client's receive callback under Lock. Parse errors and other exceptions
		/// are swallowed.
		/// </summary>
		public void MqttHandler(MqttApplicationMessageReceivedEventArgs e)
		{
			lock (Lock)
			{
				try
				{
					if (e?.ApplicationMessage?.Topic == "/dev/dat")
						if (MQTTJsonPayload.TryParse(e.ApplicationMessage.Payload, out string id, out DeviceData dd))
						{
							if (!Datasets.TryGetValue(id, out var datasets))
							{
								datasets = new ConcurrentDictionary<DateTime, DeviceData>();
								Datasets.TryAdd(id, datasets);
							}

							var info = GetPollInfo(id);

							// Only new times later than every earlier one are buffered, so late or
							// repeated datasets are ignored.
							if (!datasets.ContainsKey(dd.TimeLocal) && dd.TimeLocal > info.Max)
							{
								if (Math.Abs((info.Requested - dd.TimeLocal).TotalSeconds) < 10)
									return; // filter right time

								datasets.TryAdd(dd.TimeLocal, dd);
								AddMax(id, dd.TimeLocal);
							}
						}
				}
				catch
				{

				}
			}
		}

		/// <summary>
		/// Returns buffered datasets newer than lastDatasetTime, or null if nothing was ever
		/// buffered for id. It may also publish a request that runs from lastDatasetTime to one day
		/// ahead. The publish is awaited while Lock is held, so incoming messages wait until it is
		/// done.
		/// </summary>
		public List<KeyValuePair<DateTime, DeviceData>> Poll(string id, DateTime lastDatasetTime)
		{
			lock (Lock)
			{
				List<KeyValuePair<DateTime, DeviceData>> result = null;
				LastPoll = DateTime.Now;

				if (Datasets.TryGetValue(id, out var datasets))
					result = datasets.Where(s => s.Value.TimeLocal > lastDatasetTime).ToList();

				if (CanPoll(id, lastDatasetTime))
				{
					Client.Client.PublishAsync(new MqttApplicationMessage() { Topic = "/dev/dat/req", Payload = MQTTJsonRequest.Create(id, lastDatasetTime, DateTime.Now.AddDays(1)) }).Wait();
					LastPoll = DateTime.Now;
				}

				// The buffer is cleared after being read, which also drops entries not newer than
				// lastDatasetTime.
				if (Datasets.TryGetValue(id, out datasets))
					datasets.Clear();

				return result;
			}
		}

		/// <summary>
		/// Allows a request on the first call, or when more than 40 seconds have passed since the
		/// last request or message. For example, after a request at 0 s with no reply, calls at 10
		/// s and 40 s return false and a call at 41 s returns true.
		/// </summary>
		public bool CanPoll(string id, DateTime requested)
		{
			var pi = GetPollInfo(id);

			if (!pi.NotReceivedFor.IsRunning)
			{
				pi.Requested = requested;
				pi.NotReceivedFor.Restart();
				return true;
			}

			if (pi.NotReceivedFor.Elapsed.TotalSeconds > 40)
			{
				pi.Requested = requested;
				pi.NotReceivedFor.Restart();
				return true;
			}

			return false;
		}

		private PollInfo GetPollInfo(string id)
		{
			if (!Info.TryGetValue(id, out var p))
			{
				p = new PollInfo();
				Info.TryAdd(id, p);
			}

			return p;
		}

		private void AddMax(string id, DateTime lastDatasetTime)
		{
			var info = GetPollInfo(id);

			if (lastDatasetTime > info.Max)
				info.Max = lastDatasetTime;

			// Each received dataset restarts the timer, so a steady stream keeps CanPoll from
			// sending requests.
			info.NotReceivedFor.Restart();
		}

		public bool IsConnected => Client?.Client?.IsConnected ?? false;

		public void Start()
		{
			Client.Start().Wait();
			var client = Client.Client;
			// If the client was not created, no message handler is registered and nothing gets
			// buffered.
			if (client == null) return;

			client.UseApplicationMessageReceivedHandler(MqttHandler);
		}

		/// <summary>
		/// Based on LastPoll, which is updated on every poll.
		/// </summary>
		public bool IsInactive => (DateTime.Now - LastPoll).TotalHours > 1d;

		public static string GetKey(string ip, int port)
		{
			return $"{ip}:{port}";
		}

		public GLBMQTTClient Client { get; }

		public void Dispose()
		{
			Client?.Dispose();
		}
	}
}
