
/*
 * Event delegate that passes a sender and ChannelSelectionEventArgs to its handlers.
 */
namespace Privilix.Portable
{
    public delegate void ChannelSelectionEventHandler(object sender, ChannelSelectionEventArgs e);
}
