/*
 * Declares the callback signature raised with a channel number and an additional flag.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public delegate void ChannelNeededEventHandler(object sender, int number, bool additional);
}
