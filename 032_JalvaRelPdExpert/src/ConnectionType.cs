namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The zones of a defect by index: the defect zone (ЗД1), the zone of a possible defect beside it
    /// (ЗВД1), the defect zone of the other half-period (ЗД2) and its possible-defect zone (ЗВД2).
    /// </summary>
    public enum ConnectionType
    {
        InPhase = 0,
        OutOfPhase = 1,
        SideOutOfPhase = 2,
        OutOfPhaseSingle = 3,
    }
}
