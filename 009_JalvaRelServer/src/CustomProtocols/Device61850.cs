/*
 * Keeps a device's IEC 61850 endpoint and its signal paths, loaded once from the database by Init.
 * Paths in '$' form are rewritten into the slash-and-dot form used for reads.
 */
using System.Collections.Concurrent;
using System.Linq;

using JalvaRel.Server.DB;

namespace JalvaRel.Server.CustomProtocols
{
	public class Device61850
	{
		/// <summary>
		/// Keyed by the signal keys returned from the database. Connection61850.Read joins these
		/// keys to register addresses.
		/// </summary>
		public ConcurrentDictionary<int, IedVariableInfo> Paths { get; } = new ConcurrentDictionary<int, IedVariableInfo>();

		public Device61850(uint id)
		{
			Id = id;
		}

		public void Init(DeviceInfo device)
		{
			Ip = device.Attributes[(uint)BaseDeviceAttribute.Ip];
			Port = System.Convert.ToInt32(device.Attributes[(uint)BaseDeviceAttribute.Port]);

			var paths = SqlCommands.GetSclPathsOfSignals(device.Registers.Select(r => r.Id).ToArray());

			foreach (var p in paths)
			{
				// Entries already present are kept, so any paths resolved on them survive a
				// repeated Init.
				if (!Paths.ContainsKey(p.Key))
				{
					string path = p.Value;

					// Example: "LD0$MMXU1$TotW" becomes "LD0/MMXU1.TotW"; the first part is
					// followed by '/', the rest are joined by '.'. A functional constraint after the
					// LN is dropped, so "LD0$MMXU1$MX$TotW" gives the same.
					if (path.Contains('$'))
					{
						// Only the third part is dropped, and only when it names a functional
						// constraint. For example, "LD0$MMXU1$MX$TotW$mag$f" keeps LD0, MMXU1,
						// TotW, mag and f, which gives "LD0/MMXU1.TotW.mag.f".
						string[] lnDoda = path.Split(new[] { '$' }).Where((s, i) => i != 2 || !System.Enum.IsDefined(typeof(IEC61850.Common.FunctionalConstraint), s)).ToArray();

						var lnPath = new System.Text.StringBuilder();
						for (int i = 0; i < lnDoda.Length; i++)
						{
							lnPath.Append(lnDoda[i]);

							if (i == 0)
							{
								lnPath.Append('/');
								continue;
							}

							if (i < lnDoda.Length - 1)
								lnPath.Append('.');
						}

						path = lnPath.ToString();
					}

					Paths.TryAdd(p.Key, new IedVariableInfo(path));
				}
			}

			// Built from the same Ip:Port format as Connection61850.Key, so it can be used to look
			// up the shared connection.
			Key = $"{Ip}:{Port}";
		}

		public string Key { get; private set; }

		public string Ip { get; set; }

		public int Port { get; set; }

		public uint Id { get; }
	}
}
