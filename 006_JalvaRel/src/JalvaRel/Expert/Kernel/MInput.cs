/*
 * Builds the per-call context that rule code uses to read one device's signals and settings and to
 * share results with other subsystems. The caller fills Subsystem, SubsystemCollection,
 * CallerInformation, DataAdapter and Output before any call, because nearly every method reads
 * them. A signal key plus channel is resolved to a binding: internal, external through
 * ExternalBindings, or borrowed from a BindingShare subsystem. The binding is then read through
 * DataAdapter as a current value, last value, history or thresholds, with every time window ending
 * at CallerInformation.Time. Statistics run on top of these histories: hourly and windowed
 * correlation, least-squares trends through ASqr, and jump detection; most of them turn any
 * exception into 0, null or an empty list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime;
using System.Threading.Tasks;
using Jalvarel.Expert.Kernel.Interfaces;
using JalvaRel.Data;
using netExtensionLib.Asqr;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    ///     Входная информация для обработки
    /// </summary>
    public sealed class MInput
    {
        /// <summary>
        /// Cache behind VirtualChannels, filled on the first read and never rebuilt, so later
        /// changes to Subsystem or CallerInformation do not change it. An empty list is cached as
        /// well, so a zero count is computed only once.
        /// </summary>
        private List<uint> _virtualChannels;

        /// <summary>
        ///     Коллекция подсистем текущего устройства
        /// </summary>
        public SubsystemCollection SubsystemCollection { get; set; }

        /// <summary>
        ///     Подсистема
        /// </summary>
        public Subsystem Subsystem { get; set; }

        /// <summary>
        ///     Дополнительная информация о объекте-вызывателе
        /// </summary>
        public CallerInfo CallerInformation { get; set; }

        /// <summary>
        /// Stores the value as a float under the subsystem's ExternalId and the caller's device
        /// key. It is valid from the caller's time to that time plus lifespan; for example, a
        /// caller time of 10:00 with a 2-hour lifespan gives validity from 10:00 to 12:00.
        /// </summary>
        public void SetDatabaseVariable(uint channel, string key, double value, TimeSpan lifespan, bool onlySingleValue = false)
        {
            // Any exception from the adapter is swallowed, so the caller cannot tell a failed
            // write from a successful one.
            try
            {
                DataAdapter.SetCustomVariable(Subsystem.ExternalId, CallerInformation.DeviceUniqueKey, channel, key,
                    (float)value, CallerInformation.Time, CallerInformation.Time.Add(lifespan), onlySingleValue);
            }
            catch
            {
            }
        }

        public string GetObjectSettings(string key)
        {
            // Unlike its neighbours, this method has no try/catch, so adapter exceptions reach the
            // caller.
            return DataAdapter.GetObjectSettings(CallerInformation, key);
        }

        /// <summary>
        /// Получить историю переменной из базы данных
        /// </summary>
        /// <param name="channel">Канал</param>
        /// <param name="key">Ключ</param>
        /// <param name="depth">Уходящее в прошлое время</param>
        /// <param name="throwError">Прерывание в случае не нахождения запрошенной информации</param>
        public List<ISignalValue> GetDatabaseVariableHistory(uint channel, string key, TimeSpan depth,
            bool throwError = false)
        {
            try
            {
                // The window is [Time - depth, Time]. For example, a depth of one day at 10:00 on
                // the 5th reads from 10:00 on the 4th up to 10:00 on the 5th.
                return DataAdapter.GetCustomVariableHistory(Subsystem.ExternalId, CallerInformation.DeviceUniqueKey,
                    channel, key, CallerInformation.Time.Subtract(depth), CallerInformation.Time, throwError);
            }
            catch (Exception ex)
            {
                // Failures are rethrown only when the caller asked for errors; otherwise an empty
                // list comes back, which looks the same as "no history".
                if (throwError)
                    throw ex;

                return new List<ISignalValue>();
            }
        }


        /// <summary>
        ///     Получить количество событий в указанной системе
        /// </summary>
        public int GetEventCountBySubsystem(string subsystemKey, uint channel, TimeSpan depth)
        {
            try
            {
                // When the key names the current subsystem, its own ExternalId is used without
                // consulting Output.
                if (Subsystem.Key == subsystemKey)
                    return GetEventCountBySubsystem(Subsystem.ExternalId, channel, depth);

                MOutput mOutput;
                // Any other subsystem is found only through its result in Output, using the
                // subsystem stored in that result's Input. An unknown key, or any exception such
                // as a null Output, yields 0.
                if (Output.TryGetValue(subsystemKey, out mOutput))
                    return GetEventCountBySubsystem(mOutput.Input.Subsystem.ExternalId, channel, depth);

            }
            catch
            {
                return 0;
            }

            return 0;
        }

        public int GetEventCountBySubsystem(uint subsystemId, uint channel, TimeSpan depth)
        {
            try
            {
                // Counts events for the caller's device over [Time - depth, Time], with channel
                // and subsystem id narrowed to int. Any failure also returns 0, so 0 does not
                // distinguish "no events" from an error.
                return
                    DataAdapter.GetEventCountBySubsystem(CallerInformation.DeviceUniqueKey, (int)channel,
                        (int)subsystemId, CallerInformation.Time.Subtract(depth), CallerInformation.Time);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        ///     Виртуальные каналы
        /// </summary>
        public List<uint> VirtualChannels
        {
            get
            {
                if (_virtualChannels == null)
                {
                    _virtualChannels = new List<uint>();
                    // Virtual channels are numbered 0 up to the maximum minus one. For example, a
                    // maximum of 3 gives [0, 1, 2], and a maximum of 0 leaves the list empty.
                    for (uint channel = 0; channel < GetMaxVirtualChannel(); channel++)
                    {
                        _virtualChannels.Add(channel);
                    }
                }

                return _virtualChannels;
            }
        }

        /// <summary>
        ///     Флаг наличия виртуальных каналов
        /// </summary>
        public bool HasVirtualChannels => VirtualChannels.Count > 0;

        /// <summary>
        ///     Включенные каналы для текущей подсистемы
        /// </summary>
        public List<uint> EnabledChannels
        {
            get
            {
                // When virtual channels exist they take precedence, and the caller's own channel
                // list is neither read nor touched.
                if (HasVirtualChannels)
                    return VirtualChannels;

                // Если в вызывающем объекте список каналов не инициализирован, создаем
                if (CallerInformation.EnabledChannels == null)
                {
                    // This getter writes back into CallerInformation, so a missing list is created
                    // on the shared caller object.
                    CallerInformation.EnabledChannels = new List<uint>();
                }

                // Если канал список каналов пуст, добавляем все доступные каналы
                if (CallerInformation.EnabledChannels.Count == 0)
                {
                    // An empty caller list is filled with 0..GetMaxChannel()-1 and kept, so later
                    // reads return the same list. If GetMaxChannel returns 0, the list stays empty
                    // and the fill is attempted again on every read.
                    for (uint i = 0; i < GetMaxChannel(); i++)
                    {
                        CallerInformation.EnabledChannels.Add(i);
                    }
                }

                return CallerInformation.EnabledChannels;
            }
        }

        /// <summary>
        ///     Адаптер для работы с данными
        /// </summary>
        public ISubsysyemDataAdapter DataAdapter { get; set; }

        /// <summary>
        ///     Коллекция с результатами обработки данных
        /// </summary>
        public Dictionary<string, MOutput> Output { get; set; }

        /// <summary>
        ///     Количество каналов устройства
        /// </summary>
        public int GetMaxChannel()
        {
            // Looks at items in every binding set except those of type Subsystem, keeps the items
            // for the caller's device type and takes the largest MaxChannelCount. For example,
            // items declaring 4 and 8 give 8; no matching item gives 0.
            DataBinding maxChannelCount = Subsystem.Bindings.Items
                .Where(i => i.Type != DataBindingType.Subsystem)
                .SelectMany(b => b.Items)
                .Where(i => i.DeviceType == CallerInformation.DeviceType)
                .OrderByDescending(i => i.MaxChannelCount)
                .FirstOrDefault();

            return maxChannelCount?.MaxChannelCount ?? 0;
        }

        /// <summary>
        ///     Количество виртуальных каналов
        /// </summary>
        private int GetMaxVirtualChannel()
        {
            // Searches all subsystems in the same Group as the current one, not only the current
            // subsystem. Only Device binding sets count, and only items in VirtualChanneldefiner
            // mode for the caller's device type; the largest MaxChannelCount wins, or 0 if none
            // match.
            DataBinding maxChannelCount =
                SubsystemCollection.Subsystems.Where(s => s.Group == Subsystem.Group)
                    .SelectMany(s => s.Bindings.Items)
                    .Where(i => i.Type == DataBindingType.Device)
                    .SelectMany(b => b.Items)
                    .Where(i =>
                        i.Mode == DataBindingMode.VirtualChanneldefiner && i.DeviceType == CallerInformation.DeviceType)
                    .OrderByDescending(i => i.MaxChannelCount)
                    .FirstOrDefault();

            return maxChannelCount?.MaxChannelCount ?? 0;
        }

        public List<ISignalValue> GetHistoryFromSettingsBinding(string settingsKey, uint channel, TimeSpan span)
        {
            // The override entry must match both the caller's device key and object id. Without
            // one, the method returns null.
            SubsystemSettingsOverride ssso =
                 Subsystem.SettingsOverride.FirstOrDefault(
                    s => s.DeviceKey == CallerInformation.DeviceUniqueKey && s.ObjectId == CallerInformation.ObjectId);
            if (ssso != null)
            {

                // The settings key is compared case-insensitively.
                SettingsItem si = ssso.Items.FirstOrDefault(i => i.Key.Equals(settingsKey, StringComparison.InvariantCultureIgnoreCase));

                if (si == null)
                    return null;

                // The setting's text is parsed as an SCBindingList, and the item for the requested
                // channel supplies both the device and the signal address. A failed parse or a
                // missing channel yields null.
                SCBinding address = SCBindingList.FromXml(si.Val)?.Items?.FirstOrDefault(i => i.Channel == channel);
                if (address == null)
                    return null;

                // The address is narrowed to ushort, and history is read over [Time - span, Time]
                // for the device named in the binding, not for the caller's device.
                return DataAdapter.GetHistory((ushort)address.Address,
                    address.Device,
                    CallerInformation.Time - span, CallerInformation.Time);
            }
            return null;
        }


        public T GetSetting<T>(string key)
        {
            // A per-device, per-object override takes precedence over the subsystem-wide setting
            // with the same key (case-insensitive).
            SubsystemSettingsOverride ssso =
                Subsystem.SettingsOverride.FirstOrDefault(
                    s => s.DeviceKey == CallerInformation.DeviceUniqueKey && s.ObjectId == CallerInformation.ObjectId);
            if (ssso != null)
            {
                SettingsItem si =
                    ssso.Items.FirstOrDefault(i => i.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));

                if (si != null)
                    return (T)si.Value;
            }

            // Falls back to the subsystem settings when there is no override entry, or when the
            // entry lacks this key.
            return Subsystem.Settings.GetValue<T>(key);
        }

        public int GetChannelState(string system, uint channel)
        {
            // Returns 0 both for an unknown subsystem and for an unknown channel, so 0 also means
            // "no state recorded".
            if (Output.ContainsKey(system))
            {
                MOutput part = Output[system];
                if (part.ChannelStates.ContainsKey(channel))
                {
                    return part.ChannelStates[channel];
                }
            }

            return 0;
        }

        public object GetVariable(string key)
        {
            try
            {
                object rv = null;
                // Returns the first match across all outputs, so when several subsystems publish
                // the same key, the winner follows the dictionary's enumeration order.
                foreach (MOutput mOutput in Output.Values)
                {
                    if (mOutput.Variables.TryGetValue(key, out rv))
                        return rv;
                }

                // TryGetValue resets rv to null on a miss, so reaching this line means the key was
                // not found and null is returned.
                return rv;
            }
            catch
            {
                return null;
            }
        }

        public object GetVariable(string subsystem, string key)
        {
            try
            {
                object rv = null;
                if (Output != null)
                {
                    // Restricted to one subsystem's output. It returns null when Output is null,
                    // when the subsystem is absent or when the key is absent.
                    if (Output.TryGetValue(subsystem, out MOutput mOutput))
                    {
                        mOutput.Variables.TryGetValue(key, out rv);

                        return rv;
                    }
                }

                return rv;
            }
            catch
            {
                return null;
            }
        }

        public double Corelation(string key0, uint channel0, string key1, uint channel1, DateTime from, DateTime to)
        {
            // Both histories come from the same explicit range, including the current-value top-up
            // at the range end, before they are paired by hour.
            return
                Corelation(GetHistory(key0, channel0, from, to), GetHistory(key1, channel1, from, to), from, to);
        }

        public double Corelation(string key0, uint channel0, string key1, uint channel1, TimeSpan span)
        {
            // The range ends at the caller's time, so both series share [Time - span, Time].
            return Corelation(GetHistory(key0, channel0, span), GetHistory(key1, channel1, span),
                CallerInformation.Time - span, CallerInformation.Time);
        }

        /// <summary>
        ///     Расчет коэффициента корреляции для двух историй
        /// </summary>
        public double Corelation(List<ISignalValue> values0, List<ISignalValue> values1, DateTime from, DateTime to)
        {
            try
            {
                if (values0 == null || values1 == null)
                    return 0;

                List<double> vals0 = new List<double>();
                List<double> vals1 = new List<double>();
                // Each sample is keyed by the start of its hour, so all samples within one hour
                // fall into the same group.
                var hist0 = values0.ToLookup(i => TimeByHour((i.Time)));
                var hist1 = values1.ToLookup(i => TimeByHour((i.Time)));

                TimeSpan step = TimeSpan.FromHours(1);
                // Walks hour by hour from the hour containing from up to, but not including, to.
                // For example, from 10:20 to 13:00 visits 10:00, 11:00 and 12:00.
                for (DateTime time = TimeByHour(from); time < to; time += step)
                {
                    if (hist0[time] == null || hist1[time] == null)
                        continue;

                    // A lookup returns an empty sequence for a missing hour, so only hours with
                    // samples in both series add a pair of hourly averages.
                    if (hist0[time].Any() && hist1[time].Any())
                    {
                        vals0.Add(hist0[time].Average(j => j.Value));
                        vals1.Add(hist1[time].Average(j => j.Value));
                    }
                }

                // At least one shared hour is required; the two lists always grow together, so
                // their counts match. Missing data and any exception both give 0.
                if (vals0.Count > 0 && vals0.Count == vals1.Count)
                    return Utils.ComputeCoeff(vals0, vals1);

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        ///     Привести дату к часу
        /// </summary>
        private static DateTime TimeByHour(DateTime t)
        {
            // Drops minutes, seconds and the sub-second part, and the result has Unspecified kind.
            // For example, 14:37:12 becomes 14:00:00.
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0);
        }

        /// <summary>
        ///     Получить историю сигнала
        /// </summary>
        public List<ISignalValue> GetHistory(string key, uint channel, TimeSpan span)
        {
            return GetHistory(key, channel, CallerInformation.Time - span, CallerInformation.Time);
        }

        public List<Tuple<int, double>> GetThresholds(string key, uint channel)
        {
            // Both binding kinds are looked up. The external one is used when ExternalBindings
            // also has a mapping for this caller's device; otherwise the internal binding's signal
            // on the caller's device is used.
            DataBinding intBinding = GetBindingByType(DataBindingType.InternalDeviceSignal, key, channel);
            DataBinding extBinding = GetBindingByType(DataBindingType.ExternalDeviceSignal, key, channel);

            // With neither binding present the result is an empty list, never null.
            if (intBinding == null && extBinding == null)
                return new List<Tuple<int, double>>();

            if (extBinding != null)
            {
                ExternalDeviceSignalBinding extBind =
                    SubsystemCollection.ExternalBindings.Get(Subsystem.Key, key, CallerInformation.DeviceUniqueKey);
                if (extBind != null)
                    return DataAdapter.GetThresholds(extBind.TargetDeviceKey, extBinding.Signal);
            }

            return DataAdapter.GetThresholds(CallerInformation.DeviceUniqueKey, intBinding.Signal);
        }

        public double GetHighestThreshold(string key, uint channel)
        {
            try
            {
                // Picks the tuple with the largest first item and returns its second item. For
                // example, (1, 5.0) and (3, 9.5) give 9.5.
                var tl = GetThresholds(key, channel).OrderByDescending(t => t.Item1).FirstOrDefault();
                if (tl != null)
                    return tl.Item2;
                // Having no thresholds, or hitting any error, returns double.MaxValue, so a "value
                // above threshold" check can never trip.
                return double.MaxValue;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        public T CurrentValueByMode<T>(string key, uint channel)
        {
            // Reads only the live InputFlow of this call through an internal binding; external
            // bindings are not consulted here.
            if (CallerInformation.InputFlow == null)
                return default(T);

            DataBinding inter = GetBindingByType(DataBindingType.InternalDeviceSignal, key, channel);
            if (inter == null)
                return default(T);

            ISignalValueAddress value = CallerInformation.InputFlow.FirstOrDefault(f => f.Address == inter.Signal);
            if (value == null)
                return default(T);

            // In UshortValueBit mode, the value is truncated to ushort, split into bytes and read
            // as bits; Parameter selects the bit. For example, on a little-endian machine a value
            // of 5 (binary 101) with Parameter 2 gives true, and with Parameter 1 gives false.
            if (inter.Mode == DataBindingMode.UshortValueBit)
            {
                BitArray values = new BitArray(BitConverter.GetBytes((ushort)value.Value));

                return (T)Convert.ChangeType(values[inter.Parameter], typeof(T));
            }

            // Any other mode converts the raw value with Convert.ChangeType, which throws when the
            // value cannot be converted to T.
            return (T)Convert.ChangeType(value.Value, typeof(T));
        }


        public ISignalValue LastValue(string key, uint channel)
        {
            // Reads the stored last value rather than the live input flow; the external mapping
            // takes precedence when it exists for the caller's device.
            DataBinding intBinding = GetBindingByType(DataBindingType.InternalDeviceSignal, key, channel);
            DataBinding extBinding = GetBindingByType(DataBindingType.ExternalDeviceSignal, key, channel);

            if (intBinding == null && extBinding == null)
                return null;

            if (extBinding != null)
            {
                ExternalDeviceSignalBinding extBind =
                    SubsystemCollection.ExternalBindings.Get(Subsystem.Key, key, CallerInformation.DeviceUniqueKey);
                if (extBind != null)
                    return DataAdapter.GetLastValue(extBind.TargetDeviceKey, extBinding.Signal);
            }

            return DataAdapter.GetLastValue(CallerInformation.DeviceUniqueKey, intBinding.Signal);
        }

        public ISignalValueAddress CurrentValue(string key, uint channel)
        {
            // A null InputFlow returns null even when the signal would be served through an
            // external binding.
            if (CallerInformation.InputFlow == null)
                return null;

            DataBinding inter = GetBindingByType(DataBindingType.InternalDeviceSignal, key, channel);
            if (inter == null)
            {
                DataBinding ext = GetBindingByType(DataBindingType.ExternalDeviceSignal, key, channel);

                if (ext == null)
                    return null;

                ExternalDeviceSignalBinding extBind =
                    SubsystemCollection.ExternalBindings.Get(Subsystem.Key, key, CallerInformation.DeviceUniqueKey);
                if (extBind == null)
                    return null;

                // An external signal has no entry in this device's input flow. Instead, the stored
                // value closest to the caller's time is taken from the target device and wrapped
                // so it carries the binding's signal as its address.
                ISignalValue val = DataAdapter.GetClosestValue(extBind.TargetDeviceKey, ext.Signal,
                    CallerInformation.Time);

                if (val == null)
                    return null;

                return new SignalValueAddressWrapper(val, (uint)ext.Signal);
            }

            // An internal signal is looked up by address in the live input flow; null is returned
            // if it is absent from this call's flow.
            return CallerInformation.InputFlow.FirstOrDefault(f => f.Address == inter.Signal);
        }

        internal DataBinding GetBindingByType(DataBindingType type, string key, uint channel)
        {
            // For external signals, a binding item on this channel counts only when
            // ExternalBindings has an entry for the same subsystem and key. That entry must have
            // this caller's device as its source and the item's device type as its target type.
            // The item's device type is not compared with the caller's device type.
            if (type == DataBindingType.ExternalDeviceSignal)
            {
                // Проверяем существует ли
                foreach (
                    DataBinding intbind in
                    Subsystem.Bindings.Items.Where(i => i.Type == type)
                        .Where(i => i.Value == key)
                        .SelectMany(s => s.Items)
                        .Where(i => i.Channel == channel))
                {
                    foreach (
                        ExternalDeviceSignalBinding bind in
                        SubsystemCollection.ExternalBindings.Items.Where(
                            i => i.SubsystemKey == Subsystem.Key && i.Value == key))
                    {
                        if (bind.SourceDeviceKey == CallerInformation.DeviceUniqueKey && bind.TargetDeviceType == intbind.DeviceType)
                            return intbind;
                    }
                }
                return null;
            }
            else
            {
                // For other binding types, the item must match both the channel and the caller's
                // device type.
                DataBinding value =
                    Subsystem.Bindings.Items.Where(i => i.Type == type)
                        .Where(i => i.Value == key)
                        .SelectMany(s => s.Items)
                        .FirstOrDefault(i => i.Channel == channel && i.DeviceType == CallerInformation.DeviceType);
                if (value == null)
                {
                    // When the subsystem has no own binding, the first BindingShare set names
                    // another subsystem whose bindings are searched with the same criteria. Only
                    // one level of sharing is followed.
                    DataBindingSet share = Subsystem.Bindings.Items.FirstOrDefault(i => i.Type == DataBindingType.BindingShare);
                    if (share == null)
                        return null;
                    Subsystem subsystem = SubsystemCollection.Subsystems.FirstOrDefault(s => s.Key == share.Value);
                    if (subsystem == null)
                        return null;
                    value =
                        subsystem.Bindings.Items.Where(i => i.Type == type)
                            .Where(i => i.Value == key)
                            .SelectMany(s => s.Items)
                            .FirstOrDefault(i => i.Channel == channel && i.DeviceType == CallerInformation.DeviceType);
                    return value;
                }
                else
                    return value;
            }
        }

        private List<ISignalValue> GetHistory(string key, uint channel, DateTime from, DateTime to)
        {
            // The window includes its end: if the last stored sample is not exactly at to, the
            // live value is appended with time to, so the series reaches the window end. This
            // appends to the list returned by the adapter, and a null or empty history is returned
            // without the top-up.
            List<ISignalValue> lst = GetHistoryInternal(key, channel, from, to);
            if (lst != null && lst.Count > 0)
                if (lst[lst.Count - 1].Time != to)
                {
                    ISignalValueAddress val = CurrentValue(key, channel);
                    if (val != null)
                    {
                        lst.Add(new SignalValue(val, to));
                    }
                }

            return lst;
        }

        private List<ISignalValue> GetHistoryInternal(string key, uint channel, DateTime from, DateTime to)
        {
            // The internal binding wins and reads the caller's own device. The external binding is
            // tried only without it, and reads the mapped target device.
            DataBinding intBinding = GetBindingByType(DataBindingType.InternalDeviceSignal, key, channel);
            if (intBinding != null)
            {
                return DataAdapter.GetHistory((ushort)intBinding.Signal, CallerInformation.DeviceUniqueKey, from, to);
            }

            DataBinding extBinding = GetBindingByType(DataBindingType.ExternalDeviceSignal, key, channel);
            // Null here, or from a missing external mapping, means the key does not resolve for
            // this channel; callers treat null as "no data".
            if (extBinding == null)
                return null;

            ExternalDeviceSignalBinding extBind =
                SubsystemCollection.ExternalBindings.Get(Subsystem.Key, key, CallerInformation.DeviceUniqueKey);
            if (extBind == null)
                return null;

            return DataAdapter.GetHistory((ushort)extBinding.Signal, extBind.TargetDeviceKey, from, to);
        }

        public List<GroupChanelSettings> GetGroupChannelSettings()
        {
            return DataAdapter.GetGroupChannelSettings(CallerInformation.DeviceUniqueKey);
        }

        public double GetJump(string key, uint channel, TimeSpan span, bool uhf)
        {
            try
            {
                List<ISignalValue> history = GetHistory(key, channel, span);
                // No history and errors both give 0, so 0 does not separate "no jump" from "no
                // data".
                if (history == null || history.Count == 0)
                    return 0;

                DateTime minDate = history.Min(e => e.Time);

                // Requires samples spanning at least 10 days between the earliest and latest time;
                // shorter histories give 0.
                if ((history.Max(e => e.Time) - minDate).TotalDays < 10)
                    return 0;

                double first = 0, second = 0;
                double lastX = 0, lastY = 0, storedFirst = 0, storedSecond = 0, firstMin = 0, baseA = 0;
                double sumXi = 0, sumYi = 0, sumXYti = 0, sumXXti = 0, sumXYtiMin = 0;
                double sumXiMin = 0, sumYiMin = 0, sumXXtiMin = 0;
                uint count = 0, countMin = 0;
                uint result = (uint)(uhf ? 1 : 0);

                DateTime ds = history[0].Time;

                bool doneTrend = false;

                for (int i = 0; i < history.Count; i++)
                {
                    ISignalValue ih = history[i];

                    // x is days since the first sample in the list, and y is the raw value; all
                    // accumulators are carried between iterations by reference.
                    first = (ih.Time - ds).TotalDays;
                    second = ih.Value;

                    switch (
                        TrendCalculator.AvgTrendCalc(ref firstMin, ref first, ref second, ref lastX, ref lastY,
                            ref sumXi,
                            ref sumYi,
                            ref sumXYtiMin, ref sumXXti, ref baseA, ref sumXYti, ref storedFirst, ref storedSecond,
                            ref sumXiMin, ref sumYiMin, ref sumXXtiMin,
                            ref countMin, ref count, result, uhf ? -70 : 0.001))
                    {
                        case 1:
                            // The x of the first sample for which the calculator returns 1 is
                            // recorded once in firstMin and fed back on later iterations.
                            if (!doneTrend)
                            {
                                doneTrend = true;
                                firstMin = first;
                            }
                            break;
                    }

                    // The previous point is remembered after the call, so each step of the
                    // calculator sees the point before it.
                    lastX = first;
                    lastY = second;
                }

                // storedSecond is turned into a percentage above 1. For example, 1.25 gives 25,
                // and anything below 1.0 gives 0.
                if (storedSecond < 1.0)
                    return 0.0;
                return (storedSecond - 1.0) * 100.0;
            }
            catch
            {
                return 0;
            }
        }

        public double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            // Maps value linearly from [min, max] to [minScale, maxScale]. For example, 5 in [0,
            // 10] onto [0, 100] gives 50.
            double scaledValue = minScale + (value - min) / (max - min) * (maxScale - minScale);
            // When min equals max the division gives NaN or infinity, and the result falls back to
            // minScale.
            if (double.IsNaN(scaledValue) || double.IsInfinity(scaledValue))
                return minScale;

            // The result is clamped into the target range. For example, 12 in [0, 10] would map to
            // 120 and becomes 100.
            if (scaledValue < minScale)
                return minScale;
            else if (scaledValue > maxScale)
                return maxScale;

            return scaledValue;
        }

        private static double CalculateStdDev(IEnumerable<double> values)
        {
            double ret = 0;
            int count = values.Count();
            if (count > 0)
            {
                double avg = values.Average();
                double sum = values.Sum(d => Math.Pow(d - avg, 2));
                // Uses the sample deviation (divides by count - 1). For example, {2, 4} has mean 3
                // and squared sum 2, giving √2 ≈ 1.414. A single value gives 0/0, which is NaN.
                ret = Math.Sqrt(sum / (count - 1));
            }
            return ret;
        }

        public Tuple<double, double> QuickTrendResult(List<ISignalValue> values, out Func<double, double> fi)
        {
            fi = null;
            try
            {
                // At least three values are required, and fi stays null on every early or failing
                // return.
                if (values.Count > 2)
                {
                    double avg = values.Average(v => v.Value);
                    double stdDev = CalculateStdDev(values.Select(v => v.Value));
                    double min = avg - 2 * stdDev;
                    double max = avg + 2 * stdDev;

                    var maxTime = values.Max(v => v.Time);

                    // Keeps only values strictly inside mean ± 2 deviations, to drop spikes before
                    // fitting; fewer than two survivors give null.
                    var points = values.Where(v => v.Value > min && v.Value < max).ToArray();

                    if (points.Length < 2)
                        return null;

                    var list = new double[2, points.Length];
                    var i = 0;
                    for (var index = 0; index < points.Length; index++)
                    {
                        // x is the raw tick count of each sample's time, so fi expects ticks as
                        // its input.
                        list[0, i] = points[index].Time.Ticks;
                        list[1, i] = points[index].Value;
                        i++;
                    }

                    var asqr = new ASqr(list, points.Length, 1, 1, 1, 2);
                    fi = asqr.Fi;
                    // Returns the fitted value 30 days before the latest sample and at the latest
                    // sample, while fi lets the caller evaluate the fit at any other tick count.
                    var start = asqr.Fi(maxTime.Subtract(TimeSpan.FromDays(30)).Ticks);
                    var result = asqr.Fi(maxTime.Ticks);

                    return new Tuple<double, double>(start, result);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static double Correl(double[] values1, double[] values2)
        {
            // Unequal lengths throw, and this method has no catch of its own.
            if (values1.Length != values2.Length)
                throw new ArgumentException("values must be the same length");

            var av1 = 0.0;
            var av2 = 0.0;
            var avref1 = 0.0;
            var avref2 = 0.0;

            for (var i = 0; i < values1.Length; i++)
            {
                avref1 += values1[i];
                avref2 += values2[i];
            }

            avref1 /= values1.Length;
            avref2 /= values2.Length;

            var rm1 = 0.0;
            var rm2 = 0.0;
            var rm1Tmp = 0.0;
            var rm2Tmp = 0.0;

            for (var i = 0; i < values1.Length; i++)
            {
                var curr1 = values1[i];
                var curr2 = values2[i];

                // This is Pearson's coefficient: the sum of products of deviations from each mean,
                // divided by the square root of the product of the sums of squared deviations. For
                // example, [1, 2, 3] against [2, 4, 6] gives 1. A constant series or empty arrays
                // give NaN.
                av1 += (curr1 - avref1) * (curr2 - avref2);
                rm1Tmp = (curr1 - avref1);
                rm2Tmp = (curr2 - avref2);
                rm1 += (rm1Tmp * rm1Tmp);
                rm2 += (rm2Tmp * rm2Tmp);
            }

            return av1 / Math.Sqrt(rm1 * rm2);
        }

        public double Correlation(List<ISignalValue> a, List<ISignalValue> b, bool envelop = true)
        {
            try
            {
                // Both series need at least 10 samples; anything less gives 0.
                if (a == null || b == null || a.Count < 10 || b.Count < 10)
                    return 0;

                ConcurrentBag<Tuple<DateTime, double, double>> joined = new ConcurrentBag<Tuple<DateTime, double, double>>();
                var avgA = a.Average(v => v.Value);
                var stdDevA = CalculateStdDev(a.Select(v => v.Value));
                // Unlike the trend methods, samples are kept only when strictly within one
                // deviation of their own mean.
                double minA = avgA - 1 * stdDevA;
                double maxA = avgA + 1 * stdDevA;

                var avgB = b.Average(v => v.Value);
                var stdDevB = CalculateStdDev(b.Select(v => v.Value));
                double minB = avgB - 1 * stdDevB;
                double maxB = avgB + 1 * stdDevB;

                // For each sample of a, in-band samples near it are gathered from both series.
                // With envelop, a is averaged within ±8 hours and the maximum of b is taken within
                // ±6 hours. Without it, both are averaged within ±2 hours. Each of these windows
                // scans both lists, so the cost grows with the square of the length.
                Parallel.ForEach(a, i =>
                {
                    IEnumerable<ISignalValue> list0, list1;
                    if (envelop)
                    {
                        list0 = a.Where(j => j.Value > minA && j.Value < maxA).Where(j => j.Time > i.Time.Subtract(TimeSpan.FromHours(8)) && j.Time < i.Time.Add(TimeSpan.FromHours(8)));
                        list1 = b.Where(j => j.Value > minB && j.Value < maxB).Where(j => j.Time > i.Time.Subtract(TimeSpan.FromHours(6)) && j.Time < i.Time.Add(TimeSpan.FromHours(6)));
                    }
                    else
                    {
                        list0 = a.Where(j => j.Value > minA && j.Value < maxA).Where(j => j.Time > i.Time.Subtract(TimeSpan.FromHours(2)) && j.Time < i.Time.Add(TimeSpan.FromHours(2)));
                        list1 = b.Where(j => j.Value > minB && j.Value < maxB).Where(j => j.Time > i.Time.Subtract(TimeSpan.FromHours(2)) && j.Time < i.Time.Add(TimeSpan.FromHours(2)));
                    }

                    // A pair is added only when both windows hold samples. If none do, the arrays
                    // are empty and Correl returns NaN instead of 0.
                    if (list0.Any() && list1.Any())
                        lock (joined)
                        {
                            if (envelop)
                                joined.Add(new Tuple<DateTime, double, double>(i.Time, list0.Average(p => p.Value),
                                    list1.Max(p => p.Value)));
                            else
                                joined.Add(new Tuple<DateTime, double, double>(i.Time, list0.Average(p => p.Value),
                                    list1.Average(p => p.Value)));
                        }
                }
                );

                // Pairs are ordered by the time of a's sample before correlating, because the bag
                // collects them in parallel, in no fixed order.
                var array0 = joined.OrderBy(j => j.Item1).Select(j => j.Item2).ToArray();
                var array1 = joined.OrderBy(j => j.Item1).Select(j => j.Item3).ToArray();
                return Correl(array0, array1);
            }
            catch
            {
                return 0;
            }
        }

        public Tuple<double, double> QuickTrend(List<ISignalValue> values, int chunks = 6, double daysBack = 30)
        {
            try
            {
                // Same outlier filtering and ticks-based fit as QuickTrendResult, but the start
                // point is daysBack days before the latest sample and no fit function is returned.
                if (values.Count > 2)
                {
                    double avg = values.Average(v => v.Value);
                    double stdDev = CalculateStdDev(values.Select(v => v.Value));
                    double min = avg - 2 * stdDev;
                    double max = avg + 2 * stdDev;

                    var maxTime = values.Max(v => v.Time);

                    var points = values.Where(v => v.Value > min && v.Value < max).ToArray();

                    if (points.Length < 2)
                        return null;

                    var list = new double[2, points.Length];
                    var i = 0;
                    for (var index = 0; index < points.Length; index++)
                    {
                        list[0, i] = points[index].Time.Ticks;
                        list[1, i] = points[index].Value;
                        i++;
                    }

                    var asqr = new ASqr(list, points.Length, 1, 1, 1, 2);
                    var start = asqr.Fi(maxTime.Subtract(TimeSpan.FromDays(daysBack)).Ticks);
                    var result = asqr.Fi(maxTime.Ticks);

                    return new Tuple<double, double>(start, result);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public Tuple<double, double> AvgTrend(List<ISignalValue> values, int hours = 6, int daysBack = 30,
            double defaultVoid = -75)
        {
            try
            {
                // Needs at least three values; the band uses mean ± 2 deviations for the samples
                // it keeps.
                if (values.Count > 2)
                {
                    double avg = values.Average(v => v.Value);
                    double stdDev = CalculateStdDev(values.Select(v => v.Value));
                    double min = avg - 2 * stdDev;
                    double max = avg + 2 * stdDev;

                    var minTime = values.Min(v => v.Time);
                    var maxTime = values.Max(v => v.Time);

                    var avgList = new List<SimpleSignal>();
                    // Resamples hourly from the earliest time. For example, a 2.5-hour span gives
                    // steps 0, 1 and 2.
                    for (int i = 0; i < (maxTime - minTime).TotalHours; i++)
                    {
                        var timeStep = minTime.AddHours(i);
                        // Each step takes the in-band sample strictly before it and less than
                        // hours old, nearest to it; if there is none, the overall mean fills the
                        // slot. The first step always gets the mean, because no sample precedes
                        // minTime.
                        var point =
                            values.Where(v => v.Time < timeStep && v.Value > min && v.Value < max && (timeStep - v.Time).TotalHours < hours)
                                .OrderBy(
                                    v => Math.Abs((v.Time - timeStep)
                                        .TotalHours))
                                .FirstOrDefault();
                        if (point != null)
                            avgList.Add(new SimpleSignal(-1, timeStep, point.Value));
                        else
                            avgList.Add(new SimpleSignal(-1, timeStep, avg));
                    }

                    if (avgList.Count < 2)
                        return null;

                    var list = new double[2, avgList.Count];
                    var i1 = 0;
                    for (var index = 0; index < avgList.Count; index++)
                    {
                        // x is hours since the earliest sample, so both fitted points are also
                        // expressed as hour offsets from minTime.
                        list[0, i1] = (avgList[index].Time - minTime).TotalHours;
                        list[1, i1] = avgList[index].Value;
                        i1++;
                    }

                    var asqr = new ASqr(list, avgList.Count, 1, 1, 1, 2);
                    // Returns the fitted value daysBack days before the latest sample and at the
                    // latest sample. With daysBack longer than the data span, the start point is
                    // extrapolated to a negative offset.
                    var start = asqr.Fi((maxTime.Subtract(TimeSpan.FromDays(daysBack)) - minTime).TotalHours);
                    var result = asqr.Fi((maxTime - minTime).TotalHours);

                    return new Tuple<double, double>(start, result);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public Tuple<double, double> QuickTrendAvg(List<ISignalValue> values, int chunks = 6, double daysBack = 30)
        {
            try
            {
                if (values.Count > 2)
                {
                    // Unlike the other trend methods, the band here is inclusive: values equal to
                    // mean ± 2 deviations are kept.
                    double avg = values.Average(v => v.Value);
                    double stdDev = CalculateStdDev(values.Select(v => v.Value));
                    double min = avg - 2 * stdDev;
                    double max = avg + 2 * stdDev;

                    var maxTime = values.Max(v => v.Time);
                    var minTime = values.Min(v => v.Time);

                    var minTimeTicks = minTime.Ticks;
                    var maxTimeTicks = maxTime.Ticks;

                    double[] calcValues = new double[chunks];
                    int[] nums = new int[calcValues.Length];

                    foreach (var val in values)
                    {
                        if (!(val.Value < min) && !(val.Value > max))
                        {
                            var time = val.Time;
                            // The sample's time is scaled onto bin indices 0..chunks-1 and rounded
                            // to even. For example, with 6 chunks over 10 days, a sample at day 5
                            // maps to 2.5 and goes to bin 2. If all times are equal, every sample
                            // lands in bin 0.
                            int index = (int)Math.Round(Scale(time.Ticks, minTimeTicks, maxTimeTicks, 0,
                                calcValues.Length - 1));
                            calcValues[index] += val.Value;
                            nums[index]++;
                        }
                    }

                    int length = 0;
                    for (int i = 0; i < nums.Length; i++)
                        if (nums[i] > 0)
                            length++;

                    // At least two non-empty bins are needed; otherwise the result is null.
                    if (length < 2)
                        return null;

                    var list = new double[2, length];

                    int counter = 0;
                    for (int i = 0; i < nums.Length; i++)
                    {
                        if (nums[i] > 0)
                        {
                            // Each non-empty bin is placed at its index scaled back to ticks and
                            // given its average value, so empty bins leave no points.
                            list[0, counter] = Scale(i, 0, calcValues.Length - 1, minTimeTicks, maxTimeTicks);
                            list[1, counter] = calcValues[i] / nums[i];
                            counter++;
                        }
                    }

                    var asqr = new ASqr(list, length, 1, 1, 1, 2);
                    // The fit is evaluated in ticks, daysBack days before the latest sample and at
                    // the latest sample.
                    var start = asqr.Fi(maxTime.Subtract(TimeSpan.FromDays(daysBack)).Ticks);
                    var result = asqr.Fi(maxTime.Ticks);

                    return new Tuple<double, double>(start, result);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public double GetMonthTrendPercent(string key, uint channel, TimeSpan span, bool positive = true,
            double minDays = 0)
        {
            try
            {
                // Uses the history ending at the caller's time, including the current-value top-up
                // at its end.
                List<ISignalValue> values = GetHistory(key, channel, span);
                if (values == null || values.Count < 2)
                    return 0;

                // The span is measured from the first to the last element in list order. When it
                // is shorter than minDays the trend is reported as 0, and so are fewer than two
                // values and any exception.
                if ((values[values.Count - 1].Time - values[0].Time).TotalDays < minDays)
                {
                    return 0;
                }

                return MathUtils.CalculateTrend(values, positive);
            }
            catch
            {
                return 0;
            }
        }
    }
}
