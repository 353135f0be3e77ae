/*
 * Exposes a SaveNeeded event whose arguments are FeetbackParamEventArgs.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
	public interface IFeetbackControl
	{
		event FeetbackParamEventHandler SaveNeeded;
	}
}
