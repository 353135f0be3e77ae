using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The classifier side of the PD expert: loads the classifiers named in the settings and
    /// classifies one PD domain or all channels of a device.
    /// </summary>
    public interface IClassifierPlugin
    {
        /// <summary>When set, used for every settings entry instead of the type the entry names.</summary>
        Type ClassifierType { get; set; }
        bool IsInitialized { get; }
        bool CanUse { get; }
        void Init(PdExpertSettings pdExpertSettings, bool throwError = false);
        void Reset();
        List<DefectDiagnosticResult> Analize(PDDomain domain, PdExpertSettings settings, TransferMatrix tm, ExpertUsage expertUsage);
        PdExpertResult Analize(IPdDevice<IComplexPulse> pulses, PdExpertSettings settings, ProcessingMode actualMode, uint[] enabledChannels, bool useFilters);
    }
}
