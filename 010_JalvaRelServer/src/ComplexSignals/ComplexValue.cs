/*
 * Wraps one signal sample (value, state, timestamp, device and address) and offers helper methods
 * that compute further values against that sample. History-based helpers take a window ending at
 * Time and read it through DataStorageService.Current or SqlCommands. Growth helpers reduce the
 * window to an hourly series and fit it with ASqr. PD amplitude helpers read the device blocks
 * held in DeviceReference and LastBlocks. Modbus helpers first look up the device through
 * ComplexSignalProcessor.Context. Most helpers catch every exception and return a fixed value
 * (NaN, 0, -1, null or false) instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalvaRel.Data;
using System.Text;
using JalvaRel.Server.DB;
using netExtensionLib.Asqr;
using JalvaRel.Server.Diagnostic;
using SqlCommands = JalvaRel.Server.DB.SqlCommands;
using JalvaRel.Server.Location;

namespace JalvaRel.Server.ComplexSignals
{
		/// <summary>
		/// Every query below is anchored to this instance's Device, Address and Time, so set them
		/// before calling any helper.
		/// </summary>
		public class ComplexValue : ISignalValue
		{
				public uint SignalId { get; set; }
				public double Value { get; set; }
				public int State { get; set; }
				/// <summary>
				/// Defaults to the construction moment; history windows, log stamps and measure
				/// writes all use this value rather than the current clock.
				/// </summary>
				private DateTime _time = DateTime.Now;
				public DateTime Time
				{
						get => _time;
						set => _time = value;
				}
				/// <summary>
				/// Stays null until the first LogMessage call creates it.
				/// </summary>
				private List<Logmessage> _logmessages;

				internal List<Logmessage> Logmessages
				{
						get => _logmessages;
						set => _logmessages = value;
				}

// ReSharper disable once InconsistentNaming
				private DateTime _changeTime = DateTime.MinValue;

				/// <summary>
				/// Starts at DateTime.MinValue until something assigns a real change time.
				/// </summary>
				public DateTime ChangeTime
				{
						get => _changeTime;
						set => _changeTime = value;
				}

				public int Device { get; set; }
				public int Address { get; set; }
				/// <summary>
				/// One Random is shared by every ComplexValue, so all instances draw from the same
				/// sequence.
				/// </summary>
				private static Random StaticRandom { get; } = new Random();

				public Random Random => StaticRandom;

				/// <summary>
				/// GetAveragePdAmplitude and GetPeakPdAmplitude return NaN while this or LastBlocks
				/// is null.
				/// </summary>
				internal DeviceInfo DeviceReference { get; set; }

				internal IEnumerable<IDataBlock> LastBlocks { get; set; }


// ReSharper disable once AccessToStaticMemberViaDerivedType
				[MTDescription("Adds a message to a system log", "message; caller; state (0,1,2)", new[] { "message", "caller", "state" })]
				public void LogMessage(string message, string caller, int state)
				{
						try
						{
								// The list is created lazily so samples that never log carry no
								// list.
								if (_logmessages == null)
								{
										_logmessages = new List<Logmessage>();
								}

								// Messages are stamped with the sample's Time, not with the moment
								// of logging.
								_logmessages.Add(new Logmessage(message, caller, state, Time));
						}
						catch (Exception e)
						{

						}
				}
				public void LogMessage(string message, int state)
				{
						try
						{
								// Delegates to the three-argument overload with no caller.
								LogMessage(message, null, state);
						}
						catch (Exception e)
						{

						}
				}
				public void LogMessage(int state)
				{
						try
						{
								// Delegates with neither message nor caller, recording only the
								// state.
								LogMessage(null, null, state);
						}
						catch (Exception e)
						{

						}
				}
				[MTDescription("Return system information (battery charge, status)", "<void>", new string[] { })]
				public SystemInformation GetSystemInformation()
				{
						return SystemEnviroment.GetSystemInformation();
				}

				[MTDescription("Write modbus register", "register address,value", new[] { "address", "value" })]
				public bool ModbusWrite(ushort address, ushort value)
				{
						try
						{

								// Without a processor context there is no device list, so the
								// write reports failure.
								if (ComplexSignalProcessor.Context == null)
										return false;
								// The device is matched by UniqueId against this sample's Device;
								// if none matches, device is null and the later device.Id access
								// lands in the catch, returning false.
								var device = ComplexSignalProcessor.Context?.GetDevices(d => d.UniqueId == Device).FirstOrDefault();
								// Checks the busy map three times and sleeps one second on each
								// busy hit, so the wait adds up to at most three seconds.
								for (int i = 0; i < 3; i++)
								{
										if (ComplexSignalProcessor.Context.Busy.ContainsKey(device.Id))
										{
												Thread.Sleep(1000);
										}
								}
								// A device that is still busy after the waits is not written to.
								if (ComplexSignalProcessor.Context.Busy.ContainsKey(device.Id))
										return false;
								// The master is disposed when the block ends, and true is returned
								// only once WriteSingleRegister has finished without throwing.
								using (var master = DataStorageService.Current.CreateMorbusMaster(device))
								{
										master.WriteSingleRegister(device.Address, address, value);
										return true;
								}
						}
						catch (Exception e)
						{
								return false;
						}
				}

				[MTDescription("Return specific bit of value", "bitNum", new[] { "bitNum" })]
				public double Bit(int bitNum)
				{
						try
						{
								// Value is truncated to int first; for example, Value 6.9 becomes
								// 6 (binary 110), so Bit(1) gives 1 and Bit(0) gives 0.
								return GetBit((int)Value, bitNum);
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}

				private static int GetBit(int b, int bitNumber)
				{
						// Masks the single bit; bitNumber 2 on 6 gives 6 & 4 = 4, which is
						// non-zero, so the result is 1.
						if ((b & (1 << bitNumber)) == 0)
						{
								return 0;
						}
						return 1;
				}

				[MTDescription("Sending Modbus F71 command", "command", new[] { "command" })]
				public string F71(string command)
				{
						try
						{
								// Returns null rather than false on every failure path, which
								// keeps the string return type.
								if (ComplexSignalProcessor.Context == null)
										return null;

								var device = ComplexSignalProcessor.Context?.GetDevices(d => d.UniqueId == Device).FirstOrDefault();
								// Uses the same three-check, one-second busy wait as ModbusWrite.
								for (int i = 0; i < 3; i++)
								{
										if (ComplexSignalProcessor.Context.Busy.ContainsKey(device.Id))
										{
												Thread.Sleep(1000);
										}
								}
								if (ComplexSignalProcessor.Context.Busy.ContainsKey(device.Id))
										return null;

								using (var master = DataStorageService.Current.CreateMorbusMaster(device))
								{
										// The command goes out as ASCII bytes, and the reply's
										// CustomDataArray is decoded back as ASCII.
										var result = master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes(command));
										// A missing or empty reply payload falls through to null.
										if (result?.CustomDataArray != null && result.CustomDataArray.Length > 0)
										{
												return Encoding.ASCII.GetString(result.CustomDataArray);
										}
								}
								return null;
						}
						catch (Exception e)
						{
								return null;
						}
				}

				[MTDescription("Writes value of local tag to database", "tag address,value", new[] { "address", "value" })]
				public void SetLocalTag(int address, double value)
				{
						try
						{
								if (ComplexSignalProcessor.Context == null)
										return;

								var device = ComplexSignalProcessor.Context?.GetDevices(d => d.UniqueId == Device).FirstOrDefault();
								// No matching device means no device.Id to record with the
								// measure, so nothing is written.
								if (device == null)
										return;
								// Looks up the database signal for the given address on this
								// sample's Device; an unknown address writes nothing.
								var sid = SqlCommands.ResolveSignalId(Device, address);
								if (sid == null)
										return;
								// The measure is stored with this sample's Time and the database
								// id of the device found above.
								SqlCommands.AddMeasure(sid.Value, value, -1, Time, true, false, 0, device.Id);

						}
						catch (Exception e)
						{

						}
				}
				[MTDescription("Returns value of local tag", "tag address", new[] { "address" })]
				public ComplexValue GetLocalTag(int address)
				{
						try
						{
								if (ComplexSignalProcessor.Context == null)
										return null;
								// Reads the last stored value for the given address on the same
								// Device; null without a context or on any error.
								return DataStorageService.Current.GetLastValue(Device, address, out _);
						}
						catch (Exception e)
						{
								return null;
						}
				}

				[MTDescription("Returns value and time from external variable storage", "sensor, channel", new[] { "sensor", "channel" })]
				public ComplexValue QueryExternalVariable(string sensor, string channel)
				{
						// Builds a fresh ComplexValue with only Value and Time set; Device,
						// Address and State keep their defaults.
						if (SqlCommands.QueryExternalVariable(sensor, channel, out var val, out var time))
						{
								return new ComplexValue() { Value = val, Time = time };
						}
						return null;
				}

				[MTDescription("Returns value and time from custom variable storage", "subsystemId, channel, key, timeToMinAdd,timeFromMinSub", new[] { "subsystemId", "channel", "key" })]
				public ISignalValue QueryCustomVariable(uint subsystemId, uint channel, string key, int timeToMinAdd = 1, int timeFromMinSub = 5)
				{
						// The window ends timeToMinAdd minutes after Time and spans timeFromMinSub
						// minutes; with the defaults and Time 12:00 it runs 11:56 to 12:01.
						var to = Time.AddMinutes(timeToMinAdd);
						var from = to.Subtract(TimeSpan.FromMinutes(timeFromMinSub));
						var vars = SqlCommands.GetCustomVariableHistory(subsystemId, (uint)Device, channel, key, from, to, 1);
						if (vars == null)
								return null;
						// Returns the first history item, or null when the query yields nothing.
						return vars.FirstOrDefault();
				}

				[MTDescription("Returns value from external variable storage", "sensor, channel", new[] { "sensor", "channel" })]
				public double QueryExternalVariableValue(string sensor, string channel)
				{
						// The same lookup as QueryExternalVariable, but a miss gives NaN instead
						// of null.
						if (SqlCommands.QueryExternalVariable(sensor, channel, out var val, out var time))
						{
								return val;
						}
						return double.NaN;
				}

				[MTDescription("Returns event count vor last N days", "days", new[] { "365" })]
				public double GetEventCount(int days)
				{
						try
						{
								var time = Time;
								// Counts events in the window from days before Time up to Time,
								// for the signal behind this Device and Address.
								var fromDate = time.Subtract(TimeSpan.FromDays(days));
								var sid = SqlCommands.ResolveSignalId(Device, Address);
								if (sid == null)
										return double.NaN;
								return SqlCommands.GetEventCountByItem(sid.Value, fromDate, time);
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}

				[MTDescription("Returns alarm factor of device ancestor object", "<void>", new string[] { })]
				public double GetAlarmFactor()
				{
						return SqlCommands.GetAlarmFactorByDevice(Device);
				}
				[MTDescription("Returns minutes from last value change", "<void>", new string[] { })]
				public double MinutesFromLastChange()
				{
						return MinutesFromLastDB();
				}
				public double MinutesFromLastDB()
				{
						try
						{
								// Uses the newest stored value for this Device and Address, not
								// this instance's own Time.
								var value = DataStorageService.Current.GetLastValue(Device, Address, out _);
								if (value != null)
								{
										// Measured against the current clock, so the result keeps
										// growing between calls; a missing value or an error
										// yields 0.
										var c = DateTime.Now - value.Time;
										return c.TotalMinutes;
								}
								return 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}
				[MTDescription("Returns variable history", "days", new[] { "20" })]
				public IEnumerable<ComplexValue> GetHistory(double days)
				{
						try
						{
								// The window is [Time − days, Time]. Select is deferred, so the
								// ComplexValue copies are built only while the caller enumerates
								// them.
								return DataStorageService.Current
										.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)),
														Time)
										.Select(h => new ComplexValue() { Time = h.Time, Value = h.Value, Device = Device, Address = Address, State = h.State });
						}
						catch (Exception e)
						{
								return new ComplexValue[0];
						}
				}
				[MTDescription("Returns PD Expert rule code;", "channel", new[] { "check=true", "int defectCandidate=ushort.MaxValue" })]
				public double GetPDExpertCode(int channel, bool check = true, int defectCandidate = ushort.MaxValue)
				{
						try
						{
								// When check is true and the channel's maximum diagnostic state is
								// 0, the stored code is not read and 0 is returned.
								if (check && GetMaxDiagnosticState(channel) == 0)
								{
										return 0;
								}

								var val = SqlCommands.GetPDExpertCode((uint)Device, channel);
								// Any code above int.MaxValue / 2 (1073741823) is replaced by
								// defectCandidate, which defaults to 65535.
								if (val > int.MaxValue / 2)
										val = defectCandidate;
								return val;
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}

				[MTDescription("Returns device status (\"0\": OK, \"1\": Has errors, \"2\": Not connected, \"-1\":  execution error)", "", new string[] { })]
				public int GetDeviceCondition()
				{
						try
						{
								return SqlCommands.GetDeviceCondition((uint)Device);
						}
						catch (Exception e)
						{
								return -1;
						}
				}

				[MTDescription("Returns max diagnostic state;", "channels (params int[] channels)", new string[] { })]
				public double GetMaxDiagnosticState(params int[] channels)
				{
						try
						{
								// Passes all requested channels in one call; an exception gives
								// NaN.
								return SqlCommands.GetMaxDiagState((uint)Device, channels);
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}

				[MTDescription("Returns grow rate in percents per month (Ordinary Least Squares); result can't be positive", "days: number of days; minDays: minimum value of days to start calculate"
						, new[] { "days", "minDays" })]
				public double GrowRateMonthNegative(double days, double minDays)
				{
						try
						{
								// Growth is computed only if the window holds at least minDays
								// days of data; otherwise the result is 0.
								var hasData = SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays);
								// Passing false clamps the month rate to zero or below.
								return hasData ? GetMonthGrowSpeed(
										DataStorageService.Current
												.GetHistoryConverted((ushort)Address, (uint)Device,
														Time.Subtract(TimeSpan.FromDays(days)), Time), false)
										: 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}

				[MTDescription("Returns grow rate in percents per year (Ordinary Least Squares); result can't be positive", "days: number of days; minDays: minimum value of days to start calculate", new[] { "days", "minDays" })]
				public double GrowRateYearNegative(double days, double minDays)
				{
						try
						{
								var hasData = SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays);
								// Passing false clamps the year rate to zero or below.
								return hasData ? GetYearGrowSpeed(
												DataStorageService.Current
												.GetHistoryConverted((ushort)Address, (uint)Device,
														Time.Subtract(TimeSpan.FromDays(days)), Time), false)
												: 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}
				[MTDescription("Returns grow rate in percents per month (Averaged values)", "days: number of days; minDays: minimum value of days to start calculate;dBScale (0 or 1)", new[] { "days", "minDays" })]
				public double GrowRateMonthAvg(double days, double minDays, uint dBScale = 0)
				{
						try
						{
								var hasData = SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays);

								if (hasData)
								{
										var history = DataStorageService.Current
												.GetHistoryConverted((ushort)Address, (uint)Device,
														Time.Subtract(TimeSpan.FromDays(days)), Time);

										double average = 0.0;
										double deltaX = 0.0;
										double deltaY = 0.0;
										double tempX = 0.0; // переменная для хранения предыдущего значения оси x пары данных (на предыдущей итерации цикла)
										double tempY = 0.0; // переменная для хранения предыдущего значения оси y пары данных (на предыдущей итерации цикла)
										double tmpSumX = 0.0; // временные переменные дл
										double tmpSumY = 0.0; // хранения сумм при подсчете параметров UtSr по "Методу трех сигм с учетом экспоненциального сглаживания"
										double tmpSumX2 = 0.0; // методических указаний "Диагностика загрязнения воздухоподводящего тракта электродвигателей на основе анализа нейронных сетей"
										double tmpSumXY = 0.0;
										double tmpSumSummXY = 0.0; // временные переменные для хранения результатов суммирования отдельных частей выражения
										double tmpSummX = 0.0; // в формуле подсчета параметра UtSr
										double tmpSummY = 0.0; //
										double Srx = 0.0; // мат. ожидание по x
										double Sry = 0.0; // мат. ожидание по y
										double k = 0.0; // угловой коэффициент aUtSr
										double m = 0.0; // смещение bUtSr
										uint n = 0; // индекс вводимого значения (счетчик посчитанных тренд-параметров)
										uint kSmootZena = 0; // индекс вводимого значения (каждое k-ое значение из изначального ряда данных, сгладившее обучающую выборку)
										// An empty or missing history gives 0 before any trend
										// state is touched.
										if (history == null || history.Count == 0)
												return 0;
										// X values are measured in days from the first sample;
										// endTime is not used in the calculation.
										var startTime = history[0].Time;
										var endTime = history[history.Count - 1].Time;
										for (int j = 0; j < history.Count; j++)
										{
												var hi = history[j];
												// For example, a sample taken 36 hours after the
												// first one gets deltaX 1.5.
												deltaX = (hi.Time - startTime).TotalDays;
												deltaY = hi.Value;
												// пересчет Ut_Sr когда текущее значение x превышает размер интервала контроля (trendDepth)
												TrendCalculator.AvgTrendCalc(ref average, ref deltaX, ref deltaY, ref tempX, ref tempY, ref tmpSumX, ref tmpSumY, ref tmpSumX2,
														ref tmpSumXY, ref tmpSumSummXY, ref tmpSummX, ref tmpSummY, ref Srx, ref Sry, ref k, ref m, ref n, ref kSmootZena, dBScale);

												// Stores the current pair so the next call sees it
												// as the previous point.
												tempX = deltaX;
												tempY = deltaY;
										}
										// Srx left by the trend calculation is turned into a
										// percentage; Srx 1.05 gives 5, and anything below 1 gives
										// 0.
										return Srx < 1 ? 0 : (Srx - 1) * 100;
								}
								return 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}

				[MTDescription("Returns grow rate in percents per month (Ordinary Least Squares)", "days: number of days; minDays: minimum value of days to start calculate", new[] { "days", "minDays" })]
				public double GrowRateMonth(double days, double minDays)
				{
						try
						{
								var hasData = SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays);
								return hasData ? GetMonthGrowSpeed(
												DataStorageService.Current
												.GetHistoryConverted((ushort)Address, (uint)Device,
														Time.Subtract(TimeSpan.FromDays(days)), Time))
										: 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}

				[MTDescription("Returns grow rate in percents per year (Ordinary Least Squares)", "days: number of days; minDays: minimum value of days to start calculate", new[] { "days", "minDays" })]
				public double GrowRateYear(double days, double minDays)
				{
						try
						{
								var hasData = SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays);
								return hasData ? GetYearGrowSpeed(
												DataStorageService.Current
												.GetHistoryConverted((ushort)Address, (uint)Device,
														Time.Subtract(TimeSpan.FromDays(days)), Time))
										: 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}

				/// <summary>
				/// Reduces the history to hourly points and fits them with ASqr, indexed by
				/// DateTime ticks. The rate is (valueNow / valueMonthAgo − 1) × 100, where both are
				/// values Fi returns: one at the last raw sample and one 30 days earlier. For
				/// example, 50 then and 55 now gives 10. The positive flag clamps the sign; NaN,
				/// infinite or too-sparse results give 0.
				/// </summary>
				private static double GetMonthGrowSpeed(IEnumerable<HistoryItem> history, bool positive = true)
				{
						try
						{
								var historyTrend = TrendRpeProcessor.GetByHourHistory(history);
								// A fit needs at least two hourly points.
								if (historyTrend.Count > 1)
								{
										var last = history.LastOrDefault();
										if (last != null)
										{
												bool isEmpty = true;
												// Row 0 holds the time in ticks and row 1 the value,
												// for each hourly point.
												var values = new double[2, historyTrend.Count];
												for (int i = 0; i < historyTrend.Count; i++)
												{
														values[0, i] = historyTrend[i].Time.Ticks;
														values[1, i] = historyTrend[i].Value;
														// isEmpty stays true only while every value seen so
														// far is within 1e-8 of zero; the first non-zero
														// value switches it off for good.
														if (isEmpty)
																isEmpty=Math.Abs(historyTrend[i].Value) < 0.00000001;
														
												}
												// A series of all zeros has no meaningful ratio, so
												// it yields 0.
												if (isEmpty)
														return 0;
												var asqrApp = new ASqr(values, historyTrend.Count);
												var dataPrevious = last.Time.Subtract(TimeSpan.FromDays(30));
												var valueMonthAgo = asqrApp.Fi(dataPrevious.Ticks);
												var valueNow = asqrApp.Fi(last.Time.Ticks);
												if (!double.IsNaN(valueMonthAgo) && !double.IsInfinity(valueMonthAgo))
												{
														double growSpeed = ((valueNow / valueMonthAgo) - 1) * 100;
														// A zero result at the earlier point makes the ratio
														// infinite or NaN, which is reported as 0.
														if (double.IsNaN(growSpeed) || double.IsInfinity(growSpeed))
																growSpeed = 0;
														if (positive)
														{
																if (growSpeed < 0)
																		growSpeed = 0;
														}
														else
														{
																if (growSpeed > 0)
																		growSpeed = 0;
														}
														
														return growSpeed;
												}

												return 0;
										}
								}
								return 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}
				/// <summary>
				/// Works like GetMonthGrowSpeed, but compares the Fi value 365 days after the last
				/// sample with the value at the last sample. For example, 100 now and 110 a year
				/// later gives 10 percent.
				/// </summary>
				private static double GetYearGrowSpeed(IEnumerable<HistoryItem> history, bool positive = true)
				{
						try
						{
								var historyTrend = TrendRpeProcessor.GetByHourHistory(history);
								if (historyTrend.Count > 1)
								{
										var last = history.LastOrDefault();
										if (last != null)
										{
												bool isEmpty = true;
												var values = new double[2, historyTrend.Count];
												for (int i = 0; i < historyTrend.Count; i++)
												{
														values[0, i] = historyTrend[i].Time.Ticks;
														values[1, i] = historyTrend[i].Value;
														if (isEmpty)
																isEmpty = Math.Abs(historyTrend[i].Value) < 0.00000001;

												}
												if (isEmpty)
														return 0;
												var asqrApp = new ASqr(values, historyTrend.Count);
												
												var valueNow = asqrApp.Fi(last.Time.Ticks);
												// Despite its name, dataPrevious here lies one year
												// after the last sample.
												var dataPrevious = last.Time.AddDays(365);
												var valueYearAfter = asqrApp.Fi(dataPrevious.Ticks);
												if (!double.IsNaN(valueNow) && !double.IsInfinity(valueNow))
												{
														double growSpeed = ((valueYearAfter / valueNow) - 1) * 100;
														if (double.IsNaN(growSpeed) || double.IsInfinity(growSpeed))
																growSpeed = 0;
														if (positive)
														{
																if (growSpeed < 0)
																		growSpeed = 0;
														}
														else
														{
																if (growSpeed > 0)
																		growSpeed = 0;
														}
														return growSpeed;
												}
												return 0;
										}
								}
								return 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}

				[MTDescription("Returns averaged value (Rolling Average)", "hours: number of hours", new[] { "hours" })]
				public double RollingAverage(double hours, double? maxAbsSigma = null)
				{
						try
						{
								// Hours are converted to days for GetHistory; for example, 12
								// hours becomes 0.5 days.
								var ht = GetHistory(TimeSpan.FromHours(hours).TotalDays).ToArray();
								// Fewer than three samples are not averaged, and the result is
								// NaN.
								if (ht.Length < 3)
										return double.NaN;
								return ThreeSigmaAverage(ht, v => v.Value, maxAbsSigma);
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}

				/// <summary>
				/// Averages only the values within three standard deviations of the mean. For 10,
				/// 10, 10, 40 the mean is 17.5 and sigma is about 12.99, so all four are kept and
				/// 17.5 is returned. With maxAbsSigma 2 the band is 11.5 to 23.5, every value is
				/// dropped, and the result is NaN. The input is enumerated three times.
				/// </summary>
				private static double ThreeSigmaAverage<T>(IEnumerable<T> values, Func<T, double> selector,
						double? maxAbsSigma = null)
				{
						var avg = values.Average(selector);
						// This is the population standard deviation, averaging the squared
						// deviations over all n values.
						var sigma = Math.Sqrt(values.Select(selector).Select(v => Math.Pow(v - avg, 2)).Average());
						// maxAbsSigma caps sigma and narrows the band, which drops more outliers.
						if (maxAbsSigma.HasValue && Math.Abs(sigma) > maxAbsSigma.Value)
						{
								sigma = maxAbsSigma.Value;
						}
						var sigma3 = sigma * 3;
						var min = avg - sigma3;
						var max = avg + sigma3;

						var val = 0.0;
						var tmpC = 0;
						foreach (var v in values.Select(selector))
						{
								if (v < min || v > max) continue;
								val += v;
								tmpC++;

						}

						if (tmpC == 0)
						{
								return double.NaN;
						}

						return val / tmpC;
				}

				[MTDescription("Returns absolute vale change (Ordinary Least Squares)", "days: number of days", new[] { "days" })]
				public double AbsChange(double days)
				{
						try
						{
								// Fits the window ending at Time and takes the fitted value from
								// days ago.
								var valueIn = GetValueIn(DataStorageService.Current
										.GetHistoryConverted((ushort)Address, (uint)Device,
												Time.Subtract(TimeSpan.FromDays(days)), Time), days);
								if (valueIn != null)
								{
										// The change is the current Value minus that fitted past
										// value; with no usable fit the result is 0.
										return Value - valueIn.Value;
								}
								return 0;
						}
						catch (Exception e)
						{
								return 0;
						}
				}
				private static double? GetValueIn(IEnumerable<HistoryItem> history, double days)
				{
						try
						{
								// Windows of two days or less are fitted on raw samples; longer
								// windows are first reduced to hourly points.
								var historyTrend = days <= 2
									? history.ToList()
										: TrendRpeProcessor.GetByHourHistory(history);
								if (historyTrend.Count > 1)
								{
										var last = history.LastOrDefault();
										if (last != null)
										{
												var values = new double[2, historyTrend.Count];
												for (int i = 0; i < historyTrend.Count; i++)
												{
														values[0, i] = historyTrend[i].Time.Ticks;
														values[1, i] = historyTrend[i].Value;
												}
												var asqrApp = new ASqr(values, historyTrend.Count);

												// The look-back is measured from the last raw
												// sample, which may be earlier than Time.
												var dataPrevious = last.Time.Subtract(TimeSpan.FromDays(days));
												var valueIn = asqrApp.Fi(dataPrevious.Ticks);
												// A NaN or infinite Fi result gives null, which
												// AbsChange turns into 0.
												if (!double.IsNaN(valueIn) && !double.IsInfinity(valueIn))
												{ 
														return valueIn;
												}

												return null;
										}
								}
								return null;
						}
						catch (Exception e)
						{
								return null;
						}
				}

				public double PDLocation(uint device0, int channel0, uint device1, int channel1, string deviceType = "GIS-DM")
				{
						try
						{
								// Hands the sample's Time to the location calculation; any
								// exception gives NaN.
								return GisShematicProcessor.Current.PDLocation(device0, channel0, device1, channel1, Time, deviceType);
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}

				public override string ToString()
				{
						// Formats as [time - value (state)], with the value rounded to three
						// decimals.
						return $"[{Time} - {Math.Round(Value, 3)} ({State})]";
				}

				[MTDescription("Returns average pd amplitude", "channel number (starting from 0)", new[] { "channel" })]
				public double GetAveragePdAmplitude(int channel)
				{
						try
						{
								// Both the device and its last data blocks are needed to decode
								// channel signals.
								if (DeviceReference == null || LastBlocks == null)
										return double.NaN;
								var signals = DefaultHandlers.Items.GetSignalsNoError(DeviceReference.Type, LastBlocks);
								if (signals == null)
										return double.NaN;

								var ch = signals.FirstOrDefault(c => c.Number == channel);
								if (ch == null)
								{
										return double.NaN;
								}
								// The fallback when no usable pulses exist: 0 for HF channels, −75
								// for electric ones, NaN otherwise.
								var def = double.NaN;
								if (ch.IsHF)
										def = 0;
								else if (ch.MeasurementType == MeasurementType.Electric)
										def = -75;

								// A channel with an enabled, non-empty matrix is averaged from the
								// matrix; otherwise the raw pulses are used.
								var matrix = signals.Matrix?.FirstOrDefault(i => i.Channel == channel && i.IsEnabled && i.Items.Count > 0);
								if (matrix == null)
								{
										// Only pulses accepted by ComplexPulseTools.CanUsePulse
										// count; HF amplitudes are averaged as absolute values.
										var data = ch.Where(i => ComplexPulseTools.CanUsePulse(i)).ToList();
										if (data.Count == 0)
												return def;
										if (ch.IsHF)
										{
												return data.Average(i => Math.Abs(i.ActualAmplitude));
										}
										return data.Average(i => i.ActualAmplitude);

								}
								// Each matrix row Y is mapped onto MinAmp..MaxAmp and weighted by
								// its Count. With My 10, MinAmp −80 and MaxAmp −20, rows Y 0 and Y
								// 9 with Count 2 each map to −80 and −20, which averages to −50.
								var val = 0.0;
								int cnt = 0;
								if (ch.IsHF)
								{
										foreach (var device in matrix.Items)
										{
												val += Math.Abs(Scale(device.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp)) * device.Count;
												cnt += device.Count;
										}
								}
								else
								{
										foreach (var device in matrix.Items)
										{
												val += Scale(device.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp) * device.Count;
												cnt += device.Count;
										}
								}
								// Divides by the total count over all matrix items, not by the
								// number of items.
								val /= cnt;
								return val;
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}
				[MTDescription("Returns peak pd amplitude", "channel number (starting from 0)", new[] { "channel" })]
				public double GetPeakPdAmplitude(int channel)
				{
						try
						{
								if (DeviceReference == null || LastBlocks == null)
										return double.NaN;
								var signals = DefaultHandlers.Items.GetSignalsNoError(DeviceReference.Type, LastBlocks);
								if (signals == null)
										return double.NaN;

								var ch = signals.FirstOrDefault(c => c.Number == channel);
								if (ch == null)
								{
										return double.NaN;
								}
								var def = double.NaN;
								if (ch.IsHF)
										def = 0;
								else if (ch.MeasurementType == MeasurementType.Electric)
										def = -75;

								// Same source selection as in GetAveragePdAmplitude, but the
								// maximum is taken instead of the average.
								var matrix = signals.Matrix?.FirstOrDefault(i => i.Channel == channel && i.IsEnabled && i.Items.Count > 0);
								if (matrix == null)
								{
										var data = ch.Where(i => ComplexPulseTools.CanUsePulse(i)).ToList();
										if (data.Count == 0)
												return def;
										if (ch.IsHF)
										{
												return data.Max(i => Math.Abs(i.ActualAmplitude));
										}
										return data.Max(i => i.ActualAmplitude);

								}
								// Starting at double.MinValue lets the first scaled row always
								// replace the value.
								var val = double.MinValue;
								
								if (ch.IsHF)
								{
										foreach (var device in matrix.Items)
												val = Math.Max(Math.Abs(Scale(device.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp)),val);
								}
								else
								{
										foreach (var device in matrix.Items)
												val = Math.Max(Scale(device.Y, 0, matrix.My - 1, matrix.MinAmp, matrix.MaxAmp), val);
								}
								
								return val;
						}
						catch (Exception e)
						{
								return double.NaN;
						}
				}
				/// <summary>
				/// Maps value linearly from min..max onto minScale..maxScale and clamps the result
				/// to that range. For example, 5 over 0..9 onto −80..−20 gives about −46.67.
				/// </summary>
				protected static double Scale(double value, double min, double max, double minScale, double maxScale)
				{

						var ret = minScale + (value - min) / (max - min) * (maxScale - minScale);
						// When max equals min the division yields NaN or Infinity, and minScale is
						// returned.
						if (double.IsNaN(ret) || double.IsInfinity(ret))
								return minScale;
						if (ret < minScale) { return minScale; }
						if (ret > maxScale) { return maxScale; }

						return ret;
				}
		}
}
