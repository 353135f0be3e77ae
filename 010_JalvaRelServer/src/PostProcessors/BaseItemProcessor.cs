/*
 * Evaluates a device's freshly read registers after each poll. It first marks registers the device
 * reports as unreadable and drops registers whose group is switched off by a controlling register.
 * Then, for every changed register, it works out an alarm status from its setpoints and records
 * the value and status. The results go to relay control, the value cache, the alarm list and
 * complex-signal checks. Execute drives this chain through PostProcessorProc in a fixed order,
 * because the invalid and group filters read the HasChanges flags that GetAlarmMessages clears.
 */
using JalvaRel.IO.Core;
using JalvaRel.Server.Relay;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRel.Server.DB;
using JalvaRel.Data;
using JalvaRel.Server.ComplexSignals;
using netExtensionLib.Plugin;

namespace JalvaRel.Server.PostProcessors
{
    /// <summary>
    /// Постпроцессор, отвечающий за обработку данных карты регистров
    /// </summary>
    public sealed class BaseItemProcessor : IRegisterPostProcessor
    {
        /// <summary>
        /// Список событий, в который записываются сообщения о срабатывании уставок.
        /// </summary>
        private IAlarmList _alarmList = DataStorageService.Current.AlarmListMain;
        /// <summary>
        /// Экземпляр обработчика регистрации событий
        /// </summary>
        public IAlarmList AlarmList
        {
            get
            {
                return this._alarmList;
            }
            set
            {
                // Replacing the list redirects every later entry written by GetAlarmMessages.
                this._alarmList = value;
            }
        }
        /// <summary>
        /// Выполняет метод постпроцессинга
        /// </summary>
        /// <param name="device"><see cref="DeviceInfo"/></param>
        public void Execute(DeviceInfo device, bool runAsync)
        {
            // The runAsync flag is not consulted, so processing always happens on the calling
            // thread before Execute returns.
            this.PostProcessorProc(device);
        }
        /// <summary>
        /// Основной closure для выполнения обработки
        /// </summary>
        /// <param name="state"></param>
        private void PostProcessorProc(object state)
        {
            // Any exception escaping the three steps is logged and swallowed here, so it does not
            // reach the caller.
            try
            {
                DeviceInfo device = state as DeviceInfo;
                // Since the parameter is already a DeviceInfo, only a null device is skipped.
                if (device != null)
                {
                    // Must run first: it sets the Invalid flags that the alarm step turns into
                    // status -2, and it reads HasChanges, which the alarm step clears.
                    FindInvalidRegisters(device);
                    // This step also reads HasChanges on the controlling registers, so it too has
                    // to run before the alarm step.
                    IEnumerable<ItemData> items = GetActiveRegistersByGroupSettings(device);

                    // Depth 0 is handed on unchanged to ComplexSignalProcessor.Check. Savetime is
                    // the batch timestamp, and MonitorTime replaces it for monitoring items when
                    // the device uses read time.
                    GetAlarmMessages(
                        items,
                        device.Setpoints,
                        device.Savetime,
                        0,
                        device.MonitorTime,
                        device
                        );
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Получить значания регистров с учетом настроек активности группы устройства
        /// </summary>
        /// <param name="device">устройство</param>
        /// <returns></returns>
        private static IEnumerable<ItemData> GetActiveRegistersByGroupSettings(DeviceInfo device)
        {
            // Any failure while building the filter falls back to the full register list.
            try
            {
                // если настроек нет -> соток настроек нет -> пофигу
                if (device.GroupActivity.Count == 0)
                {
                    return device.Registers;
                }
                // иначе, заходим сразу
                else
                {
                    // тупо говоря, берем настройки, читаем создавшихся регистров и
                    // откидываем те группы, для которых нужно
                    List<KeyValuePair<uint, long>> bannedGroups = new List<KeyValuePair<uint, long>>();
                    // идем по настройкам
                    foreach (var ga in device.GroupActivity)
                    {
                        // A register value outside 0..65535 makes Convert.ToUInt16 throw, and the
                        // empty catch then skips only this setting, leaving its group active.
                        try
                        {
                            // Only a controlling register that changed in this read is considered;
                            // an unchanged or missing one leaves its group active.
                            ItemData register = device.Registers.FirstOrDefault(r => r.HasChanges && r.Address == ga.RegisterValue.Address);
                            // For NotEqual settings the group is banned when the register equals
                            // the configured value, and for any other type when they differ.
                            // Example: NotEqual with value 3 bans the group for register value 3
                            // and leaves it active for 4.
                            if (register != null)
                            {
                                // если при данном месте(ea) нужно отключить группу
                                if (ga.RegisterValue.Type == GroupActivityType.NotEqual)
                                {
                                    // при равенстве -> добавляем группу, чтобы отключить
                                    if (Convert.ToUInt16(register.Value) == ga.RegisterValue.Value)
                                    {
                                        bannedGroups.Add(new KeyValuePair<uint, long>(ga.RegisterValue.Address, ga.GroupId));
                                    }
                                }
                                else
                                {
                                    // иначе -> не равенство -> добавляем группу, чтобы отключить
                                    if (Convert.ToUInt16(register.Value) != ga.RegisterValue.Value)
                                    {
                                        // The pair keeps the controlling address as well as the
                                        // group id. The filter below keeps any register whose
                                        // address is a controlling address even if its group is
                                        // banned, and drops every other register in a banned
                                        // group. The result is a lazy query over device.Registers,
                                        // evaluated by the caller.
                                        bannedGroups.Add(new KeyValuePair<uint, long>(ga.RegisterValue.Address, ga.GroupId));
                                    }
                                }
                            }
                        }
                        catch
                        { }
                    }

                    // если наш список групп оказался не пуст
                    if (bannedGroups.Count > 0)
                    {
                        // то тупо отбираем из момента идеальных регистров тот, которые не подпадаю под отбор
                        return
                            device.Registers.Where(r =>
                        bannedGroups.Select(g => g.Key).Contains(r.Address) ||
                        !bannedGroups.Select(g => g.Value).Contains(r.GroupId));
                    }

                }
                // Reached when settings exist but no group was banned.
                return device.Registers;
            }
            catch
            {
                return device.Registers;
            }
        }
        /// <summary>
        /// Записываем в дебаг сообщение об ошибке в потоке обработки
        /// </summary>
        /// <param name="exc">вызванная исключением</param>
        private static void OutDebugMessage(Exception exc)
        {
            // Only the exception message is logged, without the stack trace, in the data-read
            // error group.
            ServerLog.Instance.Write("Tag processor error: " + exc.Message, ServerLogType.DataRead, ServerLogGroup.Error);
        }
        /// <summary>
        /// Определить недоступные для чтения обновлявшиеся регистры
        /// </summary>
        /// <param name="device"></param>
        public static void FindInvalidRegisters(DeviceInfo device)
        {
            try
            {
                // These are the addresses the device itself reports as unreadable in this read; an
                // empty list marks nothing.
                IEnumerable<ushort> ignore = DeviceConditionPostProcessor.GetIgnoreList(device);
                // The join pairs each ignored address with every register at that address, so
                // duplicates at one address are all marked and addresses without a register are
                // dropped. This method only sets flags to true; it does not reset flags left from
                // an earlier read.
                var z2 = ignore.Join(device.Registers, a => a, b => b.Address, (a, b) => new { a, b });
                foreach (var r in z2)
                {
                    r.b.Invalid = true;
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Получить значение регистра по заданному адресу.
        /// </summary>
        /// <param name="items">сссылка на карту регистров устройства</param>
        /// <param name="addr">адрес требуемого регистра</param>
        /// <returns>значение либо NULL при ошибках</returns>
        private static double? GetValueByAddr(IEnumerable<ItemData> items, int addr, IEnumerable<ItemData> additionlalSet)
        {
            try
            {
                // Lookup order: the given items plus any additional set first, then the storage
                // service's last stored value for that address on the same unique device.
                if (items != null)
                {
                    IEnumerable<ItemData> lookupItems = null;
                    if (additionlalSet == null)
                    {
                        lookupItems = items;
                    }
                    else
                    {
                        // Union yields the given items before the additional ones and drops
                        // duplicates by equality, so on an address clash the first set wins.
                        lookupItems = items.Union(additionlalSet);
                    }


                    var item = lookupItems.FirstOrDefault(i => i.Address == addr);
                    if (item != null)
                    {
                        return item.Value;
                    }
                    else
                    {
                        // The unique device id is borrowed from the first item of the lookup, so
                        // with an empty lookup there is no fallback and null is returned.
                        ItemData item2 = lookupItems.FirstOrDefault();
                        if (item2 != null)
                        {
                            string source;
                            var cval =
                                DataStorageService.Current.GetLastValue((int)item2.UniqueDeviceId, addr, out source);
                            if (cval != null)
                            {
                                return cval.Value;
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                // Any failure, including in the storage lookup, yields null, which callers treat
                // as the value being unavailable.
                return null;
            }
        }
        /// <summary>
        /// Получить значение выбранного бита
        /// </summary>
        /// <param name="number">номер бита</param>
        /// <param name="value">целевое значение</param>
        /// <returns></returns>
        private static bool GetBit(int number, ushort value)
        {
            bool result = true;
            if (number >= 0 && number < 16)
            {
                // BitConverter uses the machine's byte order. On little-endian hosts index n is
                // bit n of the value: for example, value 5 gives true for bits 0 and 2 and false
                // for bit 1.
                BitArray bitArray = new BitArray(BitConverter.GetBytes(value));
                return bitArray[number];
            }
            // A bit number outside 0..15 yields true, so such a setting leaves the setpoint
            // enabled.
            return result;
        }
        /// <summary>
        /// Оработать регистры по заданным правилам и записать в БД при необходимости
        /// </summary>
        /// <param name="data">Регистры устройства</param>
        /// <param name="device">Устройство</param>
        public void GetAlarmMessages(IEnumerable<ItemData> data, IEnumerable<Setpoint> alarms, DateTime time, int depth, DateTime monitoringTime, DeviceInfo device, IEnumerable<ItemData> additionlalSet = null)
        {
            DateTime currentMeasureTime = time;
            // ОБРАБОТКА ИЗМЕНЕНИЙ В РЕГИСТРАХ
            ItemData[] items_ = data.Where(i => i.HasChanges == true).ToArray();
            // items_ holds only the changed registers, and setpoint lookups by address go against
            // it too. An address that did not change therefore falls back to the additional set or
            // the last stored value. Relay values are collected here and sent once after the loop.
            List<RelayControllerValue> rcvList = new List<RelayControllerValue>();
            foreach (ItemData item in items_)
            {
                try
                {
                    // The flag is cleared first, so an item is handled once per change even if a
                    // later step throws.
                    item.HasChanges = false;

                    // Status codes: -2 means an invalid register, -1 means no setpoint was looked
                    // at, 0 means setpoints were checked and none tripped, and otherwise it holds
                    // the AlarmType value of the worst setpoint tripped.
                    int status;
                    // можно сюда добавить/перобразовать настройки для глобальных барьеров и итогового состояния канала.
                    if (item.Invalid)
                        status = -2;
                    else
                        status = -1;

                    bool state = true;

                    // Invalid registers skip all setpoint checks and keep status -2, but are still
                    // stored.
                    if (status > -2)
                    {
                        var arms_q = alarms.Where(a => a.ItemId == item.Id);

                        // The first setpoint of this item that names both a gating address and a
                        // value gates the whole item; only that one is checked.
                        var setpointCheck = arms_q.FirstOrDefault(s =>
                            s.UseSetpointAddr.HasValue && s.UseSetpointValue.HasValue);

                        if (
                            setpointCheck != null)

                        {
                            var val = GetValueByAddr(items_,
                                    setpointCheck.UseSetpointAddr.Value, additionlalSet);
                            if (val.HasValue)
                            {
                                if (Convert.ToInt32(val.Value) != setpointCheck.UseSetpointValue.Value)
                                {
                                    // When the gating register's value, converted with
                                    // Convert.ToInt32, differs from the required value, the item
                                    // is neither stored nor given a new State in this read.
                                    // Because HasChanges is already cleared, the reading is
                                    // dropped. A missing gating value does not block.
                                    state = false;
                                }
                            }
                        }

                        if (state)
                        {
                            foreach (var a in arms_q)
                            {


                                // Status moves from -1 to 0 as soon as any setpoint is looked at,
                                // even if its threshold cannot be resolved.
                                if (status == -1)
                                    status = 0;

                                double? alarmValue;
                                if (a.IsAddress == true)
                                {
                                    // With IsAddress, the setpoint value is a register address
                                    // whose current value is the threshold.
                                    alarmValue = GetValueByAddr(items_, (int)a.Value, additionlalSet);
                                }
                                else
                                {
                                    alarmValue = (double)a.Value;
                                }

                                if (alarmValue != null)
                                {

                                    // Activity names a register that enables this setpoint: a
                                    // value above 0 enables it, 0 or below disables it, and an
                                    // unresolved value leaves it enabled.
                                    bool canProceed = true;
                                    // доп. условия
                                    if (a.Activity != null)
                                    {
                                        canProceed = false;
                                        var activityLine = GetValueByAddr(items_, (int)a.Activity, additionlalSet);
                                        if (activityLine != null)
                                        {
                                            if (activityLine > 0)
                                            {
                                                canProceed = true;

                                                if (a.ActivityAll != null)
                                                {
                                                    if (a.ActivityAllBit != null)
                                                    {
                                                        // When both ActivityAll and ActivityAllBit are set,
                                                        // the chosen bit of that register decides,
                                                        // overriding the positive activity value; if that
                                                        // register cannot be resolved, the setpoint stays
                                                        // enabled.
                                                        var aaval = GetValueByAddr(
                                                            items_,
                                                            (int)a.ActivityAll, additionlalSet);
                                                        if (aaval != null)
                                                        {
                                                            canProceed = GetBit((int)a.ActivityAllBit, Convert.ToUInt16(aaval.Value));
                                                        }
                                                    }
                                                }
                                                  

                                              
                                            }
                                        }
                                        else
                                        {
                                            canProceed = true;
                                        }
                                    }


                                    if (canProceed == true)
                                    {

                                        bool cs;

                                        // Minimum trips when the value is strictly below the
                                        // threshold, and any other mode when it is strictly above;
                                        // equality does not trip. Example: with threshold 10,
                                        // value 10 raises nothing, while 9 trips a Minimum
                                        // setpoint.
                                        if (a.Mode == AlarmMode.Minimum)
                                            cs = item.Value < alarmValue.GetValueOrDefault() && alarmValue != null;
                                        else // maximum
                                            cs = item.Value > alarmValue.GetValueOrDefault() && alarmValue != null;
                                          
                                        if (cs)
                                        {
                                            // A non-critical hit only raises the status and does
                                            // not lower a status already higher. Any other type
                                            // sets Critical and stops checking the remaining
                                            // setpoints.
                                            if (a.Type == AlarmType.NonCritical)
                                            {
                                                if (status < (int)AlarmType.NonCritical)
                                                    status = (int)AlarmType.NonCritical;
                                            }
                                            else
                                            {
                                                status = (int)AlarmType.Critical;
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                    // --------

                    if (state == true)
                    {
                        if (item.CustomTimestamp != null)
                        {
                            // A per-item timestamp overrides the batch time; it is then
                            // cleared after the complex signals, so it applies to this read only.
                            currentMeasureTime = item.CustomTimestamp ?? time;
                        }
                        else
                        {
                            currentMeasureTime = time;
                        }

                        if (item.IsMonitoring)
                        {
                            // Monitoring items on a device that uses read time take the monitoring
                            // time, overriding even a per-item timestamp.
                            if (device.UseReadTime)
                            {
                                currentMeasureTime = monitoringTime;
                            }
                        }


                        // State is set even when the time check below rejects storage.
                        item.State = status;

                        // Forecast items bypass the time check; other items are stored only when
                        // their time is no more than a day ahead of local time.
                        if (item.Forecast || CanAcceptTime(currentMeasureTime))
                        {

                            // Archive mode comes from the group type unless the item sets
                            // WriteAllValues explicitly.
                            bool giveAllValues = item.GroupType == GroupType.AllValues;
                            if (item.WriteAllValues != null)
                            {
                                giveAllValues = (bool)item.WriteAllValues;
                            }

                            // The value is queued for relay control before the database write and
                            // regardless of its result.
                            rcvList.Add(new RelayControllerValue(item.Id, item.Value, status));
                            // запись значения в базу
                            if (SqlCommands.AddMeasure(
                                item.Id,
                                item.Value,
                                status,
                                currentMeasureTime,
                                item.WriteOnlyLastValues,
                                isArchiveGroup: giveAllValues,
                                absChange: item.AbsChange,
                                deviceId: item.DeviceId
                                ) && status >= 0)
                            {
                                // An alarm-list entry needs three things: the database call
                                // reporting success, a status of 0 or higher, and CreateMessage
                                // set on the item.
                                if (item.CreateMessage)
                                {
                                    _alarmList.Add(
                                        item.Id,
                                        item.Value,
                                        status,
                                        currentMeasureTime,
                                        AlarmObject.Item);
                                }
                            }

                            // The cache is updated whatever the database call returned.
                            ValueCache.Instance.Set(
                                item.UniqueDeviceId,
                            item.DeviceId, device,
                            item.Id,
                            item.Address,
                            item.Value,
                            status,
                            currentMeasureTime);
                        }

                        
                        // The item now carries the time actually used for it, until the reset
                        // after the complex-signal step.
                        item.CustomTimestamp = currentMeasureTime;
                    }
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                }
            }

            if (rcvList.Count > 0)
            {
                // Relay control receives all accepted values of this read in one call.
                RelayController.Factory.ProcessValues(rcvList);
            }

            // ОБРАБОТКА КОМПЛЕКСНЫХ СИГНАЛОВ
            if (items_.Length > 0)
            {
                  // Only valid changed items take part in complex signals; this processor is
                  // passed along together with the depth and both times.
                  ComplexSignalProcessor.Check(items_.Where(i => i.Invalid == false), depth, time, this, device, monitoringTime);
            }

            // This runs for every changed item, including those skipped by gating or stopped by an
            // exception.
            foreach (ItemData item in items_)
                item.CustomTimestamp = null;
        }

        /// <summary>
        /// Проверить, можно ли принять данные встретом
        /// </summary>
        /// <param name="time">время</param>
        /// <returns></returns>
        public static bool CanAcceptTime(DateTime time)
        {
            // The limit is local time plus one day; a time exactly at the limit is still accepted,
            // and past times are always accepted.
            if (time > DateTime.Now.AddDays(1))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
