// Stand-in for DRUsbNet.Standard.UsbAdapterManager: HasConnected tells whether a USB adapter is open at present.
namespace DRUsbNet.Standard
{
    public static class UsbAdapterManager
    {
        internal static int OpenCount;

        public static bool HasConnected => System.Threading.Volatile.Read(ref OpenCount) > 0;
    }
}
