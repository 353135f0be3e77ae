/*
 * Holds the per-sensor location results computed for one channel of one device. Results and
 * DeviceKey are fixed when the object is built, while Channel can still be changed afterwards.
 */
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
	/// Пакет результтов для одного канала
	/// </summary>
	public sealed class AutoLocationModuleResultSet
	{
		public AutoLocationModuleResultSet(IEnumerable<AutoLocationModuleResult> results, uint devicekey, uint channel)
		{
			Results = results;
			DeviceKey = devicekey;
			Channel = channel;
		}

		/// <summary>
		/// The sequence is kept as passed in, so a lazily evaluated sequence is run again on every
		/// read.
		/// </summary>
		public IEnumerable<AutoLocationModuleResult> Results
		{
			get;
			private set;
		}

		public uint DeviceKey
		{
			get;
			private set;
		}

		public uint Channel
		{
			get; set;
		}
	}
}
