using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MQTTnet;
using RENVITOR.Data.Dataset;
using RENVITOR.DataReader;
using RENVITOR.DataReader.MQTT;
using Xunit;

namespace RENVITOR.DataReader.Tests
{
	public class DataReaderTests : IDisposable
	{
		const string Id = "vm100-1";
		readonly string dir = Path.Combine(Path.GetTempPath(), "rdr-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// Swallowed because some tests never create the directory.
			try { Directory.Delete(dir, true); } catch { }
		}

		static int FreePort()
		{
			// Port 0 makes the system pick a free loopback port, which is released for the broker
			// to bind.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static void WaitFor(Func<bool> done, int ms = 10000)
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();
			while (!done() && sw.ElapsedMilliseconds < ms)
				Thread.Sleep(50);
			// Checked once more after the timeout, so the test fails when the condition never came
			// true.
			Assert.True(done());
		}

		static DeviceDataReaderSettings Settings(int port, int maxDatasets = 10)
		{
			var s = new DeviceDataReaderSettings();
			s.GeneralSettings.PollingInterval = 1440; // the tests move the slot themselves (Capture)
			s.GeneralSettings.MaxDeviceDatasets = maxDatasets;
			s.Mqtt.ServerAddress = "127.0.0.1";
			s.Mqtt.ServerPort = port;
			// Port 0 leaves MQTT off.
			s.Mqtt.IsServerEnabled = port > 0;
			var device = new DeviceInfo { Id = Id, ProviderTypeName = "RenvitorDevice.WaveformProvider", ConverterTypeName = "RenvitorDevice.WaveformConverter" };
			foreach (var kv in new[] { ("ClockRate", "1024"), ("ChannelCount", "2"), ("WaveformLength", "1024"), ("amplitude", "2") })
				device.Settings.Add(new KVPair { Key = kv.Item1, Value = kv.Item2 });
			s.Devices.Add(device);
			return s;
		}

		/// <summary>Moves the next polling slot into the past, so the reader's 1 s timer captures it.</summary>
		DateTime Capture(DeviceDataReader reader, int secondsAgo = 1)
		{
			var now = DateTime.Now;
			// Truncated to whole seconds, so the ticks in the file name match the dataset time
			// exactly.
			var slot = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Local).AddSeconds(-secondsAgo);
			reader.SaveTimeCounter.NextSaveTime = slot;
			// The dataset file is named by the slot's ticks.
			WaitFor(() => File.Exists(Path.Combine(dir, Id, slot.Ticks + ".gdsd")));
			return slot;
		}

		[Fact]
		public void CaptureStoresTheDevicePluginDatasetUnderItsSlotTime()
		{
			using (var reader = new DeviceDataReader())
			{
				reader.Start(Settings(0), dir);
				var slot = Capture(reader);

				var data = FileService.LoadDataset(Path.Combine(dir, Id, slot.Ticks + ".gdsd"));
				Assert.Equal(slot, data.TimeLocal);
				Assert.Equal(new ushort[] { 0, 1 }, data.Channels.Keys.OrderBy(k => k).ToArray());
				Assert.Equal(2 * 2 / Math.Sqrt(2), data.Channels[1].Parameters["a-rms"].GetDouble().Value, 2);
				// 1024 samples × 4 bytes.
				Assert.Equal(1024 * 4, data.Channels[0].Parameters["w-f"].Data.Length);
				// One capture gives a count of 1.
				Assert.Equal(1, reader.VariableStorage.GetInt(Id, "captures"));
			}
		}

		[Fact]
		public void ADeviceWithASettingLeftEmptyIsStillCaptured()
		{
			var settings = Settings(0);
			settings.Devices[0].Settings.Add(new KVPair { Key = "TransParameter", Value = "" });
			using (var reader = new DeviceDataReader())
			{
				reader.Start(settings, dir);
				Capture(reader);
			}
		}

		[Fact]
		public void VariablesSurviveARestartAndFallBackToTheBackup()
		{
			new VariableStorage(dir, null).SetInt(Id, "k", 1);
			// The second write keeps the first value as the backup.
			new VariableStorage(dir, null).SetInt(Id, "k", 2);
			Assert.Equal(2, new VariableStorage(dir, null).GetInt(Id, "k"));

			File.Delete(Path.Combine(dir, Id, VariableStorage.FILENAME));
			// With the main file gone, the backup value 1 is read.
			Assert.Equal(1, new VariableStorage(dir, null).GetInt(Id, "k"));
		}

