/*
 * Three area kinds, Sector, PD and Corona, implicitly numbered 0 to 2.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public enum PolarPrpdAreaType
    {
        Sector,
        PD,
        Corona
    }
}
