/*
 * Turns changed device registers into condition reports. Execute looks up the message collection
 * for the device type, gathers register values through GetValues and GetValue, maps them to
 * conditions, and hands them to HandleDeviceConditions. HandleDeviceConditions appends an error or
 * Ok message to DeviceErrorService and updates the newest alarm state. A static bag of resolvers,
 * loaded once from plugins, serves GetIgnoreList, which reads the changed value of a resolver's
 * ignore register. Exceptions are caught and written to the server log rather than thrown, and
 * each instance runs Execute calls one at a time under its lock.
 */
using JalvaRel.Data;
using JalvaRel.IO.Core;
using JalvaRel.Server.ConditionResolvers;
using JalvaRel.Server.DB;
using netExtensionLib.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaRel.Server.PostProcessors
{
	public sealed class DeviceConditionPostProcessor : IRegisterPostProcessor
	{
		private readonly object _conditionLock = new object();

		/// <summary>
		/// Built once, when the type is first used, and shared by every instance and by the static
		/// GetIgnoreList.
		/// </summary>
		private static readonly ConcurrentBag<IIgnoreByRegister> conditionResolvers = DeviceConditionPostProcessor.Init();

		/// <summary>
		/// If plugin loading throws, the bag holds only the built-in IxvanorConditionResolver, so some
		/// resolver is always present.
		/// </summary>
		private static ConcurrentBag<IIgnoreByRegister> Init()
		{
			ConcurrentBag<IIgnoreByRegister> result = new ConcurrentBag<IIgnoreByRegister>();
			try
			{
				foreach (IIgnoreByRegister current in PluginLoader.Current.ActivaleAll<IIgnoreByRegister>(SearchOption.TopDirectoryOnly))
				{
					result.Add(current);
				}
			}
			catch
			{
				result.Add(new IxvanorConditionResolver());
			}
			return result;
		}

		public static IEnumerable<ushort> GetIgnoreList(DeviceInfo device)
		{
			ushort[] result;
			try
			{
				// The first resolver whose SupportedTypes contains the device type is used; a
				// ConcurrentBag does not keep insertion order, so if several match, the one picked
				// is not fixed.
				IIgnoreByRegister ignore = (from i in DeviceConditionPostProcessor.conditionResolvers
				where i.SupportedTypes.Contains(device.Type)
				select i).FirstOrDefault<IIgnoreByRegister>();


				if (ignore != null)
				{
					// Only a changed ignore register counts; if it is unchanged or absent, the
					// result is an empty array.
					ItemData ignoreRegister = (from r in device.Registers
					where r.Address == ignore.IgnoreRegister && r.HasChanges
					select r).FirstOrDefault<ItemData>();


					if (ignoreRegister != null)
					{
						// A value that does not fit a ushort throws in Convert.ToUInt16, and the
						// catch below turns that into an empty array.
						return ignore.GetIgnoreList(Convert.ToUInt16(ignoreRegister.Value));
					}
				}
				result = new ushort[0];
			}
			catch
			{
				result = new ushort[0];
			}
			return result;
		}

		public bool GetValue(IEnumerable<ItemData> data, int address, out ushort value)
		{
			value = 0;
			try
			{
				// The first changed register with a matching address wins; a register that has not
				// changed is treated as having no value.
				ItemData item = (from r in data
				where r.HasChanges && (long)((ulong)r.Address) == (long)address
				select r).FirstOrDefault<ItemData>();


				if (item != null)
				{
					// A value outside 0..65535 (e.g. 70000) throws here, so the method returns
					// false and value stays 0.
					value = Convert.ToUInt16(item.Value);
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The main register comes first, with its current value when only extras changed, then extra
		/// registers in their listed order; extras without a change are skipped, so the list may be
		/// shorter or empty.
		/// </summary>
		private List<ushort> GetValues(DeviceInfo device, DeviceErrorMessageCollection message)
		{
			List<ushort> result = new List<ushort>();
			ushort value;
			if (this.GetValue(device.Registers, message.Register, out value))
			{
				result.Add(value);
			}
			else if (message.Extra != null && message.Extra.Any((ExtraRegister b) => this.GetValue(device.Registers, b.Address, out ushort extra)))
			{
				// Only extras changed: the main register keeps its place with its current value.
				ItemData main = device.Registers.FirstOrDefault((ItemData r) => (long)((ulong)r.Address) == (long)message.Register);
				// If the main register is absent, the list stays empty even though extras changed,
				// so Execute treats it as having no values.
				if (main == null)
				{
					return result;
				}
				result.Add(Convert.ToUInt16(main.Value));
			}
			if (message.Extra != null)
			{
				foreach (ExtraRegister b in message.Extra)
				{
					if (this.GetValue(device.Registers, b.Address, out value))
					{
						result.Add(value);
					}
				}
			}
			return result;
		}

		public void Execute(DeviceInfo device, bool canRunAsync)
		{
			lock (this._conditionLock)
			{
				try
				{
					DeviceErrorMessageCollection message = DeviceErrorMessageProcessor.Current.GetCollection(device.Type);
					if (message != null)
					{
						List<ushort> values = this.GetValues(device, message);
						// An empty list means no relevant register changed, so the method falls
						// through to the generic change check below.
						if (values != null && values.Count > 0)
						{
							IEnumerable<DeviceCondition> conditions = message.GetCondition(values);
							HandleDeviceConditions(device, conditions);
							return;
						}
						// Registers outside the collection changed, so Ok is reported; if nothing
						// changed at all, nothing is appended.
						if (device.Registers.Any((ItemData r) => r.HasChanges))
						{
							DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
							return;
						}
					}
					else if (device.Registers.Any((ItemData r) => r.HasChanges) || !device.Registers.Any((ItemData r) => r.IsMonitoring))
					{
						// With no collection for this type, Ok is reported when something changed
						// or when no register is monitored.
						DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
					}
				}
				catch (Exception exc)
				{
					DeviceConditionPostProcessor.OutDebugMessage(exc);
				}
			}
		}

		public static void HandleDeviceConditions(DeviceInfo device, IEnumerable<DeviceCondition> conditions)
		{
			try
			{
				// A single error-mode condition is enough for GotErrors; a null or error-free set
				// reports Ok.
				if (conditions != null && conditions.Any((DeviceCondition c) => c.Mode == DeviceConditionMode.Error))
				{
					AlarmMessage alarm = DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.GotErrors, DateTime.Now);
					if (alarm != null)
					{
						// The alarm state with the latest Time receives the conditions.
						AlarmState state = (from s in alarm.States
						orderby s.Time
						select s).LastOrDefault<AlarmState>();


						if (state != null)
						{
							// All conditions are passed on, including non-error ones, which get
							// State 0 and error ones State 1.
							state.UpdateConditions(from c in conditions
							select new StateCondition
							{
								Description = c.Description,
								State = (c.Mode == DeviceConditionMode.Error) ? 1 : 0
							});
						}
					}
				}
				else
				{
					DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
				}
			}
			catch (Exception exc)
			{
				DeviceConditionPostProcessor.OutDebugMessage(exc);
			}
		}

		private static void OutDebugMessage(Exception exc)
		{
			ServerLog.Instance.Write("DCPP: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, null);
		}
	}
}
