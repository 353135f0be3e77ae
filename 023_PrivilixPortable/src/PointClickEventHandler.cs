
/*
 * Event delegate that passes a sender and PointClickEventArgs to its handlers.
 */
namespace Privilix.Portable
{
    public delegate void PointClickEventHandler(object sender, PointClickEventArgs e);
}
