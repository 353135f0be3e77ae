/*
 * Handler signature for cloud filter events carrying CloudFilterEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
	public delegate void CloudFilterEventHandler(object sender, CloudFilterEventArgs e);
}
