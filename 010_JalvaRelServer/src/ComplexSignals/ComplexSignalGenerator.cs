/*
 * Computes complex signals from polled item values. Check reads every code-related row from the
 * database, groups the rows by target signal, and handles only signals that have an input in the
 * current batch. For those it gathers input values, using fresh values or the last stored ones,
 * and then evaluates a maximum, a sum or compiled code through Execute. It collects the outcomes
 * as new ItemData. Execute keeps a shared, lock-guarded cache of CodeExecuter objects keyed by
 * code text, so each distinct code is compiled once. Results go back to the item processor with an
 * incremented depth, and log messages from the inputs become alarm entries.
 */
using System;
using JalvaRel.Server.DB;
using JalvaRel.Server.PostProcessors;
using JalvaRel.Data;

namespace JalvaRel.Server.ComplexSignals
{
    using System.Collections.Generic;
    using System.Linq;
    


    /// <summary>Процессор сложных сигналов</summary>
    public static class ComplexSignalProcessor
    {
        #region Fields

        /// <summary>Используемые методы</summary> 
        private static readonly List<CodeExecuter> methods = new List<CodeExecuter>();

        /// <summary>Объект блокировки компиляции</summary>
        private static readonly object complierLock = new object();
        #endregion

        #region Help methods

        /// <summary>Сообщение об исключении</summary>
        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write($"SCPP: {exc.Message}", ServerLogType.Functions, ServerLogGroup.Error);
        }

        #endregion

        #region Functions

