/*
 * Handler signature for location progress reports carrying LocationProgressEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public delegate void LocationProgressEvetHandler(object sender, LocationProgressEventArgs e);
}
