using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Server.DB;
using JalvaRel.Data;
using Jalvarel.Expert.Kernel;
using netExtensionLib.net4.Cache;
using netExtensionLib.Xml;
using JalvaRel.PdExpert;
using JalvaRel.Data.Processing;

namespace JalvaRel.Server.ExpertKernelInterop
{
    /// <summary>
    /// Реализация интерфейса данных для экспертной системы
    /// </summary>
    public sealed class PrivilixServerDataAdapter : ISubsysyemDataAdapter, IDisposable
    {
        /// <summary>
        /// Every cached lookup in this class shares this one instance. Dispose flushes it and then
        /// disposes it.
        /// </summary>
        private readonly MemoryCacheManader _cacheManager = new MemoryCacheManader(128, 15, 20);

        public MemoryCacheManader CacheManager
        {
            get
            {
                return _cacheManager;
            }
        }

        public void ClearCache()
        {
            _cacheManager.Flush();
        }

        /// <summary>
        /// Загружает полную информацию по ЧР для сенсора
        /// </summary>
        /// <param name="info">информация о вызывающей стороне</param>
        /// <param name="timespan">Ограничение по дате</param>
        /// <returns>Полная информация по ЧР</returns>
        public FullPdInfo GetFullPdInfo(Jalvarel.Expert.Kernel.CallerInfo info, TimeSpan timespan)
        {
            // The key holds the device, the call time and the window, so calls that differ in any
            // of them load separately, and an entry lives 20 seconds. Any exception in the load
            // becomes null, the same result as having no data.
            return _cacheManager.GetOrAddGet(string.Format("PD{0}_{1}_{2}", info.DeviceUniqueKey, info.Time, timespan), TimeSpan.FromSeconds(20), false, () =>
            {
                try
                {
                    LinkDevice link;

                    // Devices with a link are served by DatabaseProtol; for the rest the result is
                    // assembled from stored data blocks below.
                    if (DatabaseProtol.GetLink(info.DeviceUniqueKey, out link))
                    {
                        return DatabaseProtol.GetFullPdInfo(info, timespan, link);
                    }
                    else
                    {
                        var rng = SqlCommands.GetRangeDataBlocks(info.DeviceUniqueKey, info.Time, DefaultHandlers.Items.SetupNeeded(info.DeviceType), timespan, new[] { 0, 1, 3, 4 });

                        // Without at least one block of type 0 or 3, the range counts as holding
                        // no discharge data and null is returned.
                        if (rng == null || rng.Items.Count == 0 || !rng.Items.SelectMany(b => b.Blocks).Any(b => b.Type == 0 || b.Type == 3))
                        {
                            return null;
                        }

                        var result = new FullPdInfo
                        {
                            HasPdBlocks = rng.HasPdBlocks
                        };

                        // For device type DALNORIO the flag is forced on even when the range reports
                        // no discharge blocks.
                        if (!result.HasPdBlocks && info.DeviceType == "DALNORIO")
                        {
                            result.HasPdBlocks = true;
                        }

                        JalvaRel.IO.F73.F73Block dataBlock1;
                        JalvaRel.IO.F73.F73Block dataBlock2;

                        // The two blocks returned through the out parameters are not used here.
                        result.SetupInfo = rng.GetPdSetupInfo(info.DeviceType, out dataBlock1, out dataBlock2);
                        result.PulseInfo = rng.GetJoinnedPdData(info.DeviceType, true);
                        result.Source = rng;

                        return result;
                    }
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Group channel setting read by PreparePdExpertSettings; a value above zero puts the
        /// channel into TripeShiftChannels.
        /// </summary>
        private const string SHIFT_KEY = "PDEXPERT_USE3PHASE";


        /// <summary>
        /// Принудительные настройки расчета
        /// </summary>
        public JalvaRel.PdExpert.PdExpertSettings ForcedPdExpertSettings { get; set; }


        /// <summary>
        /// Загружает настройки расчета для сенсора
        /// </summary>
        /// <param name="info">параметры вызывающей стороны</param>
        /// <returns>Настройки</returns>
        public JalvaRel.PdExpert.PdExpertSettings GetPdExpertSettings(Jalvarel.Expert.Kernel.CallerInfo info)
        {
            var equipmentType = GetEquipmentType(info);
            // The key includes the equipment type, so each device and type pair keeps its own
            // prepared copy for 10 minutes.
            var cacheKey = string.Format("PD_EXPERT_SETTINGS_{0}_{1}", info.DeviceUniqueKey, equipmentType);

            if (this.ForcedPdExpertSettings != null)
            {
                // Forced settings are kept under their own key, apart from the stored ones.
                return _cacheManager.GetOrAddGet("FORCED_" + cacheKey, TimeSpan.FromMinutes(10), true, () => 
                {
                    // The round-trip through string serialization makes a separate copy, because
                    // PreparePdExpertSettings sets fields and appends channels. Working on
                    // ForcedPdExpertSettings itself would make it gather channels again on every
                    // new cache entry.
                    var clone = this.ForcedPdExpertSettings.StringSerializeAs<PdExpertSettings>().StringDeserializeAs<PdExpertSettings>();
                    return PreparePdExpertSettings(info, clone, equipmentType);
                });
            }

            return _cacheManager.GetOrAddGet(cacheKey, TimeSpan.FromMinutes(10), true, () =>
            {
                return LoadPdExpertSettings(info, equipmentType);
            });            
        }

        private PdExpertSettings LoadPdExpertSettings(Jalvarel.Expert.Kernel.CallerInfo info, GeneralEquipmentType equipmentType)
        {
            // If nothing is stored or the data cannot be parsed, empty settings are returned
            // without preparation, so CurrentEquipmentType and the shift channels stay unset.
            var result = SqlCommands.GetStoredData("PDEXPERTSETTINGS");

            if (result != null)
            {
                var parameterSet = JalvaRel.PdExpert.PdExpertSettings.LoadBinary(result);

                if (parameterSet != null)
                {
                    return PreparePdExpertSettings(info, parameterSet, equipmentType);
                }
            }

            return new PdExpertSettings { };
        }

        /// <summary>
        /// Возвращает настройку объекта по указанному ключу
        /// </summary>
        /// <param name="info">параметры вызывающей стороны</param>
        /// <param name="key">ключ</param>
        /// <returns>значение настроки</returns>
        public string GetObjectSettings(Jalvarel.Expert.Kernel.CallerInfo info, string key)
        {
            try
            {
                // Cached per key and object for 5 minutes. A failure yields null, the same as a
                // missing setting.
                return _cacheManager.GetOrAddGet(string.Format("GetObjectSettings{0}_{1}", key, info.ObjectId), TimeSpan.FromMinutes(5), true, () =>
                {
                    return JalvaRel.Server.DB.SqlCommands.GetObjectSettingByKey(info.ObjectId, key);
                });
            }
            catch { return null; }
        }

        /// <summary>
        /// Попытка получить информацию о типе оборудования
        /// </summary>
        private GeneralEquipmentType GetEquipmentType(Jalvarel.Expert.Kernel.CallerInfo info)
        {
            try
            {
                return _cacheManager.GetOrAddGet(string.Format("GeneralEquipmentType_{0}_{1}", info.DeviceUniqueKey, info.ObjectId), TimeSpan.FromMinutes(10), true, () =>
                {
                    // The setting holds the enum's integer value. An empty value gives Unknown,
                    // and a non-numeric one throws into the catch below, also giving Unknown. Any
                    // integer is cast even when no enum member matches it.
                    var typeStr = SqlCommands.GetObjectSettingByKey(info.ObjectId, "EQUIPMENT_TYPE");

                    if (!string.IsNullOrEmpty(typeStr))
                    {
                        return (GeneralEquipmentType)Convert.ToInt32(typeStr);
                    }

                    return GeneralEquipmentType.Unknown;
                });
            }
            catch { return GeneralEquipmentType.Unknown; }
        }

        /// <summary>
        /// Modifies the passed instance in place and returns it.
        /// </summary>
        private static PdExpertSettings PreparePdExpertSettings(Jalvarel.Expert.Kernel.CallerInfo info, PdExpertSettings result, GeneralEquipmentType equipmentType)
        {
            result.CurrentEquipmentType = equipmentType;

            foreach (var item in SqlCommands.GetGroupChannelSettings(info.DeviceUniqueKey))
            {
                int shift;

                // Channels without the key, or with a value of zero or less, are left out.
                if (item.GetValue(SHIFT_KEY, out shift))
                {
                    if (shift > 0)
                    {
                        result.TripeShiftChannels.Add(item.Channel);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Получает значения параметра из истории
        /// </summary>
        /// <param name="address">Адрес параметра</param>
        /// <param name="deviceKey">Уникальный ключ устройства</param>
        /// <param name="from">Дата и время в начале интервала получения истории</param>
        /// <param name="to">Дата и время в конце интервала</param>
        /// <returns>Значения из устройства</returns>
        public List<ISignalValue> GetHistory(ushort address, long deviceKey, DateTime from, DateTime to)
        {
            try
            {
                // The dates enter the key through their default string format, which drops
                // fractional seconds. Requests whose bounds differ only below one second, such as
                // 12:00:00.100 and 12:00:00.900, share one entry for 20 seconds.
                return _cacheManager.GetOrAddGet(string.Format("H{0}_{1}_{2}_{3}", address, deviceKey, from, to), TimeSpan.FromSeconds(20), false, () =>
                {
                    try
                    {
                        LinkDevice link;

                        if (DatabaseProtol.GetLink(deviceKey, out link))
                        {
                            return DatabaseProtol.GetHistory(link, address, from, to);
                        }
                        else
                        {
                            return DataStorageService.Current.GetHistoryAs<ISignalValue>(address, deviceKey, from, to, v => v);
                        }
                    }
                    catch
                    {
                        // A failed load yields null; the outer catch covers failures of the cache
                        // itself.
                        return null;
                    }
                });
            }
            catch { return null; }
        }

        /// <summary>
        /// Получает описание групп каналов
        /// </summary>
        /// <param name="deviceUniqueKey">Уникальный идентификатор устройства</param>
        /// <returns>Описанние группы каналов</returns>
        public List<GroupChanelSettings> GetGroupChannelSettings(long deviceUniqueKey)
        {
            return SqlCommands.GetGroupChannelSettings(deviceUniqueKey);
        }

        /// <summary>
        /// Получает ближайшее значения параметра к указанному времени
        /// </summary>
        /// <param name="deviceKey">Уникальный ключ устройства</param>
        /// <param name="address">Адрес параметра</param>
        /// <param name="time">Дата и время</param>
        /// <returns>Ближайшее значение, моежт быть <see cref="null"/></returns>
        public ISignalValue GetClosestValue(long deviceKey, int address, DateTime time)
        {
            return SqlCommands.GetClosestValue(deviceKey, address, time);
        }

        /// <summary>
        /// Получает последнее доступное значение для параметра
        /// </summary>
        /// <param name="deviceKey">Уникальный ключ устройства</param>
        /// <param name="address">Адрес параметра</param>
        /// <returns>Последнее значение</returns>
        public ISignalValue GetLastValue(long deviceKey, int address)
        {
            string query;
            // The query text returned through the out parameter is not used.
            return DataStorageService.Current.GetLastValue((int)deviceKey, address, out query);
        }


        /// <summary>
        /// Получение тревожных порогов для указанного сигнала
        /// Возвращает коллекцию в формате {state, threshold} 
        /// </summary>
        /// <param name="deviceKey">Уникальный ключ устройства</param>
        /// <param name="address">Адрес параметра</param>
        public System.Collections.Generic.List<Tuple<int, double>> GetThresholds(long deviceKey, int address)
        {
            try
            {
                // Cached 5 minutes. On a database failure an empty list comes back, the same as
                // for a signal without thresholds, but is not cached.
                return _cacheManager.GetOrAddGet(string.Format("THRESHOLDS{0}_{1}", deviceKey, address), TimeSpan.FromMinutes(5), false, () =>
                {
                    try
                    {
                        return SqlCommands.GetSetpoints(deviceKey, address);
                    }
                    catch
                    {
                        return null;
                    }
                }) ?? new List<Tuple<int, double>>();
            }
            catch { return new List<Tuple<int, double>>(); }
        }

        /// <summary>
        /// Получение высочайшего тревожного порога сигнала
        /// </summary>
        /// <param name="deviceKey">Уникальный ключ устройства</param>
        /// <param name="address">Адрес параметра</param>
        /// <returns>Предавария или авария</returns>
        public double GetHighestThreshold(long deviceKey, int address)
        {
            try
            {
                // Highest means the tuple with the largest state, not the largest threshold value:
                // for {(1, 80.0), (2, 60.0)} the result is 60.0. With no thresholds
                // double.MaxValue is returned, a level no value reaches.
                var thresh = GetThresholds(deviceKey, address).OrderByDescending(t => t.Item1).FirstOrDefault();

                if (thresh != null)
                {
                    return thresh.Item2;
                }
                else
                {
                    return double.MaxValue;
                }
            }
            catch { return double.MaxValue; }
        }


        /// <summary>
        /// Получение имен всех каналов устройства
        /// </summary>
        /// <param name="deviceUniqueKey">Ключ устройства</param>
        /// <returns>Набор имен</returns>
        public IEnumerable<KeyValuePair<uint, string>> GetChannelNames(long deviceUniqueKey)
        {
            return _cacheManager.GetOrAddGet(string.Format("CHANNELNAMES{0}", deviceUniqueKey), TimeSpan.FromMinutes(5), false, () =>
            {
                // ToArray stores a finished snapshot, so repeated reads of the cached value do not
                // run the query again.
                return Diagnostic.SqlCommands.GetChannelNames(deviceUniqueKey).ToArray();
            });
        }

        /// <summary>
        /// Преобразует локацию в Base64
        /// </summary>
        /// <param name="result"></param>
        /// <param name="w">Ширина</param>
        /// <param name="h">Высота</param>
        /// <returns>Локация</returns>
        public string LocationResultToBase64(MotorLocationResult result, double w, double h)
        {
            try
            {
                // Without a renderer, or if rendering throws, the result is null.
                if(this.RenderInterface != null)
                {
                    return RenderInterface.Rebder3DLocationRecult(result, w, h);
                }

                return null;
            }
            catch { return null; }

        }

        /// <summary>
        /// Преобразует хронограмму в Base64
        /// </summary>
        /// <param name="pulses"></param>
        /// <param name="w">Ширина</param>
        /// <param name="h">Высота</param>
        /// <param name="settings">Параметры ЧР</param>
        /// <returns>Png в base64</returns>
        public string PRPDToBase64(PDDomain pulses, double w, double h, PRPDSettings settings)
        {
            try
            {
                // Without a renderer, or if rendering throws, the result is null.
                if (this.RenderInterface != null)
                {
                    return RenderInterface.RebderPrpdBase64(pulses, w, h, settings);
                }

                return null;
            }
            catch { return null; }
        }


        /// <summary>
        /// Попытка связать с рендерером
        /// </summary>
        public IRenderInterface RenderInterface { get; set; }

        public List<ISignalValue> GetCustomVariableHistory(uint variabletype, long sourceModelId, uint variableId, string variableKey, DateTime from, DateTime to, bool throwError)
        {
            return SqlCommands.GetCustomVariableHistory(variabletype, sourceModelId, variableId, variableKey, from, to, throwError: throwError);
        }

        public void SetCustomVariable(uint variabletype, long sourceModelId, uint variableId, string variableKey, float value, DateTime time, DateTime lifespan, bool singleValue)
        {
            SqlCommands.SetCustomVariable(variabletype, sourceModelId, variableId, variableKey, value, time, lifespan, singleValue: singleValue);
        }

        public List<Jalvarel.Expert.Kernel.ExpertStateLock> GetStateLocks(long deviceKey, IEnumerable<uint> channels)
        {
            return SqlCommands.GetStateLocks(deviceKey, channels);
        }

        public int GetEventCountBySubsystem(long deviceKey, int channel, int subsystemId, DateTime min, DateTime max, int? state)
        {
            return SqlCommands.GetDeviceEventCountBySubsystem(deviceKey, channel, subsystemId, min, max, state);
        }

        public void Dispose()
        {
            // Exceptions during cleanup are swallowed, so disposal never throws.
            try
            {
                ClearCache();
                CacheManager.Dispose();
            }
            catch { }
        }
    }
}