		[Fact]
		public void MqttPublishesNewDatasetsAndAnswersRangeRequests()
		{
			var port = FreePort();
			var received = new ConcurrentQueue<DeviceData>();
			using (var reader = new DeviceDataReader())
			using (var client = new GLBMQTTClient("127.0.0.1", port) { TopicFilter = new[] { new MqttTopicFilter { Topic = GLBMQTTTopic.DeviceData } } })
			{
				reader.Start(Settings(port), dir);
				client.Start().Wait();
				Assert.True(client.Client.IsConnected);
				// Set before the capture, so the first published dataset is not missed.
				client.Client.UseApplicationMessageReceivedHandler(e =>
				{
					if (MQTTJsonPayload.TryParse(e.ApplicationMessage.Payload, out var id, out var data) && id == Id)
						received.Enqueue(data);
				});

				var slot = Capture(reader);
				WaitFor(() => received.Count == 1);

				void Request(DateTime from, DateTime to) => client.Client.PublishAsync(new MqttApplicationMessage
				{
					Topic = GLBMQTTTopic.DeviceDataRequest,
					Payload = MQTTJsonRequest.Create(Id, from, to)
				}).Wait();

				Request(slot, slot);
				// The answer to the request adds a second copy with the same slot time.
				WaitFor(() => received.Count == 2);
				Assert.All(received, d => Assert.Equal(slot, d.TimeLocal));

				// A range with no stored dataset gets no answer.
				Request(slot.AddSeconds(1), slot.AddMinutes(1));
				// There is nothing to wait for, so it sleeps a fixed time and then checks that no
				// answer came.
				Thread.Sleep(1500);
				Assert.Equal(2, received.Count);
				reader.Communication.Dispose();
			}
		}

		[Fact]
		public void SettingsRoundTripAndADuplicateDeviceIdIsKeptOnce()
		{
			var file = Path.Combine(Directory.CreateDirectory(dir).FullName, "settings.xml");
			var settings = Settings(0, 7);
			// A second device with the same ID: the file keeps both entries, and the reader keeps
			// only the first.
			settings.Devices.Add(new DeviceInfo { Id = Id, ProviderTypeName = "Other" });
			settings.Save(file);

			var loaded = DeviceDataReaderSettings.Load(file);
			Assert.Equal(7, loaded.GeneralSettings.MaxDeviceDatasets);
			Assert.Equal("127.0.0.1", loaded.Mqtt.ServerAddress);
			Assert.False(loaded.Mqtt.IsServerEnabled);
			Assert.Equal(2, loaded.Devices.Count);
			Assert.Equal("1024", loaded.Devices[0].SettingsDictionary["ClockRate"]);

			using (var reader = new DeviceDataReader())
			{
				reader.Start(loaded, dir);
				Assert.Equal("RenvitorDevice.WaveformProvider", reader.Devices.Single().Value.DeviceInfo.ProviderTypeName);
			}
		}

		[Fact]
		public void SlotsAreCountedFromMidnightAndMissedSlotsAreSkipped()
		{
			// Slots run from midnight: 15 min after 10:07 gives 10:15; 7 min after 10:06:30 gives
			// 609 min = 87 × 7 = 10:09.
			Assert.Equal(new DateTime(2026, 1, 2, 10, 15, 0), SaveTimeCounter.NextFromNow(new DateTime(2026, 1, 2, 10, 7, 0), 15));
			Assert.Equal(new DateTime(2026, 1, 2, 10, 9, 0), SaveTimeCounter.NextFromNow(new DateTime(2026, 1, 2, 10, 6, 30), 7));

			var counter = new SaveTimeCounter(15) { NextSaveTime = new DateTime(2026, 1, 2, 10, 15, 0) };
			Assert.False(counter.IsTimeToSave(new DateTime(2026, 1, 2, 10, 14, 59), out _));
			// At 10:47 the 10:15 slot is returned and 10:30 and 10:45 are skipped, so the next
			// slot is 11:00.
			Assert.True(counter.IsTimeToSave(new DateTime(2026, 1, 2, 10, 47, 0), out var slot));
			Assert.Equal(new DateTime(2026, 1, 2, 10, 15, 0), slot);
			Assert.Equal(new DateTime(2026, 1, 2, 11, 0, 0), counter.NextSaveTime);
		}

		[Fact]
		public void OnlyTheNewestDatasetsAreKeptIncludingFilesFromBeforeARestart()
		{
			var t0 = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Local);
			var info = new DeviceInfo { Id = Id };
			// Saved with a UTC time; file names use local ticks.
			void Save(FileService fs, int minute) => fs.Save(new DeviceData { TimeUtc = t0.AddMinutes(minute).ToUniversalTime() }, info);

			var before = new FileService(dir, null) { MaxDatasetPerDevice = 3 };
			Save(before, 0);
			Save(before, 1);
			var after = new FileService(dir, null) { MaxDatasetPerDevice = 3 };
			// Saved out of order; four files exceed the limit of 3, so minute 0 goes, even though
			// an earlier instance wrote it.
			Save(after, 3);
			Save(after, 2);

			var expected = new[] { 1, 2, 3 }.Select(m => t0.AddMinutes(m).Ticks + ".gdsd").ToArray();
			Assert.Equal(expected, Directory.GetFiles(Path.Combine(dir, Id)).Select(Path.GetFileName).OrderBy(f => f).ToArray());
			// Asked for minute 1, it returns minute 2, the next dataset after that time.
			Assert.Equal(t0.AddMinutes(2), after.GetByTime(Id, t0.AddMinutes(1)).TimeLocal);
		}
	}
}
