/*
 * Runs automatic location of PD sources against a schematic loaded from the database. One shared
 * instance owns an AutoLocationModule and registers itself as that module's DataSource. Process
 * and PDLocation, under a lock, store the device key, device type and time in fields, and Process
 * also stores the caller's blocks, before they run the module. GetDeviceData reads those fields:
 * it reuses the stored blocks for the current device and loads other devices from the database.
 * Process labels each sensor in its results with a name built from the schematic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;
using JalvaRel.Server.DB;
using JalvaRel.Server.Properties;

namespace JalvaRel.Server.Location
{
	/// <summary>
	/// Модуль авто-локации
	/// </summary>
	public sealed class GisShematicProcessor : IAutoLocationModuleDataSource
	{
		/// <summary>
		/// Синхронизация
		/// </summary>
		private readonly object _lock = new object();

		/// <summary>
		/// Схематики
		/// </summary>
		private List<SavePackage> _items;

		/// <summary>
		/// Модуль локации
		/// </summary>
		private readonly AutoLocationModule _module;
		/// <summary>
		/// Конструктор
		/// </summary>
		public GisShematicProcessor()
		{
			// Passing this instance as DataSource links the module to the fields that Process and
			// PDLocation set before running it.
			_module =  new AutoLocationModule{DataSource = this};
		}
		/// <summary>
		/// Основной модуль, содержащий в себе необходимый набор функций
		/// </summary>
		public AutoLocationModule LocationModule
		{
			get { return _module; }
		}
		/// <summary>
		/// Схематик
		/// </summary>
		public SavePackage GetShematic(uint deviceUniqueKey)
		{
			lock (_lock)
			{
				try
				{
					// Schematics are loaded once and then cached; if a load yields null, _items
					// stays null and the next call tries again.
					if (_items == null)
						// Обрабатываем схематики
						_items = SqlCommands.LoadSchematic();
					if (_items == null)
						return null;
				    // Returns the first schematic with an attachment device whose D equals the
				    // key, or null when none matches. An exception while loading or searching also
				    // gives null.
				    return _items.FirstOrDefault(i => i.Attachments.SelectMany(a => a.Devices).Any(d => d.D == deviceUniqueKey));
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Текущий объект
		/// </summary>
		private static readonly GisShematicProcessor current = new GisShematicProcessor();
		/// <summary>
		/// All callers share this one instance, so the lock serialises Process, PDLocation and
		/// GetShematic across all of them.
		/// </summary>
		public static GisShematicProcessor Current
		{
			get { return current; }
		}

		/// <summary>
		/// Возвращает фазу
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		private static string GetPhase(uint p)
		{
			// 0 gives phase A, 1 gives B, and every other value gives C, each prefixed with the
			// localized Phase text.
			switch (p)
			{
				case 0:
					return Resources.Phase + " A";
				case 1:
					return Resources.Phase + " B";
				default:
					return Resources.Phase + " C";
			}
		}

		/// <summary>
		/// Определить имя датчика на основании информации из схематика
		/// </summary>
		/// <param name="shematic"></param>
		/// <param name="i"></param>
		/// <returns></returns>
		private static string GetSensorName(DevId i, SavePackage shematic)
		{
			// A sensor that belongs to no attachment is named by its DevId string.
			var att = shematic.Attachments.FirstOrDefault(a => a.Devices.Any(d => d.IsEquals(i)));
			if (att == null)
				return i.ToString();
			var items = new List<string>();
			// The phase is added only when the attachment holds several devices. For example, P =
			// 1 in a three-device attachment whose parent has a name gives the Phase text plus
			// "B", then the attachment name, then the parent name, joined by spaces.
			if (att.Devices.Count > 1)
				items.Add(GetPhase(i.P));
			items.Add(att.Name);
			var pitem = shematic.Items.FirstOrDefault(c => c.Id == att.ParentId);
			if (pitem != null && !string.IsNullOrEmpty(pitem.Settings.Name))
				items.Add(pitem.Settings.Name);
			return string.Join(" ", items);
		}

		public static string ArrParamsToName(AutoLocationModuleResult.SourcePulseData data, string name)
		{
			var result = string.Empty;
			// Null data yields an empty string and drops the name as well. Format items 0/2 and
			// 1/3 pair each rounded value with its unit.
			if (data != null)
				result = name + Environment.NewLine + string.Format("({0}{2} / {1}{3})", DoubleTools.SmartRound(data.Amp), DoubleTools.SmartRound(data.Power),Resources.DBM, Resources.MKWT);
			return result;
		}

		/// <summary>
		/// Выполнить обработку
		/// </summary>
		/// <param name="sourceDeviceKey"></param>
		/// <param name="source"></param>
		/// <param name="channels"></param>
		/// <param name="deviceType"></param>
		/// <param name="time"></param>
		/// <param name="filter"></param>
		/// <returns></returns>
		public AutoLocationModuleComplexResult Process(uint sourceDeviceKey, DataBlockRangeCollection source, IEnumerable<uint> channels, string deviceType, DateTime time, PDMatrix filter)
		{
			lock (_lock)
			{
				try
				{
					// The module is cleared here and again in finally, so no state from one
					// request carries into the next.
					_module.Clear();
					_time = time;
					// The caller's blocks are kept so that GetDeviceData can answer for
					// sourceDeviceKey without a database query; finally releases them.
					_source = source;
					_deviceKey = sourceDeviceKey;
					_deviceType = deviceType;

					var result = new AutoLocationModuleComplexResult();
					var shematic = GetShematic(sourceDeviceKey);
					if (shematic == null)
						return null;

					var settings = GetSettings();
					foreach (var channel in channels)
					{
						// Канал
						var dv = shematic.FindDevice(sourceDeviceKey, channel);
						// Channels that are missing from the schematic or have no neighbours are
						// skipped and add no result set.
						if (dv == null)
							continue;
						// Все его соседи
						var neighbours = shematic.FindNeighbours(dv, true, 4).ToArray();
						if (neighbours.Length == 0)
							continue;
						var res = _module.Process(dv, neighbours, settings, false, filter);
						if (res.Any())
							result.Data.Add(new AutoLocationModuleResultSet(res, sourceDeviceKey, channel));
					}

					// Добавляем имена
					foreach (var sensor in result.Data.SelectMany(d => d.Results).SelectMany(r => r.Sensors()).Distinct())
						result.Names.Add(new Tuple<DevId, string>(sensor, GetSensorName(sensor, shematic)));
					// Names gets one entry per distinct sensor across all sets. A schematic with
					// no usable channel still returns an empty result, not null.
					return result;
				}
				catch
				{
					// Any exception, including one raised by the module, gives null, the same as a
					// missing schematic.
					return null;
				}
				finally
				{
					_source = null;
					_module.Clear();
					// finally also runs on the early null return, so each path clears _source and
					// the module.
					GC.Collect();
				}
			}
		}

		/// <summary>
		/// _source is set only inside Process and reset in its finally, so here it is always null
		/// and GetDeviceData loads every device from the database.
		/// </summary>
		public double PDLocation(uint device0, int channel0, uint device1, int channel1, DateTime time, string deviceType)
		{
			lock (_lock)
			{
				_deviceKey = device0;
				_deviceType = deviceType;
				_module.Clear();
				_time = time;
				var settings = GetSettings();
				// Поиск датчиков 
				var dv0 = GetShematic(device0)?.FindDevice(device0, (uint)channel0);
				var dv1 = GetShematic(device1)?.FindDevice(device1, (uint)channel1);
				if (dv0 == null || dv1 == null)
					return 65535.0;
				// Группа импульсов
				var p0 = _module.GetPulseGroup(dv0, null);
				var p1 = _module.GetPulseGroup(dv1, null);
				if (p0 == null || p1 == null)
					return 65535.0;
				// Кол-во моментов возможной регистрации паралельных ЧР
				var r = 0;
				var results = new List<GISPulseProcessorResult>();
				// Items are paired by equal Time; times present on only one side are dropped, and
				// a time repeated on both sides produces every combination.
				foreach (var pair in p0.Items.Join(p1.Items, a => a.Time, b => b.Time, (a, b) => new {S0 = a, S1 = b, T = a.Time}))
				{
					// Все сихронизации должны совпадать
					var sp0 = pair.S0.Pulses.FirstOrDefault();
					var sp1 = pair.S1.Pulses.FirstOrDefault();
					// Only the first pulse of each item is checked; pairs whose owner devices
					// differ in SyncType are skipped and are not counted in r.
					if (sp0 == null || sp1 == null || ((IPdDevice)sp0.Owner.Owner).SyncType != ((IPdDevice)sp1.Owner.Owner).SyncType)
						continue;
					r++;
					var f = _module.Processor.Process(pair.S0.Pulses, pair.S1.Pulses, settings, pair.T, ((IPdDevice)sp0.Owner.Owner).SyncType, null);
					if (f != null)
						results.Add(f);
				}
				var result = AutoLocationModule.ProcessResult(results, settings);
				if (result != null)
					return result.Value;
				// With three matched times and no usable result, r = 3 and the method returns
				// 65535.0; with no matched pair at all it returns NaN.
				return r > 0 ? 65535.0 : double.NaN;
			}
		}

		public GISPulseProcessorSettings GetSettings()
		{
			// The settings are rebuilt on each call, so the current ServerVariables.Factory values
			// apply to every request.
			return new GISPulseProcessorSettings
			{
				IsRelative = true,
				Distance = 50.0,
				MaxDistance = 50.0,
				OffsetInM = true,
				ShortFactor = new ScaleFactor(string.Empty, ServerVariables.Factory.VopGIS),
				ShortFactorSensor = new ScaleFactor(string.Empty, ServerVariables.Factory.VopCable)
			};
		}

		#region Сохранённые данные

		/// <summary>
		/// Соответствующие данные
		/// </summary>
		private DataBlockRangeCollection _source;

		private uint _deviceKey;
		private string _deviceType;
		private DateTime _time;

		/// <summary>
		/// Список данных
		/// </summary>
		/// <param name="blocks"></param>
		/// <returns></returns>
		private List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>> GetData(DataBlockRangeCollection blocks)
		{
			var result = new List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>>();
			foreach (var item in blocks.Items)
			{
				//  Все данные 
				var data = DataBlockRangeCollection.GetPdData(item, _deviceType, false, blocks.Items) as PdChannelCollection<IComplexPulse>;
				if (data != null)
					result.Add(new Tuple<DateTime, PdChannelCollection<IComplexPulse>>(item.Time, data));
			}
			return result;
		}
		#endregion

		public List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>> GetDeviceData(long deviceKey)
		{
			// The stored blocks are reused only for the device of the running Process call; this
			// method takes no lock and relies on the fields its locked caller set.
			if (deviceKey == _deviceKey && _source != null)
				return GetData(_source);
			else
			{
				// Other devices are loaded with _time and a four-hour TimeSpan as range arguments.
				var data = SqlCommands.GetRangeDataBlocks(deviceKey, _time, false, new TimeSpan(4, 0, 0), new[] { 0, 1, 3 });
				return GetData(data);

			}
		}
	}
}
