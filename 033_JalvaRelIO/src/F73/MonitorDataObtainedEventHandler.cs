/*
 * Handler signature for events that deliver one decoded live frame with its registers.
 */
namespace JalvaRel.IO.F73
{
    public delegate void MonitorDataObtainedEventHandler(object sender, MonitorDataObtainedEventArgs e);
}
