/*
 * Serves IEC 61850 reads for devices by caching a Device61850 per device id and a Connection61850
 * per IP:port key. Devices that share an endpoint share one connection and its lock. ReadData
 * builds these on first use and hands the read to the connection.
 */
using System;
using System.Collections.Concurrent;

using JalvaRel.Server.DB;

namespace JalvaRel.Server.CustomProtocols
{
	[HandlerDeviceType(null, CustomProtocolHandlerType.ProtocolBased, "IEC 61850 MMS Client")]
	public class CustomHandler61850 : ICustomProtocolHandler, IDisposable
	{
		public CustomProtocolHandlerType Type =>CustomProtocolHandlerType.ProtocolBased;


		public string ProtocolId => "IEC 61850 MMS Client";

		public bool CanConvertValue { get { return false;} }

		public string DeviceType { get {return null; } }

		public void Dispose()
		{
		}

		public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
		{
			try
			{
				// A device is only built when it has registers and both Ip and Port attributes.
				// Otherwise d stays null and the method returns null.
				if (!Devices.TryGetValue(device.Id, out Device61850 d)
					&& device.Registers.Count > 0
					&& device.Attributes.ContainsKey((uint)BaseDeviceAttribute.Ip)
					&& device.Attributes.ContainsKey((uint)BaseDeviceAttribute.Port))
				{
					// Once cached, the device is not rebuilt on later reads, so its paths are kept
					// for as long as it is cached.
					d = new Device61850(device.Id);
					d.Init(device);
					Devices.TryAdd(device.Id, d);
				}

				if (d == null) return null;

				if (!Connections.TryGetValue(d.Key, out Connection61850 connection))
				{
					connection = new Connection61850(d.Ip, d.Port);
					Connections.TryAdd(d.Key, connection);
				}

				return connection.Read(device, d);
			}
			catch (Exception e)
			{
				// Errors here return null rather than Disconnected.
				ServerLog.Instance?.Write("61850: " + e.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
				return null;
			}
		}

		public ConcurrentDictionary<uint, Device61850> Devices { get; } = new ConcurrentDictionary<uint, Device61850>();

		public ConcurrentDictionary<string, Connection61850> Connections { get; } = new ConcurrentDictionary<string, Connection61850>();
	}
}
