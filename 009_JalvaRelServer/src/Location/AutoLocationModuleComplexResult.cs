using System;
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
	/// Результат обработки работы модуля
	/// </summary>
	public sealed class AutoLocationModuleComplexResult
	{
		/// <summary>
		/// Собственно данные
		/// </summary>
		public List<AutoLocationModuleResultSet> Data
		{
			// Setters accept null; callers that replace the lists must keep them non-null because
			// Process adds to them directly.
			get { return _data; }
			set { _data = value; }
		}

		/// <summary>
		/// Имена всех датчиков, участвовавших в расчетах
		/// </summary>
		public List<Tuple<DevId, string>> Names
		{
			get { return _names; }
			set { _names = value; }
		}

		private List<AutoLocationModuleResultSet> _data = new List<AutoLocationModuleResultSet>();
		private List<Tuple<DevId, string>> _names = new List<Tuple<DevId, string>>();
	}
}
