namespace JalvaRel.Devices.TDMM4V3
{
    /// <summary>
    /// A preset setup block shipped in the assembly; Resource is its manifest resource name.
    /// </summary>
    class ConfigSet
    {
        public string Resource { get; set; }
    }
}