        /// <summary>Обработчик сложных сигналов</summary>
        /// <param name="items">Данные</param>
        /// <param name="depth">Вложенность</param>
        /// <param name="time">Время опроса</param>
        public static void Check(IEnumerable<ItemData> items, int depth, DateTime time, BaseItemProcessor itemProc, DeviceInfo device, DateTime monitoringTime)
        {
            try
            {
                string error;

                var results = new List<ItemData>();

                // Nothing is computed without incoming items or a processor to receive the
                // results.
                if (items == null || itemProc == null)
                {
                    return;
                }

                // All code-related rows are read on each call, and each row is one input variable
                // of one computed signal, so grouping by SignalId gives the full input list of
                // each signal.
                var codeItems = SqlCommands.GetCodeRelatedItems();

                var groupedItems = codeItems.GroupBy(v => v.SignalId);

                foreach (var group in groupedItems)
                {
                    // Each signal has its own try, so an error in one signal is logged and the
                    // remaining signals are still processed.
                    try
                    {
                        bool processCode = false;

                        // A signal is recomputed only if at least one of its inputs, matched by
                        // both device key and address, is among the incoming items.
                        foreach (var k in group)
                        {
                            if (items.Any(v => v.UniqueDeviceId == k.RelatedDeviceKey) && items.Where(v => v.UniqueDeviceId == k.RelatedDeviceKey).Any(v => v.Address == k.RelatedItemAddress))
                            {
                                processCode = true;
                            }
                        }

                        if (!processCode)
                        {
                            continue;
                        }

                        // The target signal's metadata and complex-signal id are taken from the
                        // first row of the group only.
                        var relatedItemInfo = group.FirstOrDefault();

                        if (relatedItemInfo != null)
                        {
                            // Only the first code pattern returned for this complex-signal id is
                            // used.
                            var code = SqlCommands.GetCodePatterns(relatedItemInfo.IdComplexSignal).FirstOrDefault();

                            if (code != null)
                            {
                                var processForecasting = false;

                                // One variable is added per row before its value is known, so a
                                // variable whose value cannot be found stays in the list with a
                                // null Value.
                                var parameters = new List<DynamicVariable>();

                                foreach (var variable in group)
                                {
                                    var parameter = new DynamicVariable { Name = variable.Name, Source = variable };

                                    parameters.Add(parameter);

                                    // An incoming item is used only when device key and address
                                    // match and CanUseValueInFunction is set; otherwise the stored
                                    // value is read.
                                    var value = items.FirstOrDefault(item => item.UniqueDeviceId == variable.RelatedDeviceKey && item.Address == variable.RelatedItemAddress && item.CanUseValueInFunction);

                                    // Если данные приняты, но сигнал не подопрошен, то используется его последнее значение из базы.
                                    if (value == null)
                                    {
                                        // The lookup error text is not used, and a null result
                                        // leaves the variable empty. A stored value is stamped
                                        // with the variable's device key and address so that the
                                        // data-block lookup below can find it.
                                        parameter.Value = DataStorageService.Current.GetLastValue(variable.RelatedDeviceKey, variable.RelatedItemAddress, out error);

                                        if (parameter.Value != null)
                                        {
                                            parameter.Value.Device = variable.RelatedDeviceKey;
                                            parameter.Value.Address = variable.RelatedItemAddress;
                                        }

                                        // Stored values skip the forecast check, so only incoming
                                        // items can mark the result as a forecast.
                                        continue;
                                    }

                                    if (value.Forecast)
                                    {
                                        processForecasting = true;
                                    }

                                    // The time is the item's own timestamp when it has one,
                                    // otherwise the poll time, and the change time comes from the
                                    // value cache by device and item id.
                                    parameter.Value = new ComplexValue
                                    {
                                        Time = value.CustomTimestamp ?? time,
                                        State = value.State,
                                        Value = value.Value,
                                        Device = variable.RelatedDeviceKey,
                                        Address = variable.RelatedItemAddress,
                                        ChangeTime = ValueCache.Instance.GetChangeTime(value.UniqueDeviceId, (uint)value.Id),
                                    };
                                }

                                // With this factory setting on, each missing value becomes NaN
                                // with state -1 and the poll time, so the code still runs. With
                                // the setting off, a single missing value makes the check below
                                // skip the whole signal for this call.
                                if (ServerVariables.Factory.FunctionReplaceUndefinedNan)
                                {
                                    for (int i = 0; i < parameters.Count; i++)
                                    {
                                        if (parameters[i].Value == null)
                                        {
                                            parameters[i].Value = new ComplexValue
                                            {
                                                Time = time,
                                                State = -1,
                                                Value = double.NaN,
                                                Device = parameters[i].Source.RelatedDeviceKey,
                                                Address = parameters[i].Source.RelatedItemAddress,
                                                ChangeTime = time
                                            };
                                        }
                                    }
                                }

                                if (parameters.Count <= 0)
                                {
                                    continue;
                                }

                                if (parameters.Any(p => p.Value == null))
                                {
                                    continue;
                                }

                                // An input whose device has cached data blocks gets those blocks,
                                // and also the matching active device when a server context is
                                // set; other inputs get neither.
                                foreach (var item in parameters)
                                {
                                    if (F73PostProcessor.DataBlockCache.TryGetValue(item.Value.Device, out IEnumerable<IDataBlock> blocks))
                                    {
                                        item.Value.LastBlocks = blocks;

                                        item.Value.DeviceReference = Context?.GetActiveDevice(d => d.UniqueId == item.Value.Device);
                                    }
                                }

                                double? result;

                                // Code that merely contains GetMaxVariableValue yields the maximum
                                // of the input values, and this check comes before the sum marker.
                                // For example, inputs 1.5 and 2 give 2 here, or 3.5 for
                                // GetSumVariableValue. Any exception gives null.
                                if (code.Code.Contains(CodeExecuter.GETMVAL))
                                {
                                    try
                                    {
                                        result = parameters.Where(p => p.Value != null).Max(p => p.Value.Value);
                                    }
                                    catch { result = null; }
                                }
                                else
                                    if (code.Code.Contains(CodeExecuter.GETSVAL))
                                {
                                    try
                                    {
                                        result = parameters.Where(p => p.Value != null).Sum(p => p.Value.Value);
                                    }
                                    catch { result = null; }
                                }
                                else
                                {
                                    // Compiled path: null on a compile failure, a runtime
                                    // exception, NaN or infinity, and in that case no item is
                                    // produced.
                                    result = Execute(parameters, code.Code);
                                }

                                if (result.HasValue)
                                {
                                    // The result becomes a function item of the target signal,
                                    // with the latest input time as its timestamp and its value
                                    // narrowed to float. It is marked as a forecast if any fresh
                                    // input was one.
                                    results.Add(new ItemData()
                                    {
                                        Forecast = processForecasting,
                                        DeviceId = relatedItemInfo.DeviceId,
                                        CreateMessage = relatedItemInfo.CreateMessage,
                                        Id = relatedItemInfo.SignalId,
                                        Address = (ushort)relatedItemInfo.SignalAddress,
                                        GroupType = GroupType.Function,
                                        WriteAllValues = false,
                                        Faulted = false,
                                        UniqueDeviceId = relatedItemInfo.ParentDeviceUniqueKey,
                                        CustomTimestamp = parameters.Select(p => p.Value.Time).Max(),
                                        HasChanges = true,
                                        Value = (float)result.Value
                                    });

                                    // Input log messages are turned into alarm entries only when a
                                    // value was produced.
                                    ProcessLogMessages(parameters, relatedItemInfo);
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        OutDebugMessage(exc);
                    }
                }

                // Results are fed back with depth one higher, which bounds chains of signals built
                // on other signals: a call at depth 0 passes 1, a call at depth 99 passes 100, and
                // a call at depth 100 forwards nothing.
                if (results.Count > 0 && depth < 100)
                {
                    // После обработки всех сложных сигналов необходимо повторить процесс, так как могла измениться 
                    // многоуровневая зависимость, так же для обработки сигналов тревоги, созданных данными сложными сигналами
                    itemProc.GetAlarmMessages(results, SqlCommands.GetSetpoints(results), time, ++depth, monitoringTime, device, items?.ToArray());
                }
            }
            catch (Exception exc)
            {
                // Failures outside the per-signal loop, such as reading the code-related rows, are
                // logged and end this call.
                OutDebugMessage(exc);
            }
        }

        #region Debug

        /// <summary>
        /// Writes the result, the depth, the code in braces and name=value pairs of the inputs as
        /// one message; result must have a value here.
        /// </summary>
        private static void OutResultInfo(int depth, CodePattern code, List<DynamicVariable> parameters, double? result)
        {
            ServerLog.Instance.Write($"\nGOT {result.Value} (DEPTH={depth}) AS A RESULT OF \n{"{"}{code.Code}{"}"}\nWITH {string.Join(",", parameters.Select(p => $"{p.Name}={p.Value}")) };\n", ServerLogType.Functions, ServerLogGroup.Message);
        }

        /// <summary>
        /// Collects log messages from the values of all inputs; the sequence is lazy and is
        /// enumerated again for each check and maximum below.
        /// </summary>
        private static void ProcessLogMessages(IEnumerable<DynamicVariable> variables, CodeRelatedItem item)
        {
            try
            {
                var list = variables.Where(v => v.Value != null && v.Value.Logmessages != null).SelectMany(v => v.Value.Logmessages);

                if (!list.Any())
                {
                    return;
                }

                // The highest message state is clamped to 0..2, so states 1 and 5 give 2, and a
                // highest state of -1 gives 0.
                int state = Math.Min(Math.Max(list.Max(s => s.State), 0), 2);

                // An alarm entry for the signal is added with the clamped state and the newest
                // message time; with state 0 nothing further is done.
                var alarm = DataStorageService.Current.AlarmListLog.Add(item.SignalId, 0, state, list.Max(m => m.Time), AlarmObject.ComplexSignal);

                if (alarm != null && state > 0)
                {
                    var currentState = alarm.States.OrderByDescending(s => s.Time).FirstOrDefault();

                    if (currentState != null)
                    {
                        // Conditions come only from messages that have a positive state and
                        // non-empty text, ordered by state. Each condition gets the clamped
                        // overall state rather than its own, and all of them go into the newest
                        // state of the alarm.
                        var conditions = list.Where(m => m.State > 0 && !string.IsNullOrEmpty(m.Message)).OrderBy(c => c.State).Select(c => new StateCondition { Caller = c.Caller, State = state, Description = c.Message });

                        if (!conditions.Any())
                        {
                            return;
                        }

                        currentState.UpdateConditions(conditions);
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        #endregion

        /// <summary>Выполнение кода</summary>
        /// <returns>Ответ</returns>
        public static double? Execute(IEnumerable<DynamicVariable> variables, string code)
        {
            // Executers are cached by exact, case-sensitive code text. The lookup and the
            // compilation both run under the lock, so concurrent callers never compile the same
            // code twice, while execution itself runs outside the lock.
            CodeExecuter executer = null;

            lock (complierLock)
            {
                executer = methods.FirstOrDefault(m => string.Equals(m.Code, code));

                if (executer == null)
                {
                    try
                    {
                        // The first caller's variables fix the compiled parameter list, so later
                        // callers with the same code must pass the same number of variables,
                        // matched in name order. A compile error returns null without caching, so
                        // the same code is compiled again on the next call.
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
                var value = executer.Execute(variables);

                // NaN and infinities count as no result.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    return null;
                }

                return value;
            }
            catch (Exception exc)
            {
                // Runtime errors, including a mismatch between the values and the parameters, are
                // logged and give null.
                OutDebugMessage(exc);

                return null;
            }
        }

        #endregion

        /// <summary>Контекст подключения к базе данных</summary>
        public static MainMonitoringServer Context { get; set; }
    }

    /// <summary>Сопоставленный элемент</summary>
    public class CodeRelatedItem
    {
        /// <summary>id объекта</summary>
        public int Id { get; set; }

        /// <summary>Создание сообщений для внешней системы (1 - создавать, 0 - не создавать)</summary>
        public bool CreateMessage { get; set; }

        /// <summary>Id вычислимого сигнала</summary>
        public int IdComplexSignal { get; set; }

        /// <summary>Id вычислимого сигнала</summary>
        public long SignalId { get; set; }

        /// <summary>Адрес вычислимого сигнала</summary>
        public int SignalAddress { get; set; }

        /// <summary>Уникальный идентификатор устройства, к которому привязан сигнал</summary>
        public int RelatedDeviceKey { get; set; }

        /// <summary>Адрес сигнала, который используется в функции</summary>
        public int RelatedItemAddress { get; set; }

        /// <summary>Назнаение сигнала</summary>
        public string Name { get; set; }

        /// <summary>Уникальный ключ устройства-владельца</summary>
        public long ParentDeviceUniqueKey { get; set; }

        /// <summary>Идентификатор устройства владельца</summary>
        public long DeviceId { get; set; }
    }

    /// <summary>Код сложного сигнала</summary>
    public class CodePattern
    {
        /// <summary>Идентификатор</summary>
        public int Id { get; set; }

        /// <summary>Содержимое кода</summary>
        public string Code { get; set; }
    }

    /// <summary>Переменная, необходимая для вычислений</summary>
    public class DynamicVariable
    {
        /// <summary>Имя переменной</summary>
        public string Name { get; set; }

        /// <summary>Значение переменной</summary>
        public ComplexValue Value { get; set; }

        /// <summary>
        /// The row this variable came from; its device key and address fill in NaN placeholders.
        /// </summary>
        public CodeRelatedItem Source { get; set; }
    }

    /// <summary>
    /// Log entry carried by an input value: its State feeds the alarm state, clamped to 0..2, and
    /// its Caller and Message become alarm conditions.
    /// </summary>
    internal sealed class Logmessage
    {
        public Logmessage(string message, string caller, int state, DateTime time)
        {
            Message = message;
            State = state;
            Caller = caller;
            Time = time;
        }

        public int State { get; private set; }

        public string Caller { get; private set; }

        public string Message { get; private set; }

        public DateTime Time { get; private set; }
    }
}
