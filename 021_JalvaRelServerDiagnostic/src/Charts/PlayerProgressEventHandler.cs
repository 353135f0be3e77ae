/*
 * Handler signature for player progress notifications carrying PlayerProgressEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
	public delegate void PlayerProgressEventHandler(object sender, PlayerProgressEventArgs e);
}
