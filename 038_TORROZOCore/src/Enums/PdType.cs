namespace TORROZO.Core.Enums
{
    /// <summary>
    /// Kind of partial discharge, in the order of the PDTypeProbability slots of .dat patterns.
    /// </summary>
    public enum PdType
    {
        Normal,
        Corona,
        Floating,
        Surface,
        Internal,
        Particle,
        Noise,
        Unknown
    }
}
