/*
 * Post-processes the registers just read from a device. It marks ignored registers invalid, leaves
 * out registers whose group is switched off by a controlling register, grades each changed value
 * against its setpoints, and stores the result. For each changed register that passes,
 * GetAlarmMessages writes the measure to the database, may raise an alarm, updates ValueCache and
 * collects the value for the relay controller. After the loop the relays are processed and the
 * still-valid changes go to the computed-signal processor, which receives this instance.
 * HasChanges is reset on each item handled, and CustomTimestamp is kept only until the computed
 * signals have run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Server.DB;
using JalvaRel.Server.Relay;

namespace JalvaRel.Server.PostProcessors
{
    public sealed class BaseItemProcessor : IRegisterPostProcessor
    {
        /// <summary>
        /// Defaults to the shared AlarmList.Current; the property below can swap in another list.
        /// </summary>
        private AlarmList _alarmList = AlarmList.Current;

        #region IRegisterPostProcessor

        public void Execute(DeviceInfo device, bool runAsync)
        {
            // In async mode the work is queued as a task and the caller does not wait for it or
            // see its errors; any exception is logged inside PostProcessorProc.
            if (runAsync)
            {
                System.Threading.Tasks.Task.Factory.StartNew(PostProcessorProc, device);
                return;
            }
            PostProcessorProc(device);
        }

        private void PostProcessorProc(object state)
        {
            try
            {
                // A state that is not a DeviceInfo is ignored without logging.
                var device = state as DeviceInfo;
                if (device != null)
                {
                    // определяем недостоверные теги
                    FindInvalidRegisters(device);

                    // определяем теги аварийной сигнализации
                    GetAlarmMessages(GetActiveRegistersByGroupSettings(device), device.Setpoints, device.Savetime, 0, device.MonitorTime, device.Type);

                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }
        #endregion

        private static IEnumerable<ItemData> GetActiveRegistersByGroupSettings(DeviceInfo device)
        {
            try
            {
                // With no group rules every register stays active.
                if (device.GroupActivity.Count == 0)
                {
                    return device.Registers;
                }

                List<KeyValuePair<uint, uint>> bannedGroups = new List<KeyValuePair<uint, uint>>();
                foreach (var i in device.GroupActivity)
                {
                    try
                    {
                        // этот регистр был прочитан
                        var lst = device.Registers.FirstOrDefault(r => r.HasChanges && r.Address == i.RegisterValue.Address);
                        // A rule applies only when its controlling register was read in this pass
                        // (HasChanges); otherwise its group stays active.
                        if (lst != null)
                        {
                            // NotEqual bans the group when the register equals the value; any
                            // other type bans it when they differ. Example: with an equality rule
                            // on address 10, value 1, group 3, a reading of 0 bans group 3.
                            if (i.RegisterValue.Type == GroupActivityType.NotEqual)
                            {
                                if (Convert.ToUInt16(lst.Value) == i.RegisterValue.Value)
                                {
                                    bannedGroups.Add(new KeyValuePair<uint, uint>((uint)i.RegisterValue.Address, i.GroupId));
                                }
                            }
                            else
                            {
                                if (Convert.ToUInt16(lst.Value) != i.RegisterValue.Value)
                                {
                                    bannedGroups.Add(new KeyValuePair<uint, uint>((uint)i.RegisterValue.Address, i.GroupId));
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Keeps a register if its address is a controlling address of any banned rule or
                // its group is not banned. In the example, address 10 stays but the other group 3
                // registers are dropped.
                if (bannedGroups.Count > 0)
                {
                    return device.Registers.Where(r => (bannedGroups.Select(g => g.Key).Contains(r.Address) ||
                       (!bannedGroups.Select(g => g.Value).Contains(r.GroupId))));
                }
                return device.Registers;
            }
            catch
            {
                // On any error the filter is skipped and all registers are processed.
                return device.Registers;
            }
        }

        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write(string.Format("Tag processor error: {0}", exc.Message), ServerLogType.DataRead, ServerLogGroup.Error);
        }

        public static void FindInvalidRegisters(DeviceInfo device)
        {
            try
            {
                // Joins the ignore list with the registers by address and flags the matches
                // Invalid. GetAlarmMessages later gives them state -2 and keeps them away from the
                // computed signals.
                foreach (var ign in DeviceConditionPostProcessor.GetIgnoreList(device).Join(device.Registers, a => a, b => b.Address, (a, b) => new { a, b }))
                {
                    ign.b.Invalid = true;
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Returns a value by register address, first from the values just read and then from the
        /// database, or null if neither has it or a lookup fails.
        /// </summary>
        private static double? GetValueByAddr(IEnumerable<ItemData> items, int addr, IEnumerable<ItemData> additionlalSet)
        {
            try
            {
                if (items != null)
                {
                    IEnumerable<ItemData> set = null;
                    if (additionlalSet == null)
                    {
                        set = items;
                    }
                    else
                    {
                        // Union lets the extra set supply addresses that are not among the current
                        // changes.
                        set = items.Union(additionlalSet);
                    }
                    // сначала в массиве последних значений
                    var val = set.FirstOrDefault(i => i.Address == addr);
                    if (val != null) { return val.Value; }

                    // если нет в последних значениях, то в базе
                    var item = set.FirstOrDefault();
                    if (item != null)
                    {
                        string error;
                        var cv = SqlCommands.GetLastValue((int)item.UniqueDeviceId, addr, out error);
                        if (cv != null)
                        {
                            return cv.Value;
                        }
                    }
                }
                return null;
            }
            catch { return null; }
        }

        private static bool GetBit(int number, ushort value)
        {
            bool ret = true;
            // Reads bit number of value. Example: value 5 is 101 in binary, so bit 2 gives true
            // and bit 1 gives false.
            if (number >= 0 && number < 16)
            {
                BitArray ba = new BitArray(BitConverter.GetBytes(value));
                return ba[number];
            }
            // A bit number outside 0 to 15 counts as set, so it does not disable the setpoint.
            return ret;
        }


        public AlarmList AlarmList { get { return _alarmList; } set { _alarmList = value; } }

        /// <summary>
        /// Формирует сообщения аварийной сигнализации
        /// </summary>
        public void GetAlarmMessages(IEnumerable<ItemData> data, IEnumerable<Setpoint> alarms, 
            DateTime time, Int32 depth, DateTime monitoringTime, String deviceType, IEnumerable<ItemData> additionlalSet = null)
        {
            var currTime = time;

            // Only changed registers are graded, and the array is reused below for value lookups
            // and the computed signals.
            var changes = data.Where(i => i.HasChanges).ToArray();
            List<RelayControllerValue> rcValues = new List<RelayControllerValue>();

            foreach (var item in changes)
            {
                try
                {
                    // Reset first, so the item counts as handled even if the steps below throw.
                    item.HasChanges = false;
                    // The state scale: -2 invalid, -1 no setpoint applied, 0 normal, 1 warning, 2
                    // alarm.
                    int state = item.Invalid ? -2 : -1;

                    bool pass = true;

                    if (state > -2)
                    {
                        // All setpoints of this item; an empty set leaves the state at -1.
                        var ss = alarms.Where(a => a.ItemId == item.Id);

                        // если уставка действует только в зависимости от уставки в другом канале
                        var useSp = ss.FirstOrDefault(s => s.UseSetpointAddr != null && s.UseSetpointValue != null);

                        // When the value of the dependency register cannot be found, pass stays
                        // true and the setpoints are still applied.
                        if (useSp != null)
                        {
                            var useSpVal = GetValueByAddr(changes, useSp.UseSetpointAddr.Value, additionlalSet);
                            if (useSpVal != null)
                            {
                                // A mismatch sets pass to false, and the item is then neither
                                // graded, stored nor cached.
                                pass = Convert.ToInt32(useSpVal.Value) == useSp.UseSetpointValue.Value;
                            }
                        }

                        if (pass)
                        {
                            foreach (var s in ss)
                            {
                                // The first setpoint moves the state from -1 to 0, even if that
                                // setpoint is later skipped.
                                if (state == -1) { state = 0; }

                                // IsAddress means the limit is read from another register instead
                                // of the setpoint's own Value; a limit that cannot be found skips
                                // the setpoint.
                                var val = s.IsAddress ? GetValueByAddr(changes, (int)s.Value, additionlalSet) : s.Value;

                                if (val != null)
                                {
                                    bool activ = true;

                                    // The setpoint is on when its activity register is positive; a
                                    // value of 0 or less turns it off, and an activity register
                                    // that cannot be found leaves it on.
                                    if (s.Activity != null)
                                    {
                                        activ = false;
                                        var avt = GetValueByAddr(changes, s.Activity.Value, additionlalSet);
                                        if (avt != null)
                                        {
                                            if (avt > 0)
                                            {
                                                activ = true;
                                                if (s.ActivityAll != null)
                                                {
                                                    // When both ActivityAll and ActivityAllBit are set,
                                                    // the chosen bit of that register decides alone, as
                                                    // long as the register can be found.
                                                    if (s.ActivityAllBit != null)
                                                    {
                                                        var avtb = GetValueByAddr(changes, s.ActivityAll.Value, additionlalSet);
                                                        if (avtb != null)
                                                        {
                                                            activ = GetBit(s.ActivityAllBit.Value, Convert.ToUInt16(avtb.Value));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            activ = true;
                                        }
                                    }

                                    if (activ)
                                    {
                                        // LESS trips when the value falls below the limit, any
                                        // other mode when it rises above it. Example: a limit of
                                        // 50 with LESS trips at 40 but not at 60.
                                        if (s.Mode == AlarmMode.LESS ? item.Value < val : item.Value > val)
                                        {
                                            if (s.Type == AlarmType.WARNING)
                                            {
                                                // A warning raises 0 to 1. It cannot lower an alarm,
                                                // because an alarm ends the loop.
                                                if (state < 2) { state = 1; }
                                            }
                                            else
                                            {
                                                // The first alarm ends the check, so later setpoints
                                                // of the item are not evaluated.
                                                state = 2;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // игнорирование параметров, по зависимости по другому каналу
                    if (pass)
                    {
                        // для варианта полной выгрузки архива, будет переопределено ниже
                        currTime = (item.CustomTimestamp ?? time);

                        // Monitoring registers are always stamped with monitoringTime, whatever
                        // their own or the batch time is.
                        if (item.IsMonitoring)
                        {
                            currTime = monitoringTime;
                        }

                        item.State = state;
                        // в независимости от записи в базу, уведомляем геренаторы системных сигналов (если время входит в пределы сводной таблицы)

                        if (item.Forecast || CanAcceptTime(currTime))
                        {
                            // Archive registers write every value by default, and WriteAllValues
                            // overrides this either way when set.
                            bool writeval = item.GroupType == GroupType.Archive;
                            if (item.WriteAllValues != null) { writeval = item.WriteAllValues.Value; }

                            // Relays receive the value only when its time was accepted, before and
                            // whether or not the database write succeeds.
                            rcValues.Add(new RelayControllerValue(item.Id, item.Value, state));

                            // запись в БД
                            if (SqlCommands.AddMeasure(item.Id, item.Value, state, currTime, item.WriteOnlyLastValues, writeval, item.AbsChange, item.DeviceId))
                            {
                                // An alarm message is added only after a successful write, only
                                // for a state of 0 or more, and only if the register asks for
                                // messages.
                                if (state >= 0 && item.CreateMessage)
                                {
                                    _alarmList.Add(item.Id, item.Value, state, currTime, AlarmObject.ITEM, null, null, true);
                                }
                            }
                            // The cache gets the value even when AddMeasure returns false.
                            ValueCache.Instance.Set(item.UniqueDeviceId, item.DeviceId, deviceType,  item.Id, item.Address, item.Value, state, currTime);
                        }
                        // This is stored even when the time was rejected, for the computed
                        // signals below; it is cleared after them, so it applies to this run only.
                        item.CustomTimestamp = currTime;
                    }
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                }
            }

            // обработка реле
            if(rcValues.Count > 0)
            {
                // The collected values go to the relay controller in one batch, and only when at
                // least one was accepted.
                RelayController.Factory.ProcessValues(rcValues);
            }

            #region Расчитываемые поля

            if (changes.Length > 0)
            {
                // Invalid registers are left out. The computed signals see the CustomTimestamp
                // values set in the loop, which are cleared right after.
                Server.ComplexSignals.ComplexSignalProcessor.Check(changes.Where(i=>!i.Invalid), depth, time, this, deviceType, monitoringTime);
            }

            #endregion

            foreach (var item in changes)
                item.CustomTimestamp = null;
        }

        public static bool CanAcceptTime(DateTime time)
        {
            // Rejects only times more than one day ahead of the local clock; any past time is
            // accepted.
            if(time > DateTime.Now.AddDays(1))
            {
                return false;
            }
            return true;
        }
    }
}
