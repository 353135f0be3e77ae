namespace JalvaRel.Data.DimLoc
{
    /// <summary>
    /// Ids of a DIMLOC measurement's header parameters; PDI and Q02 take the ids that the other PD devices give them
    /// (the report reads the PDI by id 100).
    /// </summary>
    public enum MeasureParameter
    {
        PDI = 100,
        Q02 = 101,
        AmplitudeMv = 200,
        Excess = 201,
        Frequency = 202,
        AmplitudeDBAE = 203
    }
}
