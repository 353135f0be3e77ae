/*
 * Answers, by exact string match on a device type name, whether that device may drop the serial
 * connection after a request; every listed type gives true.
 */
namespace JalvaRel.Server.DB
{
	public static class ModbusTermination
	{
		/// <summary>
		/// Может ли устройство отключать последовательное соединение после запроса
		/// </summary>
		public static bool CanTerminate(string deviceType)
		{
			switch (deviceType)
			{
				case "ADM9":
				case "TDMM3F":
				case "7X":
				case "CDM-15":
				case "CDM-30":
				case "CDM-45":
				case "CDM-6/15/30/45":
				case "GIS-DM":
				case "CDR":
				case "TIM3":
				case "TDMM4PD":
				case "TDMM4PDv2":
				case "TDMM4PDv3":
				case "PDAnalyzer":
				case "TDMM0MAIN":
				case "7X2":
				case "TDMM8OVM":
					return true;
				// Any unlisted type, and null, lands here and gives false.
				default:
					return false;
			}
		}
	}
}
