/*
 * Runs one triggered measurement on a device and collects its data. StartSingleAsync starts
 * StartSingle on a background thread, then polls every 50 ms for LastMeasurement, for an abort, or
 * for the WaitDatasetSeconds limit. StartSingle reads the device clock, sends SINGLE, polls BUSY
 * once a second until the device reports idle, then reads the blocks saved since one second before
 * that clock reading. Abort sets the flags that both loops and the active reader check, stops the
 * thread, and asks the progress handler of the device plugin to stop from a pool task.
 */
using JalvaRel.IO;
using JalvaRel.IO.F73;
using JalvaRel.IO.Readers;
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins;
using Modbus.Device;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privilix.Portable
{
	public class SingleMeasurementController
	{
		/// <summary>
		/// Used separately by the caller's wait and by the worker's busy loop. The caller's wait
		/// starts first, so it ends before the worker's busy polling times out.
		/// </summary>
		public double WaitDatasetSeconds { get; set; } = 180;

		const string SINGLE = "SINGLE;";
		const string BUSY = "BUSY ?;";
		const string BUSY_NO = "BUSY 0;";

		public SingleMeasurementController(IDeviceConnection connection)
		{
			this.Connection = connection;
		}

		public Thread CurrentThread { get; private set; }

		public Function73Reader CurrentReader { get; set; }

		public bool IsAborted { get; set; }

		public DeviceMeasurement LastMeasurement { get; private set; }

		public IDeviceConnection Connection { get; }

		public async Task<DeviceMeasurement> StartSingleAsync()
		{
			LastMeasurement = null;
			IsAborted = false;
			CurrentThread = new Thread(ThreadProc);
			CurrentThread.IsBackground = true;
			CurrentThread.Start();

			System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
			watch.Start();
			while (watch.Elapsed.TotalSeconds < WaitDatasetSeconds)
			{
				if (IsAborted)
				{
					return null;
				}
				if (LastMeasurement != null)
				{
					return LastMeasurement;
				}
				await Task.Delay(50);
			}
			// On timeout, returns whatever is present, usually null; the background thread is not
			// stopped here.
			return LastMeasurement;
		}

		public void Abort()
		{
			IsAborted = true;
			if (CurrentReader != null)
				CurrentReader.IsAborted = true;
			CurrentThread?.Abort();
			CurrentReader = null;
			CurrentThread = null;

			// The device-side stop runs on a pool task after a 50 ms pause, so Abort does not wait
			// for the device.
			Task.Factory.StartNew(StopDeviceProcess);
		}

		void StopDeviceProcess()
		{
			try
			{
				Thread.Sleep(50);
				var plugin = DataModel.DeviceBrowserManager.GetPlugin(Connection.DeviceType);
				if (plugin != null)
				{
					var cur = plugin.GetSingleProgressHandler();
					if (cur != null)
					{
						cur.Abort(Connection);
					}
				}
			}
			catch
			{

			}
		}

		void ThreadProc()
		{
			try
			{
				// Any exception leaves LastMeasurement null, which the async caller sees as no
				// result until it times out.
				LastMeasurement = StartSingle();
			}
			catch
			{

			}
		}

		public DeviceMeasurement StartSingle()
		{
			// Locking on the connection object serialises measurements that share one connection.
			lock (this.Connection)
			{
				try
				{
					IsAborted = false;
					var conn = Connection.ValdConnection;
					DateTime localtime = DateTime.Now;
					using (var master = conn.CreateModbusMaster())
					{
						// The device clock, not the PC clock, sets the lower time bound for the
						// read below.
						localtime = SettingsManager.GetTime(master, Connection);
						var result = SettingsManager.F71(Connection, master, SINGLE);
						// The device must echo the command text exactly; any other reply ends the
						// attempt with null.
						if (result != SINGLE)
							return null;
					}

					System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
					watch.Start();
					while (watch.Elapsed.TotalSeconds < WaitDatasetSeconds)
					{
						if (IsAborted)
						{
							return null;
						}
						Thread.Sleep(1000);

						// A failed BUSY query is ignored and retried on the next second.
						try
						{
							using (var master = conn.CreateModbusMaster())
							{
								var resp = SettingsManager.F71(Connection, master, BUSY);
								if (resp == BUSY_NO)
									break;
							}
						}
						catch
						{

						}
					}

					if (IsAborted)
						return null;

					using (var master = conn.CreateModbusMaster())
					{
						Function73Reader reader = new Function73Reader();
						CurrentReader = reader;
						// Reads blocks from one second before the device time; for example, a
						// device time of 10:00:00 gives a From of 09:59:59.
						var res = reader.Execute(conn.ModbusAddress, new F73ExecutionCondition() { ReadSignalCase = ReadSignalCase.From, Command73 = 4, From = localtime.Subtract(TimeSpan.FromSeconds(1)) }, master);
						if (res.BlockResult != null)
						{
							DeviceMeasurement measurement = new DeviceMeasurement
							{
								DeviceType = Connection.DeviceType
							};

							foreach (var block in res.BlockResult.Blocks)
							{
								// Time ends up as the SaveTime of the last block.
								measurement.Time = block.SaveTime;
								measurement.Blocks.Add(new DeviceMeasurement.Block() { Data = block.Data, IsArchived = block.Archived, Type = block.Type });
							}
							return measurement;
						}
					}

					return null;
				}
				catch
				{
					return null;
				}
			}
		}
	}
}
