namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// The path a pulse from a defect takes to the sensor: straight (Direct), by the far end of the line
    /// (Reflection), or by a joint (ReflectOnPoints). The views name the first two also StartOfPulse and
    /// ReflectionFromFarEnd.
    /// </summary>
    public enum RfmModelResultType
    {
        Direct,
        Reflection,
        ReflectOnPoints,
        StartOfPulse = Direct,
        ReflectionFromFarEnd = Reflection
    }
}
