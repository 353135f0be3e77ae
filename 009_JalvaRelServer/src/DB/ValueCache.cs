using System;
using System.Collections.Concurrent;
using System.Linq;

namespace JalvaRel.Server.DB
{
	/// <summary>
	/// Кеширует последние переменные измеренных значений у разных устройст
	/// </summary>
	public sealed class ValueCache
	{
		private bool _isCleaning;

		public static ValueCache Instance => instance;
		private DateTime _lastCleanup = DateTime.Now;
		private readonly TimeSpan _cleanupSpan = TimeSpan.FromMinutes(30);

		/// <summary>
		/// Keyed by device key; each device holds its own values keyed by signal id.
		/// </summary>
		private readonly ConcurrentDictionary<uint, CachedDevice> _devices = new ConcurrentDictionary<uint, CachedDevice>();
		private TimeSpan _cacheLifespan = TimeSpan.FromHours(4);
		private int _maxEntries = 2000000;

		/// <summary>
		/// Очистка всего кеша
		/// </summary>
		public void ClearAll()
		{
			_devices.Clear();
			_lastCleanup = DateTime.Now;
		}

		/// <summary>
		/// Сколько кеш хранит данные
		/// </summary>
		public TimeSpan CacheLifespan
		{
			get => _cacheLifespan;
			set => _cacheLifespan = value;
		}

		/// <summary>
		/// Максимальное количество значений, которые кеш может хранить.
		/// Если указанное количество превышается, то часть последних устаревших значений отбрасывается
		/// </summary>
		public int MaxEntries
		{
			get => _maxEntries;
			set => _maxEntries = value;
		}

		/// <summary>
		/// Получает значение указанного сигнала
		/// </summary>
		/// <param name="signalId">ИД сигнала</param>
		/// <returns></returns>
		public CachedValue GetValue(uint signalId)
		{
			// Search across all devices returns the first match found; with a signal id in several
			// devices, which one wins is not defined.
			try
			{
				StartCleanup();
				foreach (var item in _devices)
				{
					var val = item.Value.GetValue(signalId);
					if (val != null)
					{
						return val;
					}
				}
				return null;
			}
			catch (Exception exc)
			{
				OutError(exc);
				return null;
			}
		}

		/// <summary>
		/// Получает значение указанного сигнала
		/// </summary>
		/// <param name="deviceKey">Ключ устройства</param>
		/// <param name="address">Адрес значения</param>
		/// <param name="deviceType">Тип устройства (выводится вне зависимости от успешности завершения запроса)</param>
		/// <returns>Значение атрибута или null если значение сигнала не найдено</returns>
		public CachedValue GetValue(uint deviceKey, uint address, out string deviceType)
		{
			deviceType = null;
			try
			{
				StartCleanup();
				if (_devices.TryGetValue(deviceKey, out CachedDevice device))
				{
					deviceType = device.Type;
					return device.GetValueByAddress(address);
				}
				else
				{
					return null;
				}
			}
			catch (Exception exc)
			{
				OutError(exc);
				return null;
			}
		}

		/// <summary>
		/// Запускает процедуру очистки устаревших значений, но только в том случае если это не было сделано "недавно"
		/// </summary>
		private void StartCleanup()
		{
			try
			{
				if (_isCleaning)
				{
					return;
				}
				// At most one cleanup every 30 minutes, triggered by reads, not by writes.
				if (DateTime.Now - _lastCleanup > _cleanupSpan)
				{
					Cleanup();
				}
			}
			catch
			{
				_isCleaning = false;
			}
		}

		/// <summary>
		/// Запущает процедуру очистки устаревших значений.
		/// Сохраняет заданное в настройках количество последних записей
		/// </summary>
		private void Cleanup()
		{
			try
			{
				_isCleaning = true;

				// Сколько значений от устройства хранить в кеше
				int keepForEveryDevice = _maxEntries / _devices.Count;
				foreach (var device in _devices.ToArray())
				{
					try
					{
						// Expired values are removed first so the per-device limit drops the
						// oldest of the remaining ones.
						device.Value.Cleanup(_cacheLifespan);
						device.Value.Keep(keepForEveryDevice);
						// Devices left with no values are dropped, so their type is no longer
						// returned.
						if (device.Value.Values.Count == 0)
						{
							_devices.TryRemove(device.Key, out CachedDevice tmp);
						}
					}
					catch
					{
					}
				}
			}
			catch (Exception exc)
			{
				OutError(exc);
			}
			finally
			{
				_isCleaning = false;
				// Set in finally, so even a failed cleanup delays the next attempt by the full
				// span.
				_lastCleanup = DateTime.Now;
			}
		}

