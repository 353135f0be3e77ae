/*
 * Static helpers that talk to a device over Modbus. Most calls open their own master from the
 * connection, use it and dispose it, while the overloads that take a master reuse the caller's. To
 * identify a device, F71 sends the text query "DEVICETYPE ?;", OverrideType renames some replies,
 * and the result is compared with the configured hardware type. ReadConfig checks that identity
 * before it reads the configuration blob, WriteConfig writes a blob and then applies it, and
 * ShowExternalSettings hands a blob to the plugin dialog. Clock reads and writes go through
 * ClockSync.
 */
using JalvaRel.Server.DB;
using Modbus.Device;
using Modbus.Message;
using netExtensionLib.Window;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Privilix.Portable
{
	public static class SettingsManager
	{
		/// <summary>
		/// Initialised once, from the UI culture of the thread that first uses this class.
		/// </summary>
		private static CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;

		public static CultureInfo Culture { get => SettingsManager.culture; set => SettingsManager.culture = value; }

		public static ushort GetVersion(JalvaRel.IO.IDeviceConnection device)
		{
			using (var master = CreateMorbusMaster(device))
			{
				// Reads one holding register at address 1 and returns it as the version.
				return master.ReadHoldingRegisters(device.ValdConnection.ModbusAddress, 1, 1)[0];
			}
		}

		/// <summary>
		/// Unlike GetTime, returns null when the clock read fails, so callers can tell a failure
		/// apart from a real time.
		/// </summary>
		public static DateTime? GetTimeChecked(JalvaRel.IO.IDeviceConnection device)
		{
			using (var master = CreateMorbusMaster(device))
			{
				return ClockSync.GetDateTime(device.ValdConnection.ModbusAddress, device.DeviceType, master);
			}
		}

		public static DateTime GetTime(JalvaRel.IO.IDeviceConnection device)
		{
			using (var master = CreateMorbusMaster(device))
			{
				var dt = ClockSync.GetDateTime(device.ValdConnection.ModbusAddress, device.DeviceType, master);
				if (dt.HasValue)
					return dt.Value;
				// Returns a fixed fallback date when the clock read gives no value, so callers
				// always get a DateTime.
				return new DateTime(2001, 1, 1);
			}
		}

		/// <summary>
		/// Same as GetTime above, but uses the caller's master and leaves it open; StartSingle
		/// calls it this way so it can send more requests before disposing the master.
		/// </summary>
		public static DateTime GetTime(ModbusMaster master, JalvaRel.IO.IDeviceConnection device)
		{
			var dt = ClockSync.GetDateTime(device.ValdConnection.ModbusAddress, device.DeviceType, master);
			if (dt.HasValue)
				return dt.Value;
			return new DateTime(2001, 1, 1);
		}

		/// <summary>
		/// Opening the master and writing the clock both run on the thread pool. For GisDMBrowser
		/// devices, ClearInvalidDatasets is then called with the new time over the same master,
		/// before that master is disposed.
		/// </summary>
		public static async Task SetTime(JalvaRel.IO.IDeviceConnection device, DateTime time)
		{
			var creator = await Task.Run(() =>
			{
				return CreateMorbusMaster(device);
			});

			using (var master = creator)
			{
				await Task.Run(() =>
				{
					ClockSync.SetDateTime(device.ValdConnection.ModbusAddress, time, device.DeviceType, master);
				});

				if (DataModel.DeviceBrowserManager.GetPlugin(device.DeviceType) is Plugins.GisDMBrowser b)
				{
					await b.ClearInvalidDatasets(device, time, master);
				}
			}
		}

		public static ModbusMaster CurrentMaster { get; set; }

		public static ModbusMaster CreateMorbusMaster(JalvaRel.IO.IDeviceConnection device)
		{
			return device.ValdConnection.CreateModbusMaster();
		}

		/// <summary>
		/// Проверяет можно ли читать настройки с данного устройства
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public static bool CanHandleDeviceType(JalvaRel.IO.IDeviceConnection device)
		{
			using (var master = CreateMorbusMaster(device))
			{
				return CanHandleDeviceType(master, device);
			}
		}

		public static bool CanHandleDeviceTypeDelay(JalvaRel.IO.IDeviceConnection device, int usbdelay = 1000)
		{
			using (var master = device.ValdConnection.CreateModbusMasterDelay(usbdelay))
			{
				return CanHandleDeviceType(master, device);
			}
		}

		/// <summary>
		/// "DEVICETYPE OVMV2;" comes back as "DEVICETYPE GISDM;", and "DEVICETYPE TDMM8OVM;"
		/// becomes "TDMM4PDv3" with "TDMM8OVM" set in actual. Any other string, and null, comes
		/// back unchanged with actual set to null.
		/// </summary>
		static string OverrideType(this string type, out string actual)
		{
			actual = null;

			if (type == null)
				return type;

			switch (type)
			{
				case "DEVICETYPE OVMV2;":
					return "DEVICETYPE GISDM;";

				case "DEVICETYPE TDMM8OVM;":
					actual = "TDMM8OVM";
					return "TDMM4PDv3";
			}

			return type;
		}

		/// <summary>
		/// Проверяет можно ли читать настройки с данного устройства
		/// </summary>
		/// <param name="master"></param>
		/// <param name="device"></param>
		/// <returns></returns>
		public static bool CanHandleDeviceType(ModbusMaster master, JalvaRel.IO.IDeviceConnection device)
		{
			// The expected type is the plugin's TypeHardware when one is set, otherwise the
			// connection's DeviceType.
			var settings = device.DeviceType;
			var hardwaretype = JalvaRel.Configuration.DeviceConfigurationPluginManager.Factory.ByType(device.DeviceType);
			if (hardwaretype != null && !string.IsNullOrEmpty(hardwaretype.TypeHardware))
				settings = hardwaretype.TypeHardware;

			var response = F71(device, master, "DEVICETYPE ?;");
			response = response.OverrideType(out _);
			// An empty reply counts as compatible, so a device that returns no data for the query
			// passes the check.
			if (string.IsNullOrEmpty(response))
				return true;
			return CanHandleType(response, settings);
		}

		/// <summary>
		/// Same check as above, but for a reply the caller already fetched, so no device traffic
		/// happens here.
		/// </summary>
		public static bool CanHandleDeviceType(string response, JalvaRel.IO.IDeviceConnection device)
		{
			var settings = device.DeviceType;
			var hardwaretype = JalvaRel.Configuration.DeviceConfigurationPluginManager.Factory.ByType(device.DeviceType);
			if (hardwaretype != null && !string.IsNullOrEmpty(hardwaretype.TypeHardware))
				settings = hardwaretype.TypeHardware;

			response = response.OverrideType(out _);
			if (string.IsNullOrEmpty(response))
				return true;
			return CanHandleType(response, settings);
		}

		/// <summary>
		/// Returns null when no configuration plugin exists, when the type reply is empty, when
		/// fewer than four handle registers arrive, or when the first handle is not 1. Throws with
		/// the WrongDevice message when the reported type differs. actualInCaseOverride carries the
		/// real type name whenever OverrideType renamed it.
		/// </summary>
		public static byte[] ReadConfig(JalvaRel.IO.IDeviceConnection device, out string actualInCaseOverride)
		{
			actualInCaseOverride = null;
			// Загрузить конфигурацию как обычно
			var hardwaretype = JalvaRel.Configuration.DeviceConfigurationPluginManager.Factory.ByType(device.DeviceType);
			if (hardwaretype == null)
				return null;

			// The pre-show command uses its own master, which is disposed before a fresh master is
			// opened for identification and reading.
			using (var master = CreateMorbusMaster(device))
			{
				if (!string.IsNullOrEmpty(hardwaretype.PreShowCommand))
					F71(device, master, hardwaretype.PreShowCommand);
			}

			using (var master = CreateMorbusMaster(device))
			{
				var response = F71(device, master, "DEVICETYPE ?;");
				response = response.OverrideType(out actualInCaseOverride);
				if (!string.IsNullOrEmpty(response))
				{
					if (!CanHandleType(response, string.IsNullOrEmpty(hardwaretype.TypeHardware) ? device.DeviceType : hardwaretype.TypeHardware))
					{
						throw new Exception(Properties.Resources.WrongDevice);
					}
					else
					{
						// Reads four registers starting at 32000. The first must be 1 before all
						// four are passed to the F73 complex-config read.
						var handles = master.ReadHoldingRegisters(device.ValdConnection.ModbusAddress, 32000, 4);
						if (handles.Length != 4)
							return null;
						if (handles[0] == 1)
						{
							return JalvaRel.IO.F73.Function73Reader.ReadComplexConfig(device.ValdConnection.ModbusAddress, master, new Modbus.Custom.F73Data(1, 0, 0, 0), handles);
						}
					}
				}
			}

			return null;
		}

		private static string ParseDeviceTypeResponse(string response)
		{
			if (string.IsNullOrEmpty(response))
				return string.Empty;
			// Example: " DEVICETYPE gisdm; " trims and upper-cases to "DEVICETYPE GISDM;", loses
			// the keyword and the semicolon, and trims to "GISDM".
			return response.Trim().ToUpperInvariant().Replace("DEVICETYPE", string.Empty).Replace(";", string.Empty).Trim();
		}

		private static bool CanHandleType(string response, string baseType)
		{
			var retmarker = ParseDeviceTypeResponse(response);
			// Exact match, ignoring case, after parsing; baseType must not be null.
			return retmarker.ToUpperInvariant() == baseType.ToUpperInvariant();
		}

		/// <summary>
		/// Extension method that writes one register through a master opened just for this call.
		/// </summary>
		public static void WriteSingleRegister(this JalvaRel.IO.IDeviceConnection device, ushort address, ushort value)
		{
			using (var master = CreateMorbusMaster(device))
			{
				master.WriteSingleRegister(device.ValdConnection.ModbusAddress, address, value);
			}
		}

		public static void WriteConfig(JalvaRel.IO.IDeviceConnection device, byte[] data)
		{
			// from is filled by the write and passed unchanged to the apply step, with a 500 ms
			// pause between the two steps.
			uint from = 0;

			using (var master = CreateMorbusMaster(device))
			{
				JalvaRel.IO.F73.Function73Reader.WriteComplexConfig(device.ValdConnection.ModbusAddress, master, data, out from, true, 2);
				System.Threading.Thread.Sleep(500);
				JalvaRel.IO.F73.Function73Reader.ApplyComplexConfig(device.ValdConnection.ModbusAddress, master, from, 0, true, 3);
			}
		}

		public static string F71(JalvaRel.IO.IDeviceConnection device, ModbusMaster master, string query)
		{
			// The query is sent as ASCII bytes through a user string function code, and the reply
			// bytes are decoded as ASCII. A null reply or null data gives an empty string, which
			// the type checks treat as compatible.
			UserStrFunctionData response = master.UserStrFunctionCode(device.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(query));
			if (response != null && response.CustomDataArray != null)
				return Encoding.ASCII.GetString(response.CustomDataArray.ToArray());
			return string.Empty;
		}

		/// <summary>
		/// Like F71, but any exception becomes null, so a failed exchange (null) differs from an
		/// empty reply (empty string).
		/// </summary>
		public static string TryF71(JalvaRel.IO.IDeviceConnection device, ModbusMaster master, string query)
		{
			try
			{
				return F71(device, master, query);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Uses overridenType to pick the plugin when given (for example the actual type from
		/// ReadConfig), otherwise DeviceType. Shows the dialog with Owner access inside a theming
		/// scope and returns its DialogResult, or 0 when no plugin matches.
		/// </summary>
		public static int ShowExternalSettings(JalvaRel.IO.IDeviceConnection device, byte[] settings, Window caller, string overridenType)
		{
			using (new EnableThemingInScope(true))
			{
				var plugin = JalvaRel.Configuration.DeviceConfigurationPluginManager.Factory.ByType(string.IsNullOrEmpty(overridenType) ? device.DeviceType : overridenType);
				if (plugin != null)
					return plugin.Show(settings, System.Threading.Thread.CurrentThread.CurrentUICulture, JalvaRel.Configuration.AccessLevel.Owner, caller, null).DialogResult;
				return 0;
			}
		}
	}
}
