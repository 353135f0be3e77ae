using System.Collections.Concurrent;
using System.Collections.Generic;
using Modbus.Device;

namespace JalvaRel.Server.DB
{
	/// <summary>
	/// Информация о состоянии устройства, опрошенного устройством главным
	/// </summary>
	class SlaveInfo
	{
		/// <summary>
		/// Адрес устройства
		/// </summary>
		public byte SlaveAddress { get; set; }
		/// <summary>
		/// Состояние опроса устройства
		/// </summary>
		public SlaveStatus Status { get; set; } = SlaveStatus.Unknown;
		/// <summary>
		/// Время обновления состояния
		/// </summary>
		public System.DateTime StatusTime { get; set; }
	}

	/// <summary>
	/// Управление опросом подготовок (главное устройство и подчинённые через RS-485).
	/// </summary>
	internal static class GroupMasterManager
	{
		/// <summary>
		/// Only device types registered here are treated as group masters by IsGroupMaster and
		/// GetGroupStatus.
		/// </summary>
		static GroupMasterManager()
		{
			Masters = new ConcurrentDictionary<string, IGroupMaster>();
			Masters.TryAdd(TDMM0GroupMaster.KEY, new TDMM0GroupMaster());
		}

		/// <summary>
		/// Загруженные плагины мастеров для обработки групповых подготовок
		/// </summary>
		public static ConcurrentDictionary<string, IGroupMaster> Masters { get; }

		/// <summary>
		/// Запрашивает у заданного устройства состояния его подчинённых устройств.
		/// Адреса и состояния возвращаются в словаре.
		/// </summary>
		public static Dictionary<byte, SlaveInfo> GetGroupStatus(string deviceType, ModbusMaster master, byte mainAddress)
		{
			// Returns null both for unknown types and for a failed status read, so callers cannot
			// tell the two apart.
			Dictionary<byte, SlaveInfo> groupStatus;
			if (Masters.TryGetValue(deviceType, out IGroupMaster groupMaster))
			{
				try
				{
					groupStatus = groupMaster.GetStatus(master, mainAddress);
				}
				catch
				{
					groupStatus = null;
				}
			}
			else
			{
				return null;
			}
			return groupStatus;
		}

		/// <summary>
		/// Проверяет, что устройству нужно пропустить опрос, так как в группе уже есть устройство,
		/// занятое опросом.
		/// </summary>
		public static bool SkipNeeded(DeviceInfo sourceDevice, ModbusMaster master)
		{
			try
			{
				if (sourceDevice.GroupMasterLink == null)
				{
					return false;
				}
				Dictionary<byte, SlaveInfo> status = GetGroupStatus(sourceDevice.GroupMasterLink.Type, master,
					sourceDevice.GroupMasterLink.Address);
				if (status == null)
				{
					return false;
				}
				// A device absent from the master's list is polled normally; only an explicit Busy
				// status causes a skip.
				if (status.TryGetValue(sourceDevice.Address, out SlaveInfo slaveInfo) &&
					slaveInfo.Status == SlaveStatus.Busy)
				{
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
		/// Проверяет, что тип устройства ведущий и за ним есть плагин
		/// </summary>
		public static bool IsGroupMaster(string deviceType)
		{
			return Masters.ContainsKey(deviceType);
		}
	}


	/// <summary>
	/// Плагин для ведущего устройства группы ТДМ-М0
	/// </summary>
	class TDMM0GroupMaster : IGroupMaster
	{
		public const string KEY = "TDMM0MAIN";

		/// <summary>
		/// К какому типу устройства привязан плагин
		/// </summary>
		public string DeviceType => KEY;

		/// <summary>
		/// Запрашивает статус подчинённых устройств у мастера
		/// </summary>
		public Dictionary<byte, SlaveInfo> GetStatus(ModbusMaster master, byte mainAddress)
		{
			const int devicesCount = 5;
			const int bytesPerDevice = 3;
			const int needBytes = devicesCount * bytesPerDevice;
			// 45 registers are read though only the first 15 (5 devices × 3 registers) are parsed.
			const int registersCount = 45;
			const ushort firstRegister = 50;
			const byte slaveIDOffset = 0;
			const byte statusOffset = 2;
			const byte busyFlag = 2;
			Dictionary<byte, SlaveInfo> ret = new Dictionary<byte, SlaveInfo>();
			ushort[] status = master.ReadHoldingRegisters(mainAddress, firstRegister, registersCount);
			// Each device takes 3 registers: id at offset 0, status at offset 2; e.g. the third
			// device uses registers 6 and 8.
			for (int i = 0; i < needBytes; i += bytesPerDevice)
			{
				// Only the low byte of the id register is used as the slave address.
				byte slaveId = (byte)status[i + slaveIDOffset];
				ushort devStatus = status[i + statusOffset];
				// If an id repeats, the first entry wins; SlaveAddress and StatusTime stay at
				// defaults.
				if (!ret.ContainsKey(slaveId))
				{
					ret.Add(slaveId, new SlaveInfo
					{
						Status = devStatus == busyFlag ? SlaveStatus.Busy : SlaveStatus.Ready,
					});
				}
			}
			return ret;
		}
	}

}
