/*
 * Reacts to a device's own condition registers after each read. A resolver plugin chosen by device
 * type lists the register addresses the device says cannot be read. The device's error registers
 * are turned into conditions, which are recorded in DeviceErrorService as either an error or an Ok
 * state. GetIgnoreList is static and is called by BaseItemProcessor, while Execute works per
 * instance under a lock. Both look only at registers flagged HasChanges, so they depend on running
 * before that flag is cleared.
 */
using JalvaRel.Server.DB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.IO.Core;
using JalvaRel.Server.ConditionResolvers;
using netExtensionLib.Plugin;

namespace JalvaRel.Server.PostProcessors
{
    public sealed class DeviceConditionPostProcessor : IRegisterPostProcessor
    {
        /// <summary>
        /// The lock is per instance, so only calls on the same processor object are serialized.
        /// </summary>
        private readonly object _conditionLock = new object();
        /// <summary>
        /// Resolvers are loaded once, on first use of the class, and shared by all instances.
        /// </summary>
        private static readonly ConcurrentBag<IIgnoreByRegister> conditionResolvers = Init();

        private static ConcurrentBag<IIgnoreByRegister> Init()
        {
            var bag = new ConcurrentBag<IIgnoreByRegister>();

            try
            {
                // Every plugin found in the top directory is added. The built-in resolver is added
                // only when loading throws, so finding no plugins leaves the bag empty and
                // GetIgnoreList returns no addresses.
                foreach (IIgnoreByRegister plugin in PluginLoader.Current.ActivaleAll<IIgnoreByRegister>(System.IO.SearchOption.TopDirectoryOnly))
                    bag.Add(plugin);
            }
            catch
            {
                bag.Add(new IxvanorConditionResolver());
            }
            return bag;
        }


        public static IEnumerable<UInt16> GetIgnoreList(DeviceInfo device)
        {
            try
            {
                // ConcurrentBag has no defined order, so when several resolvers support the same
                // type it is not fixed which one answers.
                var ignore = conditionResolvers.FirstOrDefault(i => i.SupportedTypes.Contains(device.Type));
                if (ignore != null)
                {
                    // The resolver's register must have changed in this read; otherwise nothing is
                    // ignored this time.
                    var v1 = device.Registers.FirstOrDefault(r => r.Address == ignore.IgnoreRegister && r.HasChanges);

                    if (v1 != null)
                    {
                        return ignore.GetIgnoreList(Convert.ToUInt16(v1.Value));
                    }

                }

                // The result is empty rather than null, so callers can join on it directly.
                return new UInt16[] { };
            }
            catch
            {
                return new UInt16[] { };
            }
        }

   

        /// <summary>
        /// Only registers changed in this read count. A value outside the UInt16 range makes
        /// Convert throw, and the method then reports false with value 0.
        /// </summary>
        public bool GetValue(IEnumerable<ItemData> data, int address, out UInt16 value)
        {
            value = 0;
            try
            {
                var v1 = data.FirstOrDefault(r => r.HasChanges && r.Address == address);
                if (v1 != null)
                {
                    value = Convert.ToUInt16(v1.Value);
                    return true;
                }
                
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// The main register comes first, with its current value when only extras changed, then
        /// extras in order; a missing extra is skipped, which shifts the positions of the rest.
        /// </summary>
        private List<UInt16> GetValues(DeviceInfo device, DeviceErrorMessageCollection message)
        {
            List<ushort> collection = new List<ushort>();

            UInt16 val;
            UInt16 extraVal;
            // The main register's changed value starts the list. If it did not change, its current
            // value is used only when at least one extra changed, and a missing main register
            // yields an empty list.
            if (GetValue(device.Registers, message.Register, out val))
            {
                collection.Add(val);
            }
            else if (message.Extra != null && message.Extra.Cast<ExtraRegister>().Any(er => GetValue(device.Registers, er.Address, out extraVal)))
            {
                var main = device.Registers.FirstOrDefault(r => r.Address == message.Register);
                if (main == null)
                {
                    return collection;
                }
                collection.Add(Convert.ToUInt16(main.Value));
            }
            if (message.Extra != null)
            {
                // Example: if the main register changed, extras A and C changed and B did not, the
                // list is [main, A, C].
                foreach (ExtraRegister er in message.Extra)
                {
                    if (GetValue(device.Registers, er.Address, out val))
                    {
                        collection.Add(val);
                        
                    }
                }
            }

            return collection;
        }
        /// <summary>
        /// Выполняет обработку данных
        /// </summary>
        /// <param name="device">Определения устройства</param>
        /// <param name="canRunAsync">Разрешить ли выполнение в отдельном потоке</param>
        public void Execute(DeviceInfo device, bool canRunAsync)
        {
            // The lock is held for the whole check, so concurrent Execute calls on this instance
            // do not interleave their messages.
            lock (this._conditionLock)
            {
                try
                {
                    // This is the error-register description for the device type; it is null when
                    // the type has none.
                    var d1 = DeviceErrorMessageProcessor.Current.GetCollection(device.Type);

                    if (d1 != null)
                    {

                        var z1 = GetValues(device, d1);

                        // With nothing to evaluate, Ok is written only if some register changed,
                        // so a silent device does not refresh its Ok state.
                        if (z1 != null && z1.Count > 0)
                        {

                            IEnumerable<DeviceCondition> conditions = d1.GetCondition(z1);
                            DeviceConditionPostProcessor.HandleDeviceConditions(device, conditions);
                        }
                        else
                        {
                            if (device.Registers.Any(r => r.HasChanges == true))
                            {
                                DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
                            }
                        }
                    }
                    else
                    {
                        // Without a description, Ok is written when any register changed or when
                        // the device has no monitoring registers at all.
                        if (device.Registers.Any(r => r.HasChanges == true) || !device.Registers.Any(r => r.IsMonitoring))
                        {
                            DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
                        }
                    }
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                }
            }
        }
        /// <summary>
        /// If any condition is in ItemOn mode, the device is marked as having errors, and all
        /// conditions (1 for on, 0 otherwise) are attached to the newest state of the returned
        /// message. With no ItemOn condition, or null conditions, Ok is reported.
        /// </summary>
        public static void HandleDeviceConditions(DeviceInfo device, IEnumerable<DeviceCondition> conditions)
        {
            try
            {
                if (conditions != null)
                {
                    if (conditions.Any(c => c.Mode == DeviceConditionMode.ItemOn))
                    {
                        var msg = DeviceErrorService.AppendMessage(
                                                device.Id,
                                                DeviceErrorServiceMessageType.GotErrors,
                                                DateTime.Now);
                        if (msg != null)
                        {
                            // The newest state by time receives the details; without a message or
                            // state, the error is recorded without them.
                            var state = msg.States.OrderBy(s => s.Time).LastOrDefault();
                            if (state != null)
                            {
                                state.UpdateConditions(conditions.Select(c => new StateCondition() { Description = c.Description, State = c.Mode == DeviceConditionMode.ItemOn ? 1 : 0 }));
                            }
                        }
                    }
                    else
                    {
                        DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
                    }
                }
                else
                {
                    DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        #region ИНФОРМАЦИОННАЯ СИСТЕМА

        /// <summary>
        /// Записываем в дебаг сообщение об ошибке в потоке постпроцессорной обработки
        /// </summary>
        /// <param name="exc">вызванное исключение</param>
        private static void OutDebugMessage(Exception exc)
        {
            // Logs the full exception text, including the stack trace, unlike the item processor's
            // shorter message.
            ServerLog.Instance.Write("DCPP: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }
        #endregion
    }
}
