/*
 * Handler signature carrying FeetbackParamEventArgs, as raised by IFeetbackControl.SaveNeeded.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
	public delegate void FeetbackParamEventHandler(object sender, FeetbackParamEventArgs e);

}
