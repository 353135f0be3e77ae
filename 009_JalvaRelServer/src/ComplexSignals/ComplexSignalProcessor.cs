/*
 * Computes derived signal values from the values of the items they depend on and feeds the results
 * back into alarm processing. Check loads all dependency records, groups them by target signal,
 * and for each group touched by the incoming items gathers inputs, first from the incoming batch
 * and otherwise from the last stored database value. The value is then a maximum, a sum, or the
 * result of running stored code through a cached CodeExecuter in Execute. Results become new
 * archive items passed to the item processor with increased depth, and log messages carried by
 * inputs become LOG alarms.
 */
using JalvaRel.Server.DB;
using JalvaRel.Server.PostProcessors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalvaRel.Server.ComplexSignals
{
    /// <summary>
    /// Данный класс предназначен для обработки комплексных параметров
    /// </summary>
    public static class ComplexSignalProcessor
    {
        /// <summary>
        /// Cache of compiled executers matched by their code text and shared by all callers; it is
        /// only read or extended while holding complierLock.
        /// </summary>
        private static readonly List<CodeExecuter> methods = new List<CodeExecuter>();
        private static readonly object complierLock = new object();

        public static MainMonitoringServer Context { get; set; }

        /// <summary>
        /// Returns without work when items or itemProc is null. A failure inside one group is
        /// logged and only that group is skipped; any other exception is logged and ends the call.
        /// </summary>
        public static void Check(IEnumerable<ItemData> items, int depth, DateTime time, BaseItemProcessor itemProc, string deviceType, DateTime monitoringTime)
        {
            try
            {
                string errors = null;
                List<ItemData> variables = new List<ItemData>();
                if ((items == null) || (itemProc == null))
                {
                    return;
                }

                // Dependency records are read on every call and grouped by SignalId, so each group
                // holds all inputs of one computed signal.
                var collection = SqlCommands.GetCodeRelatedItems();
                var groups = collection.GroupBy(v => v.SignalId);

                foreach(var group in groups)
                {
                    try
                    {
                        // A group is processed only if at least one of its inputs matches an
                        // incoming item by both device key and address; otherwise it is skipped.
                        bool res = false;
                        foreach (var item in group)
                        {
                            // Определяем, будет ли обрабатываться код с АРМ
                            if ((items.Any(v => v.UniqueDeviceId == item.RelatedDeviceKey)) && (items.Where(v => v.UniqueDeviceId == item.RelatedDeviceKey).Any(v => v.Address == item.RelatedItemAddress)))
                            {
                                res = true;
                            }
                        }
                        
                        if(!res)
                        {
                            continue;
                        }

                        // Получаем весь список терминалов и адресов, от которых зависит обработка кода
                        var info = group.FirstOrDefault();
                        // The group's first record supplies the target signal's identity, device,
                        // message flag and the id used to load its code.
                        if (info == null)
                        {
                            continue;
                        }

                        // Загружаем код, необходимый для обработки
                        // Код для всех параметров предполагается одинаковый
                        var codePattern = SqlCommands.GetCodePatterns(info.IdComplexSignal).FirstOrDefault();
                        // Without a stored code pattern for the signal, the group is skipped.
                        if (codePattern == null)
                        {
                            continue;
                        }

                        // В случае, если в выборке присутствуют прогнозные значения, помечаем такое значение
                        bool forecast = false;

                        // Загружаем значения,от которых зависит обработка кода
                        List<DynamicVariable> variablesList = new List<DynamicVariable>();
                        foreach (var item in group)
                        {
                            // Each input record becomes a variable carrying the record's Name and
                            // the record itself as Source.
                            DynamicVariable v = new DynamicVariable
                            {
                                Name = item.Name,
                                Source = item
                            };
                            variablesList.Add(v);

                            // Получаем значения из АРМ (последний полученные значения)
                            var local = items.FirstOrDefault(item1 => (item1.UniqueDeviceId == item.RelatedDeviceKey) && (item1.Address == item.RelatedItemAddress) && item1.CanUseValueInFunction);

                            // Получаем значения из базы данных
                            if (local == null)
                            {
                                // When the batch holds no usable value (same device and address
                                // with CanUseValueInFunction set), the last stored value is read
                                // from the database and tagged with the dependency's device and
                                // address; it may still be null.
                                v.Value = SqlCommands.GetLastValue(item.RelatedDeviceKey, item.RelatedItemAddress, out errors);
                                if (v.Value != null)
                                {
                                    v.Value.Device = (int)item.RelatedDeviceKey;
                                    v.Value.Address = (int)item.RelatedItemAddress;
                                }
                            }
                            else
                            {
                                // Получаем значения из АРМ
                                if (local.Forecast)
                                {
                                    // A single forecast input marks the computed value as a
                                    // forecast.
                                    forecast = true;
                                }

                                // A batch value is stamped with its own CustomTimestamp when
                                // present, otherwise with the time passed to Check.
                                v.Value = new ComplexValue
                                {
                                    Time = local.CustomTimestamp != null ? local.CustomTimestamp.GetValueOrDefault() : time,
                                    State = local.State,
                                    Value = local.Value,
                                    Device = (int)item.RelatedDeviceKey,
                                    Address = (int)item.RelatedItemAddress,
                                    ChangeTime = ValueCache.Instance.GetChangeTime(local.UniqueDeviceId, local.Id)
                                };
                            }
                        }

                        // Проверяем параметры функции сигналом -1, т.е. если параметр отсутствует, формируем специальное значение
                        if (ServerVariables.Factory.FunctionReplaceUndefinedNan)
                        {
                            // With the factory setting on, each missing input is filled with a NaN
                            // value of state -1 stamped with the current time, so the group can
                            // still be computed; with it off, any missing input makes the group
                            // skip below.
                            for (int i = 0; i < variablesList.Count; i++)
                            {
                                if (variablesList[i].Value == null)
                                {
                                    variablesList[i].Value = new ComplexValue { Time = time,  State = -1, Value = double.NaN, Device = (int)variablesList[i].Source.RelatedDeviceKey, Address = variablesList[i].Source.RelatedItemAddress, ChangeTime = time };
                                }
                            }
                        }

                        if (variablesList.Count > 0)
                        {
                            // Проверяем, все ли параметры получены
                            if (variablesList.Any(p => p.Value == null))
                            {
                                continue;
                            }

                            // Если присутствует вызов функции максимума действительных значений
                            double? result = null;
                            // The code text is only searched for these two names: with
                            // GetMaxVariableValue, inputs 3, 7 and 5 give 7; with
                            // GetSumVariableValue they give 15. In both cases the code is not
                            // compiled or run, and any exception yields no result.
                            if (codePattern.Code.Contains("GetMaxVariableValue"))
                            {
                                try
                                {
                                    // Выбираем только действительные значения
                                    result = variablesList.Where(p => p.Value != null).Max(p => p.Value.Value);
                                }
                                catch
                                {
                                    result = null;
                                }
                            }
                            else if (codePattern.Code.Contains("GetSumVariableValue"))
                            {
                                try
                                {
                                    // Выбираем только действительные значения
                                    result = variablesList.Where(p => p.Value != null).Sum(p => p.Value.Value);
                                }
                                catch
                                {
                                    result = null;
                                }
                            }
                            else
                            {
                                // Рассчитываем значение кода
                                result = Execute(variablesList, codePattern.Code);
                            }

                            // A null result, from a failed compile, a thrown error, or a NaN or
                            // infinite value in Execute, produces no item and no log processing.
                            if (result != null)
                            {
                                // Если значение рассчитано, то формируем значение для дочернего параметра
                                ItemData cvariable = new ItemData
                                {
                                    Forecast = forecast, // Устанавливаем признак прогнозного значения
                                    DeviceId = info.DeviceId,
                                    CreateMessage = info.CreateMessage,
                                    Id = info.SignalId,
                                    Address = (ushort)info.SignalAddress,
                                    GroupType = GroupType.Archive,
                                    WriteAllValues = false,
                                    Faulted = false,
                                    UniqueDeviceId = info.ParentDeviceUniqueKey,
                                    CustomTimestamp = variablesList.Select(p => p.Value.Time).Max(), // Метка времени расчитанного значения определяется по последней метке времени терминала от которого зависит значение
                                    HasChanges = true,
                                    Value = (float)result.Value
                                };

                                // The new item belongs to the archive group, uses the first
                                // record's signal id, address and parent device key, carries the
                                // latest input timestamp and the result narrowed to float, and has
                                // HasChanges set.
                                variables.Add(cvariable);

                                // Обработка логических сообщений полученных от терминалов вычисления поканального телеуправления
                                ProcessLogMessages(variablesList, info);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        OutDebugMessage(exc);
                    }
                }

                // Рекурсивная проверка не более 100 разменений друг от друга параметров
                if (variables.Count > 0 && depth < 100)
                {
                    // Computed items are passed, with setpoints loaded for them, to the item
                    // processor along with the original batch; depth is incremented first, so a
                    // call with depth 99 forwards 100, and this guard then stops Check from
                    // forwarding further.
                    itemProc.GetAlarmMessages(variables, SqlCommands.GetSetpoints(variables), time, ++depth, monitoringTime, deviceType, items?.ToArray());
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Служебный метод для вывода в лог данных о вычислении единичного комплексного параметра
        /// </summary>
        /// <param name="depth"></param>
        /// <param name="code"></param>
        /// <param name="parameters"></param>
        /// <param name="result"></param>
        private static void OutResultInfo(int depth, CodePattern code, List<DynamicVariable> parameters, double? result)
        {
            ServerLog.Instance.Write(string.Format("\nGOT {0} (DEPTH={2}) AS A RESULT OF \n{1}\nWITH {3};\n",
                                                    result.Value, 
                                                    "{" + code.Code + "}", 
                                                    depth, 
                                                    string.Join(",", parameters.Select(p => string.Format("{0}={1}", p.Name, p.Value)))), 
                        ServerLogType.Functions,
                                                    ServerLogGroup.Message);
        }


        /// <summary>
        /// Обработка логических сообщений от логического представителя
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="item"></param>
        private static void ProcessLogMessages(IEnumerable<DynamicVariable> variables, CodeRelatedItem item)
        {
            try
            {
                // Получаем список поступивших логических сообщений
                IEnumerable<Logmessage> logs = variables.Where(v => (v.Value != null) && (v.Value.Logmessages != null)).SelectMany(v => v.Value.Logmessages);
                // Log messages are collected from every input that carries them; with none, no
                // alarm is touched.
                if (!logs.Any())
                {
                    return;
                }

                // Получаем максимальный код состояния
                int maxState = Math.Min(Math.Max(logs.Max(s => s.State), 0), 2);

                // Добавляем новое сообщение
                AlarmMessage alarm = AlarmList.Log.Add(item.SignalId, 0, maxState, logs.Max(m => m.Time), AlarmObject.LOG, null, null, true);
                // The LOG alarm is added for the target signal with the latest message time; a
                // null return ends processing.
                if (alarm == null)
                {
                    return;
                }

                // Получаем последнее состояние
                if (maxState == (int)OpcQuality.Good)
                {
                    // A good state (0) records the alarm only, with no conditions attached.
                    return;
                }

                // Получаем текущее состояние
                AlarmState alarmState = alarm.States.OrderByDescending(s => s.Time).FirstOrDefault();
                // Conditions go onto the alarm's most recent state by time; an alarm with no
                // states gets none.
                if (alarmState == null)
                {
                    return;
                }

                // Получаем состояние независимо от уровня
                IEnumerable<StateCondition> conditions = logs.Where(m => m.State > 0 && !string.IsNullOrEmpty(m.Message)).OrderBy(c => c.State).Select(c => new StateCondition { Caller = c.Caller, State = maxState, Description = c.Message });
                // Only messages with a positive state and text become conditions, ordered by their
                // own state but each given the clamped maximum state.
                if (!conditions.Any())
                {
                    return;

                }

                alarmState.UpdateConditions(conditions);
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        

        /// <summary>
        /// Быполняем функцию
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public static double? Execute(IEnumerable<DynamicVariable> variables, string code)
        {
            CodeExecuter executer = null;

            // Lookup and creation happen under the lock, so two threads cannot compile the same
            // code twice; a compile failure returns null without caching, so that code is compiled
            // again on the next call.
            lock (complierLock)
            {
                executer = methods.FirstOrDefault(m => string.Equals(m.Code, code));
                if (executer == null)
                {
                    try
                    {
                        executer = new CodeExecuter(variables, code);
                        methods.Add(executer);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            try
            {
                // Running happens outside the lock; NaN or infinite results and any thrown
                // exception, which is logged, all become null.
                double result = executer.Execute(variables);
                if (double.IsNaN(result) || double.IsInfinity(result))
                {
                    return null;
                }

                return result;
            }
            catch(Exception exc)
            {
                OutDebugMessage(exc);
                return null;
            }
        }

        /// <summary>
        /// Error entries go to the Functions log with an SCPP prefix before the exception message.
        /// </summary>
        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write("SCPP: " + exc.Message, ServerLogType.Functions, ServerLogGroup.Error);
        }
    }
}
