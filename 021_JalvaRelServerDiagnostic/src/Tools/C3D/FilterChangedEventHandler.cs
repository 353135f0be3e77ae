/*
 * Handler signature raised with FilterChangedEventArgs when a filter changes.
 */
namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
	public delegate void FilterChangedEventHandler(object sender, FilterChangedEventArgs e);
}
