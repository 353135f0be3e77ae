/*
 * Settings for a DHCP server: adapter address, start address, net mask and MAC mask, with the
 * server off by default.
 */
namespace DALNORIO.Data
{
    public class DALNORIODhcpSettings
    {
        public string Title { get; set; } = "DALNORIO DHCP Server";
        public bool IsEnabled { get; set; } = false;
        public string AdapterIP { get; set; } = "0.0.0.0";
        public string StartIp { get; set; } = "192.168.15.70";
        public string NetMask { get; set; } = "255.255.0.0";

        public string MacMask { get; set; }

    }
}
