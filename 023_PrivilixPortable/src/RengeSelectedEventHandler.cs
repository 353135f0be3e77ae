
/*
 * Event delegate that passes a sender and RengeSelectedEventArgs to its handlers.
 */
namespace Privilix.Portable
{
    public delegate void RengeSelectedEventHandler(object sender, RengeSelectedEventArgs e);
}
