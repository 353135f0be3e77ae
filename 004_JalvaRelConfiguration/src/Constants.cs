namespace JalvaRel.Configuration
{
    /// <summary>
    /// Device type codes compared as exact strings, so the spelling and case must not change.
    /// </summary>
    static class Constants
    {
        #region Type devices
        public const string DT_TDMM3F = "TDMM3F";               // Тепловизор
        public const string DT_DIMLOC = "DIMLOC";               // Диметрикс-Лок
        public const string DT_AR700 = "AR700";                 // Fluke AR
        public const string DT_PDAnalyzer = "PDAnalyzer";       // Анализатор ПР
        public const string DT_PDAnalyzer3 = "PDAnalyzer3";     // Анализатор ПР-3
        public const string DT_PD_72 = "PD72";                  // Анализатор ПР-72
        public const string DT_PD_61 = "PD61";                  // Анализатор ПР-61
        public const string DT_MDR = "MDR";                     // MDR
        public const string DT_GIS_DM = "GIS-DM";               // GIS-DM 
        public const string DT_CDR = "CDR";                     // CDR
        public const string DT_3I = "3I";                       // R8000
        public const string DT_VMD_10 = "VMD-10";               // R9000
        public const string DT_R2200 = "R2200";                 // R2200
        /// <summary>
        /// Note the hyphen: "IXVANOR-S" differs from the TDMS in the native function names.
        /// </summary>
        public const string DT_TDMS = "IXVANOR-S";
        #endregion
    }
}
