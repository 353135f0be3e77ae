using System.Text;
using Modbus.Device;

namespace JalvaRel.Server.DB
{
	/// <summary>
	/// Перезагрузка устройства CDM-6/15/30/45
	/// </summary>
	class CDMV2Restart : IDeviceRestart
	{
		public const string KEY = "CDM-6/15/30/45";

		/// <summary>
		/// Тип устройства/Ключ
		/// </summary>
		public string DeviceType => KEY;

		/// <summary>
		/// Время задержки между перезагрузкой и возобновлением опроса устройства
		/// </summary>
		public int Delay => 3000;

		/// <summary>
		/// Процедура рестарта по команде, указанной в описании
		/// </summary>
		/// <param name="device">Устройство (не обязательно тип должен совпадать)</param>
		/// <param name="master">Настроенный дубликат мастера для обращения к устройству</param>
		public void Restart(DeviceInfo device, ModbusMaster master)
		{
			// Restart is a user string function carrying the ASCII command "RST;" to the device
			// address, not a register write.
			master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes("RST;"));
		}
	}
}
