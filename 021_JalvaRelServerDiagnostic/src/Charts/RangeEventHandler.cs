/*
 * Handler signature for range events carrying RangeEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public delegate void RangeEventHandler(object sender, RangeEventArgs e);
}
