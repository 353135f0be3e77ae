using System.Collections.Concurrent;

namespace JalvaRel.Server.DB
{
	/// <summary>
	/// Загрузка плагинов к класу DeviceController для перезагрузки определённых устройств.
	/// Если процедура перезагрузки устройства в DeviceController не описана,
	/// то для такого устройства перезагрузка не выполняется.
	/// </summary>
	internal class DeviceRestartManager
	{
		/// <summary>
		/// The registry holds one plugin per device type key; device types without an entry are
		/// never restarted.
		/// </summary>
		static DeviceRestartManager()
		{
			RestartPlugins = new ConcurrentDictionary<string, IDeviceRestart>();
			// The key must match the device type string exactly, including "/" separators.
			RestartPlugins.TryAdd(CDMV2Restart.KEY, new CDMV2Restart());
		}

		/// <summary>
		/// Плагины к класу DeviceController для перезагрузки устройств.
		/// Если процедура перезагрузки устройства в DeviceController не описана,
		/// то для такого устройства перезагрузка не выполняется.
		/// </summary>
		public static ConcurrentDictionary<string, IDeviceRestart> RestartPlugins { get; }
	}
}
