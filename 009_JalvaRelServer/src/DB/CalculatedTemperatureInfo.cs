using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.DB
{
	/// <summary>
	/// Расчётная информация о температуре по связанному с кабелем Датчику
	/// </summary>
	public class CalculatedTemperatureInfo
	{
		public List<DistValue> Temperature { get; set; }
		public List<DistValue> Reflectogram { get; set; }

		private readonly object _lock = new object();

		private readonly List<Tuple<double, double, DateTime>> _history = new List<Tuple<double, double, DateTime>>();

		/// <summary>
		/// Keeps one (max, avg, time) sample per minute for the last hour; does nothing while Max
		/// is null, so no sample is taken before the first measurement.
		/// </summary>
		public void UpdateHistory()
		{
			lock (_lock)
			{
				if (Max == null)
				{
					return;
				}
				DateTime now = DateTime.Now;
				if (_history.Count == 0)
				{
					_history.Add(new Tuple<double, double, DateTime>(Max.Value, Avg, now));
				}
				else
				{
					// Adds a new sample only when more than one minute has passed since the newest
					// one, so frequent calls do not fill the list.
					DateTime time = _history.Max(h => h.Item3);
					if ((now - time).TotalMinutes > 1)
					{
						_history.Add(new Tuple<double, double, DateTime>(Max.Value, Avg, now));
					}
				}
				// Drops samples older than one hour, so _history[0] is the oldest sample still
				// kept, normally about an hour old.
				foreach (Tuple<double, double, DateTime> item in _history.Where(i => (now - i.Item3).TotalHours > 1).ToArray())
				{
					_history.Remove(item);
				}
			}
		}

		/// <summary>
		/// Расчетная максимальная сила тока через провод
		/// </summary>
		public double? MaxCurrent { get; set; }

		/// <summary>
		/// Максимальная температура
		/// </summary>
		public DistValueData Max { get; set; }
		/// <summary>
		/// Минимальная температура
		/// </summary>
		public DistValueData Min { get; set; }

		/// <summary>
		/// Максимальная неконвертированная ацп
		/// </summary>
		public double MaxUnconverted { get; set; }
		/// <summary>
		/// Минимальная неконвертированная ацп
		/// </summary>
		public double MinUnconverted { get; set; }

		/// <summary>
		/// Средняя температура
		/// </summary>
		public double Avg { get; set; }

		/// <summary>
		/// Перегиб
		/// </summary>
		public DistValueData Cut { get; set; }

		/// <summary>
		/// Значение перегиба последнего интервала
		/// </summary>
		public double? SegmentCut { get; set; }

		/// <summary>
		/// Выдача расчетных значений температуры в поток
		/// </summary>
		/// <param name="offset">Смещение номеров каналов подключения</param>
		public IEnumerable<KeyValuePair<uint, double>> StreamValues(uint offset)
		{
			// The lock is taken on the first MoveNext and held across yields until enumeration
			// ends or is disposed, so consumers should enumerate promptly.
			lock (_lock)
			{
				yield return new KeyValuePair<uint, double>(1 + offset, Max == null ? 0 : Math.Round(Max.Value, 1));
				// Channel 2+offset is -1 when Max is unknown, so a missing maximum is not read as
				// distance 0.
				yield return new KeyValuePair<uint, double>(2 + offset, Max == null ? -1 : (uint)Max.Distance);
				// Trend over about an hour: with Max 42.3 and oldest kept max 40.0 this yields
				// 2.3.
				yield return new KeyValuePair<uint, double>(3 + offset, _history.Count > 0 && Max != null ? Math.Round(Max.Value - _history[0].Item1, 1) : 0);
				yield return new KeyValuePair<uint, double>(4 + offset, !double.IsNaN(Avg) ? Math.Round(Avg, 1) : 0);
				yield return new KeyValuePair<uint, double>(5 + offset, _history.Count > 0 && !double.IsNaN(Avg) ? Math.Round(Avg - _history[0].Item2, 1) : 0);
				// Channels 6, 7 and 8 are omitted, not zeroed, when their data is absent, so
				// readers must not expect a fixed count of pairs.
				if (Cut != null)
				{
					// The cut value is truncated toward zero, not rounded: 3.9 becomes 3.
					yield return new KeyValuePair<uint, double>(6 + offset, (int)Cut.Value);
					yield return new KeyValuePair<uint, double>(7 + offset, (uint)Cut.Distance);
				}
				if (MaxCurrent != null)
				{
					yield return new KeyValuePair<uint, double>(8 + offset, MaxCurrent.Value);
				}
				// MaxUnconverted is reported only while Max is set, otherwise 0.
				yield return new KeyValuePair<uint, double>(9 + offset, Max == null ? 0 : MaxUnconverted);
				yield return new KeyValuePair<uint, double>(10 + offset, Min == null ? 0 : Math.Round(Min.Value, 1));
			}
		}
	}

	/// <summary>
	/// Пара Дистанция Значение
	/// </summary>
	public class DistValueData
	{
		public double Distance;
		public double Value;

		public DistValueData(DistValue value)
		{
			Distance = value.Distance;
			Value = value.Value;
		}

		public DistValueData(double distance, double value)
		{
			Distance = distance;
			Value = value;
		}
	}

	/// <summary>
	/// Пара Дистанция Значение Время
	/// </summary>
	public class DistValueTime
	{
		public int Dist { get; set; }
		public double Value { get; set; }
		public DateTime Time { get; set; }
	}

	/// <summary>
	/// Пара Дистанция Значение
	/// </summary>
	public class DistValue
	{
		private readonly double _distance;
		private double _value;

		public DistValue(double distance, double value)
		{
			_distance = distance;
			_value = value;
		}

		public double Distance => _distance;

		public double Value
		{
			get => _value;
			// Only code in the same assembly can change the value; the distance is fixed at
			// construction.
			internal set => _value = value;
		}

		/// <summary>
		/// Выдает строковое представление дистанции и значения
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}: {1:0.0}", _distance, _value);
		}
	}
}
