/*
 * Parameterless callback that returns Q02CalculationData on demand, so the caller pulls the values
 * when needed.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public delegate Q02CalculationData Q02Callback();
}
