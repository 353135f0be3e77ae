using JalvaRel.Data;
using JalvaRel.PdExpert;
using System.Collections.Generic;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Source of expert settings and analysis results, implemented over either the database or a
    /// settings file.
    /// </summary>
    public interface IPdExpertResultProvider
    {
        IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, long deviceId, ProcessingMode mode, out PdExpertResult result, bool force120Shift, bool useFilters);

        /// <summary>
        /// Analyses a single channel against the filtered pulses; result receives the full expert
        /// output.
        /// The overloads take force120Shift and useFilters in different orders; both are bool, so
        /// swapped arguments still compile.
        /// </summary>
        IEnumerable<ResultDescription>  GetResultDescription(IPdDevice<IComplexPulse> all, IEnumerable<IComplexPulse> filtered, long deviceId, int channel, bool useFilters, out PdExpertResult result, bool force120Shift);

        PdExpertSettings GetSettings(long deviceId);
    }
}
