/*
 * Declares the handler signature for filter events that pass a FilterEventArgs payload.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public delegate void FilterEventHandler(object sender, FilterEventArgs e);
}
