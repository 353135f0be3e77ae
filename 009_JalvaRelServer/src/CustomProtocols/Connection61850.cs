/*
 * Reads measured and status values from an IEC 61850 server over one shared client connection for
 * each IP and port. Read connects on demand, joins the device's configured paths to its registers
 * and reads them. On first use, a path's data attribute paths are resolved from the server's
 * variable specification, and the result is stored on the shared IedVariableInfo for later reads.
 * Read, Connect and Dispose all run under the same Lock, so callers sharing this connection are
 * serialized.
 */
using System;
using System.Linq;
using IEC61850.Client;
using IEC61850.Common;
using System.Threading;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.CustomProtocols
{
#pragma warning disable CS1591
	public class Connection61850 : IDisposable
#pragma warning restore CS1591
	{
		/// <summary>
		/// Held by Read, Connect and Dispose. C# locks are reentrant, so Read can call Connect and
		/// Connect can call Dispose while the lock is held.
		/// </summary>
		public object Lock { get; } = new object();

#pragma warning disable CS1591
		public Connection61850(string ip, int port)
#pragma warning restore CS1591
		{
			Ip = ip;
			Port = port;
			Key = $"{Ip}:{Port}";
		}

		public IedConnection Connection { get; private set; }

		public bool IsActive { get; set; }

		/// <summary>
		/// Asks the server for the path's specification under ST first, then under MX, and reports
		/// which one answered through fc. Returns null if both requests throw.
		/// </summary>
		public MmsVariableSpecification GetSpecification(string path, out FunctionalConstraint fc)
		{
			fc = FunctionalConstraint.ST;

			try
			{
				fc = FunctionalConstraint.ST;
				return Connection.GetVariableSpecification(path, FunctionalConstraint.ST);
			}
			catch
			{
				try
				{
					fc = FunctionalConstraint.MX;
					return Connection.GetVariableSpecification(path, FunctionalConstraint.MX);
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Returns Disconnected when no connection can be made or any exception escapes. Otherwise
		/// it returns one list holding a single measure with the values that could be read.
		/// </summary>
		public AddressRelatedList Read(DeviceInfo device, Device61850 iedDevice)
		{
			try
			{
				lock (Lock)
				{
					// IsActive is false at first and after a connection error, so this is where
					// reconnection happens.
					if (!IsActive) Connect();
					if (Connection == null)
					{
						return AddressRelatedList.Disconnected;
					}

					DateTime readTime = DateTime.Now;
					// An inner join of path keys with register addresses. Registers without a path
					// and paths without a register are left out.
					var forRead = iedDevice.Paths.Join(device.Registers, a => (uint)a.Key, b => b.Address, (a, b) => new { P = a, R = b });
					var result = new AddressRelatedList()
					{
						HasConnected = false
					};

					var measure = new CustomMeasure();

					foreach (var regs in forRead)
					{
						var pair = regs.P;

						// A path is resolved only once. Any value path it gets, or the marker set
						// below, makes IsUndefined false on later reads.
						if (pair.Value.IsUndefined)
						{
							var spec = GetSpecification(pair.Value.Path, out FunctionalConstraint fc);
							if (spec == null)
							{
								ServerLog.Instance?.Write($"61850: Unable to get variable specification ({pair.Value.Path})!", ServerLogType.DataRead, ServerLogGroup.Error);
								continue;
							}

							var type = spec.GetType();

							pair.Value.FC = fc;

							// For MX structures, mag.f is preferred and f is the fallback. Time
							// and quality paths are only looked for when mag.f is found.
							if (fc == FunctionalConstraint.MX)
							{
								switch (type)
								{
									case MmsType.MMS_STRUCTURE:

										var TmpSpecMag = spec.GetChildByName("mag.f");
										if (TmpSpecMag == null)
										{
											//Если Mag нет, то ищем сразу
											var TmpSpecF = spec.GetChildByName("f");
											if (TmpSpecF != null)
											{//Нашли, проверяем
												if (TmpSpecF.GetType() == MmsType.MMS_FLOAT)
												{//Да, это оно!
													pair.Value.ValuePath = pair.Value.Path + ".f";
													pair.Value.ValueType = MmsType.MMS_FLOAT;
												}//Нет, в данном случае мус не находим
											}
										}
										else
										{
											if (TmpSpecMag.GetType() == MmsType.MMS_FLOAT)
											{
												pair.Value.ValuePath = pair.Value.Path + ".mag.f";
												pair.Value.ValueType = MmsType.MMS_FLOAT;
												
												var TmpSpecT = spec.GetChildByName("t");
												if (TmpSpecT != null && TmpSpecT.GetType() == MmsType.MMS_UTC_TIME)
												{
													pair.Value.TimePath = pair.Value.Path + ".t";
												}

												var TmpSpecQ = spec.GetChildByName("q");
												if (TmpSpecQ != null && TmpSpecQ.GetType() == MmsType.MMS_BIT_STRING)
												{
													pair.Value.QualityPath = pair.Value.Path + ".q";
												}
											}
										}

										break;
									case MmsType.MMS_FLOAT:
										pair.Value.ValuePath = pair.Value.Path;
										break;
								}
							}
							else if (fc == FunctionalConstraint.ST)
							{
								switch (type)
								{
									// ST structures are only used when stVal is boolean. A plain
									// boolean path is read directly.
									case MmsType.MMS_STRUCTURE:
										var TmpSpecStVal = spec.GetChildByName("stVal");
										if (TmpSpecStVal != null && TmpSpecStVal.GetType() == MmsType.MMS_BOOLEAN)
										{
											pair.Value.ValuePath = pair.Value.Path + ".stVal";
											pair.Value.ValueType = MmsType.MMS_BOOLEAN;

											var TmpSpecT = spec.GetChildByName("t");
											if (TmpSpecT != null && TmpSpecT.GetType() == MmsType.MMS_UTC_TIME)
											{
												pair.Value.TimePath = pair.Value.Path + ".t";
											}

											var TmpSpecQ = spec.GetChildByName("q");
											if (TmpSpecQ != null && TmpSpecQ.GetType() == MmsType.MMS_BIT_STRING)
											{
												pair.Value.QualityPath = pair.Value.Path + ".q";
											}
										}
										break;

									case MmsType.MMS_BOOLEAN:
										pair.Value.ValuePath = pair.Value.Path;
										break;
								}
							}

							// Marks a path that resolved to nothing readable, so it is neither
							// looked up again nor read.
							if (string.IsNullOrEmpty(pair.Value.ValuePath)) pair.Value.ValuePath = "$$$$$";
						}

						if (!string.IsNullOrEmpty(pair.Value.ValuePath) && pair.Value.ValuePath != "$$$$$")
						{
							var value = Connection.ReadValue(pair.Value.ValuePath, pair.Value.FC);

							var v1 = pair.Value.GetValue(value);
							// NaN means a null value or an unsupported MMS type. Such values are
							// dropped.
							if (!double.IsNaN(v1))
							{
								result.HasConnected = true;
								result.IsFaulted = false;

								DateTime t = readTime;
								if (!string.IsNullOrEmpty(pair.Value.TimePath))
								{
									var tt = Connection.ReadValue(pair.Value.TimePath, pair.Value.FC);
									// Without a UTC time child, the value keeps readTime.
									if (tt.GetType() == MmsType.MMS_UTC_TIME)
										t = tt.GetUtcTimeAsDateTimeOffset().DateTime.ToLocalTime();
								}

								if (!string.IsNullOrEmpty(pair.Value.QualityPath))
								{
									var q = Connection.ReadQualityValue(pair.Value.QualityPath, pair.Value.FC);
									// A value whose quality is not GOOD is dropped, but
									// HasConnected has already been set true.
									if (q != null && q.Validity != Validity.GOOD)
										continue;
								}

								// All values share one measure, so its time ends up as that of the
								// last value kept. For example, if values time-stamped 10:00:01
								// and 10:00:03 are kept in that order, the measure shows 10:00:03.
								measure.Time = t;
								measure.Values.Add(regs.R.Address, v1);
							}
						}
					}

					// The measure is added even when no value was kept.
					result.Measures.Add(measure);
					return result;
				}
			}
			catch (IedConnectionException e)
			{
				// Only connection errors clear IsActive, which forces a reconnect on the next
				// Read.
				IsActive = false;
				ServerLog.Instance?.Write("61850: " + e.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
				return AddressRelatedList.Disconnected;
			}
			catch (Exception e)
			{
				ServerLog.Instance?.Write("61850: " + e.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
				return AddressRelatedList.Disconnected;
			}
		}

		public void Connect()
		{
			lock(Lock)
			{
				if (IsActive)
				{
					return;
				}

				try
				{
					// Drops any previous connection before a new one is made.
					Dispose();
					Connection = new IedConnection();
					Connection.Connect(Ip, Port);
					Connection.GetMmsConnection();
					IsActive = true;
				}
				catch (Exception e)
				{
					// After a failure, Connection is null and IsActive is false, so Read returns
					// Disconnected.
					Dispose();
					ServerLog.Instance?.Write("61850: " + e.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
				}
			}
		}

		public string Ip { get; }

		public int Port { get; }

		public string Key { get; set; }
		
		public void Dispose()
		{
			lock (Lock)
			{
				try
				{
					IsActive = false;
					Connection?.Dispose();
				}
				catch
				{
					// ignored
				}
				finally
				{
					// Set in finally, so Connection is cleared even if disposing throws.
					Connection = null;
				}
			}
		}
	}
}
