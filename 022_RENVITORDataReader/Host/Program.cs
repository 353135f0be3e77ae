/*
 * Reads the settings file and dataset folder from the arguments, returning 1 with a usage line
 * when either is empty, then starts a DeviceDataReader that writes its log to the console. The
 * main thread blocks until Ctrl+C sets the stop event, then releases the reader's communication
 * and devices and returns 0.
 */
using System;
using System.IO;
using System.Threading;
using RENVITOR.Data;
using RENVITOR.Data.Utils;

namespace RENVITOR.DataReader.Host
{
	/// <summary>
	/// RENVITOR.DataReader.Host.exe -settings=&lt;settings file&gt; -data=&lt;dataset folder&gt;
	/// Runs DeviceDataReader until Ctrl+C. A missing settings file is written with the defaults.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var arguments = new Arguments(args);
			var settingsFile = arguments["settings"];
			var datasetFolder = arguments["data"];
			if (string.IsNullOrEmpty(settingsFile) || string.IsNullOrEmpty(datasetFolder))
			{
				Console.Error.WriteLine("Usage: RENVITOR.DataReader.Host.exe -settings=<settings file> -data=<dataset folder>");
				return 1;
			}

			var log = new RENVITORLog();
			log.Added += (s, e) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Type} {e.Category}: {e.Message} {e.Exception}");

			var settings = DeviceDataReaderSettings.Load(settingsFile);
			if (!File.Exists(settingsFile))
				settings.Save(settingsFile);

			var stop = new ManualResetEvent(false);
			// Cancelling the key press keeps the process alive, so the wait below ends and the
			// reader is disposed in order.
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			using (var reader = new DeviceDataReader { Log = log })
			{
				reader.Start(settings, datasetFolder);
				stop.WaitOne();
				reader.Communication?.Dispose();
				reader.DisposeDevices();
			}
			return 0;
		}
	}
}
