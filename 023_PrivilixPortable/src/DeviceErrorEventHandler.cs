/*
 * Event delegate with a sender and DeviceErrorEventArgs; DataModel declares a delegate of the same
 * name.
 */
namespace Privilix.Portable
{
    public delegate void DeviceErrorEventHandler(object sender, DeviceErrorEventArgs e);
}
