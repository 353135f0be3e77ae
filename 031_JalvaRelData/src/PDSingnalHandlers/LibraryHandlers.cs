using System.Collections.Generic;
using JalvaRel.Data.PDSingnalHandlers.DALNORIOSignalHandler;

namespace JalvaRel.Data.PDSingnalHandlers
{
    /// <summary>
    /// The signal handlers of this library, for the device types that the viewers, reports and the server open:
    /// DefaultHandlers holds them all, SignalHandlers the header readers of those that read the family's header.
    /// </summary>
    internal static class LibraryHandlers
    {
        public static IReadOnlyList<BasePdSignalHandler> All { get; } = Create();

        private static List<BasePdSignalHandler> Create()
        {
            var handlers = new List<BasePdSignalHandler>();
            foreach (var type in new[] { "GIS-DM", "CDR", "MDR", "PDAnalyzer", "PDAnalyzer3", "PD61", "PD71T", "PD72", "TDMM3F" })
                handlers.Add(new GisDmSignalHandler(type, true));
            foreach (var type in new[] { "IXVANOR-S", "DIMLOC", "IDR-10", "R2200", "AR700" })
                handlers.Add(new GisDmSignalHandler(type, false));
            foreach (var type in new[] { "CDM-6/15/30/45", "FILTERPD", "TDMM4PDv3", "TDMM8OVM", "TIM3", "CT-Relay" })
                handlers.Add(new CdmSignalHandler(type, true));
            handlers.Add(new CdmSignalHandler("TDMM4PD", true, true, 4));
            handlers.Add(new CdmSignalHandler("TDMM4PDv2", true, true));
            foreach (var type in new[] { "CDM-15", "CDM-30", "CDM-45" })
                handlers.Add(new CdmSignalHandler(type, false));
            handlers.Add(new DalnorioSignalHandler());
            return handlers;
        }
    }
}