		/// <summary>
		/// Выдачает момент времени, в который данные определённого атрибута записывались в БД
		/// </summary>
		public DateTime GetChangeTime(uint deviceKey, uint signalId)
		{
			try
			{
				if (_devices.TryGetValue(deviceKey, out CachedDevice dev) && dev.Values.TryGetValue(signalId, out CachedValue value))
				{
					return value.LastDBTime;
				}
				return DateTime.MinValue;
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Устанавливает значение параметра. В случае изменения - генерирует событие изменения.
		/// </summary>
		/// <param name="deviceKey">Ключ устройства</param>
		/// <param name="deviceType">Тип устройства</param>
		/// <param name="signalId">ИД сигнала</param>
		/// <param name="address">Адрес атрибута в устройстве</param>
		/// <param name="value">Значение</param>
		/// <param name="state">Состояние</param>
		/// <param name="time">Время измерения</param>
		public void Set(uint deviceKey, uint deviceId, string deviceType, uint signalId, uint address, double value,
			int state, DateTime time)
		{
			try
			{
				// Two concurrent first writes may each create a device; TryAdd keeps one and the
				// other's value is lost.
				if (!_devices.TryGetValue(deviceKey, out CachedDevice noww))
				{
					noww = new CachedDevice
					{
						Type = deviceType,
						Id = deviceId,
					};
					// Type and Id are taken only when the device is first added, and later calls
					// do not change them.
					_devices.TryAdd(deviceKey, noww);
				}
				// State is cast to short; values outside its range wrap.
				noww.SetValue(signalId, address, (short)state, value, time);
			}
			catch (Exception exc)
			{
				OutError(exc);
			}
		}

		private void OutError(Exception exc)
		{
		}

		private static readonly ValueCache instance = new ValueCache();
	}

	public sealed class CachedDevice
	{
		private readonly ConcurrentDictionary<uint, CachedValue> _values = new ConcurrentDictionary<uint, CachedValue>();

		public string Type { get; set; }

		public uint Id { get; set; }

		internal ConcurrentDictionary<uint, CachedValue> Values => _values;

		/// <summary>
		/// Оставляет в кеше вывзванного атрибута заданное количество самых последних значений
		/// </summary>
		public void Keep(int count)
		{
			try
			{
				// Stops once fewer than count values remain, so at most count-1 are kept; with
				// count 0 or less everything is removed.
				if (_values.Count < count)
				{
					return;
				}
				// Removes in order of measurement time, oldest first, not by update time.
				foreach (var old in _values.OrderBy(v => v.Value.Time).ToArray())
				{
					_values.TryRemove(old.Key, out CachedValue tmp);
					if (_values.Count < count)
					{
						return;
					}
				}
			}
			catch (Exception exc)
			{
				OutError(exc);
			}
		}

		/// <summary>
		/// Устанавливает значение параметра. В случае изменения - генерирует событие изменения.
		/// </summary>
		/// <param name="id">ИД сигнала</param>
		/// <param name="address">Адрес атрибута в устройстве</param>
		/// <param name="value">Значение</param>
		/// <param name="state">Состояние</param>
		public void SetValue(uint id, uint address, short state, double value, DateTime time)
		{
			CachedValue val = GetValue(id);
			if (val == null)
			{
				val = new CachedValue { Address = address };
				val.Update(value, state, time);
				_values.TryAdd(id, val);
			}
			else
			{
				val.Update(value, state, time);
			}
		}

		public void Cleanup(TimeSpan cacheLifespan)
		{
			// Все значения устаревшие по времени
			DateTime now = DateTime.Now;
			// Expiry uses UpdateTime (when the value was stored), not the measurement time.
			foreach (var val in _values.Where(v => (now - v.Value.UpdateTime) > cacheLifespan).ToArray())
			{
				_values.TryRemove(val.Key, out CachedValue tmp);
			}
		}

		/// <summary>
		/// Получает значение указанного атрибута
		/// </summary>
		/// <param name="address">Адрес значения</param>
		/// <returns>Значение атрибута или null если значение сигнала не найдено</returns>
		public CachedValue GetValueByAddress(uint address)
		{
			try
			{
				// Address is not unique; the first match in dictionary order is returned.
				return _values.Values.FirstOrDefault(v => v.Address == address);
			}
			catch (Exception exc)
			{
				OutError(exc);
				return null;
			}
		}

		/// <summary>
		/// Получает определённый атрибут из кеша значений по ИД атрибута
		/// </summary>
		/// <param name="id">ИД атрибута</param>
		/// <returns>Значение или null если значение не найдено или просрочено</returns>
		public CachedValue GetValue(uint id)
		{
			try
			{
				if (_values.TryGetValue(id, out CachedValue val))
				{
					return val;
				}
				return null;
			}
			catch (Exception exc)
			{
				OutError(exc);
				return null;
			}
		}

		private void OutError(Exception exc)
		{
		}
	}

	public sealed class CachedValue
	{
		/// <summary>
		/// Адрес значения в устройстве
		/// </summary>
		public uint Address { get; set; }

		/// <summary>
		/// Значение сигнала
		/// </summary>
		public double Value { get; set; }
		/// <summary>
		/// Состояние значения 
		/// </summary>
		public short State { get; set; }

		/// <summary>
		/// Дата последней записи значения в БД. Контроллирует устройство
		/// </summary>
		public DateTime LastDBTime => _lastDBTime;
		/// <summary>
		/// Starts at creation time, so a value never written to the DB still reports a recent write
		/// time.
		/// </summary>
		private DateTime _lastDBTime = DateTime.Now;

		/// <summary>
		/// Дата измерения
		/// </summary>
		public DateTime Time { get; private set; }

		/// <summary>
		/// Дата последнего обновления данных
		/// </summary>
		public DateTime UpdateTime
		{
			get => _updateTime;
			set => _updateTime = value;
		}

		private DateTime _updateTime = DateTime.Now;

		/// <summary>
		/// Устанавливает время последней записи устройством в БД
		/// </summary>
		public void IsWritedInDb()
		{
			_lastDBTime = DateTime.Now;
		}

		public void Update(double value, short state, DateTime time)
		{
			// UpdateTime is local receipt time, which drives expiry; Time is the caller's
			// measurement time.
			_updateTime = DateTime.Now;
			Time = time;
			State = state;
			Value = value;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1:0.0000}", Address, Value);
		}
	}
}
