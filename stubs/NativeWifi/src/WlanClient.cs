// Stand-in for NativeWifi.WlanClient (Managed Wifi API over the Windows WLAN service, not served): there is no WLAN
// service here, so the client has no wireless interfaces.
namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces => new WlanInterface[0];

        public class WlanInterface
        {
        }
    }
}
