using System.Collections.Generic;
using JalvaRel.Data;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public interface IPdExpertResultProvider
	{
		/// <summary>
		/// The overloads take force120Shift and useFilters in different orders; both are bool, so
		/// swapped arguments still compile.
		/// </summary>
		IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, IEnumerable<IComplexPulse> filtered, long deviceId, int channel, bool useFilters, out PdExpertResult result, bool force120Shift);

		IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, long deviceId, ProcessingMode mode, out PdExpertResult result,bool force120Shift, bool useFilters);

		PdExpertSettings GetSettings(long deviceId);
	}
}
