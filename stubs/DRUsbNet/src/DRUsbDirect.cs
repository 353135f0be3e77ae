// Stand-in for DRUsbNet.DRUsbDirect: whether a USB adapter is plugged in. Here: whether DRUSBNET_ADAPTER names a
// stand-in adapter (see USBAdapter).
namespace DRUsbNet
{
    public static class DRUsbDirect
    {
        public static bool DeviceExists()
        {
            return USBAdapter.TryParseAdapter(out _, out _);
        }
    }
}
