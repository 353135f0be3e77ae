/*
 * Four modes, Regular, Grid, Matrix and Combine, implicitly numbered 0 through 3.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public enum PRPDMode
    {
        Regular,
        Grid,
        Matrix,
        Combine
    }
}
