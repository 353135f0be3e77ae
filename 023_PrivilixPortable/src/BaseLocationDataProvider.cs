/*
 * Runs one device measurement through SingleMeasurementController and turns the result into pulse
 * data with the browser plugin for the device type; Abort cancels a running measurement.
 */
using JalvaRel.Data;
using System;
using System.Threading.Tasks;

namespace Privilix.Portable
{
	public class BaseLocationDataProvider : JalvaRel.Server.Diagnostic.Charts.ILocationPdDataProvider
	{
		public BaseLocationDataProvider(JalvaRel.IO.IDeviceConnection connection)
		{
			Controller = new SingleMeasurementController(connection);
			Plugin = DataModel.DeviceBrowserManager.GetPlugin(connection.DeviceType);
		}

		public SingleMeasurementController Controller { get; }

		public DataModel.IDeviceMeasureBrowser Plugin { get; }

		public void Abort()
		{
			Controller.Abort();
		}

		public async Task<IPdDevice<IComplexPulse>> StartMeasurement()
		{
			var measurement = await Controller.StartSingleAsync();
			if (measurement != null)
			{
				// Plugin parsing runs on the thread pool; a null measurement after abort or
				// timeout gives null.
				return await Task.Run(()=> Plugin.GetData<IPdDevice<IComplexPulse>>(measurement));
			}
			return null;
		}
	}
}
