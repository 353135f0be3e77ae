using System.Collections.Generic;
using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;
using JalvaRel.Server.DB;
using JalvaRel.Server.Properties;

namespace JalvaRel.Server.Location
{
	/// <summary>
	/// Результат обработки одного датчика
	/// </summary>
	public sealed class AutoLocationModuleResult
	{
		/// <summary>
		/// Основной результат?
		/// </summary>
		public bool IsMain
		{
			get;
			set;
		}
		/// <summary>
		/// Источник (для которого были выполнены расчеты)
		/// </summary>
		public DevId Source
		{
			get;
			set;
		}
		/// <summary>
		/// Цель (для которой были выполнены расчеты)
		/// </summary>
		public DevId Target
		{
			get;
			set;
		}
		/// <summary>
		/// Все датчики, участвующие в расчетах
		/// </summary>
		/// <returns></returns>
		public IEnumerable<DevId> Sensors()
		{
			// Only the two ends of one pair are yielded: Source first, then Target, never more
			// than two.
			yield return Source;
			yield return Target;
		}

		public double Distance { get; set; }

		public SourcePulseData SourceData {get; set;}
		public SourcePulseData TargetData { get; set; }

		/// <summary>
		/// Matches by IsEquals rather than reference; if id is both Source and Target, SourceData
		/// wins. Returns null for any other sensor.
		/// </summary>
		public SourcePulseData GetData(DevId id)
		{
			if (id.IsEquals(Source))
				return SourceData;
			if (id.IsEquals(Target))
				return TargetData;
			return null;
		}

		/// <summary>
		/// Amp and Power are shown next to sensor names in dBm and µW units by ArrParamsToName.
		/// </summary>
		public class SourcePulseData
		{
			public SourcePulseData(double amp, double power)
			{
				Amp = amp;
				Power = power;
			}
			public double Amp { get; set; }

			public double Power { get; set; }
		}
	}
}
