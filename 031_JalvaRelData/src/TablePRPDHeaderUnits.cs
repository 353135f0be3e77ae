namespace JalvaRel.Data
{
    /// <summary>
    /// What the amplitude axis of a stored PRPD table measures.
    /// </summary>
    public enum TablePRPDHeaderUnits
    {
        UnitsH1U1 = 0,
        UnitsHFSensors = 1,
        PrPS = 2
    }
}
