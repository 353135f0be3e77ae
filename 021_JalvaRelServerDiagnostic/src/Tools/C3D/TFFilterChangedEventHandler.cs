/*
 * Assembly-internal handler signature carrying TFFilterChangedEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
	internal delegate void TFFilterChangedEventHandler(object sender, TFFilterChangedEventArgs e);
}
