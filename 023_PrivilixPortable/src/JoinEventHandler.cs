
/*
 * Event delegate that passes a sender and JoinEventArgs to its handlers.
 */
namespace Privilix.Portable
{
    public delegate void JoinEventHandler(object sender, JoinEventArgs e);
}
