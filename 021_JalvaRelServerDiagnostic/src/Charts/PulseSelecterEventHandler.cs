/*
 * Handler signature for events carrying PulseSelecterEventArgs.
 */
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public delegate void PulseSelecterEventHandler(object sender, PulseSelecterEventArgs e);
}
