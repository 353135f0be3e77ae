/*
 * Provides a shared instance for network lookups: PingHost checks whether a host answers echo
 * requests, and GetAllNetDevices walks the IPv4 unicast addresses of every local interface,
 * combining each with its subnet mask byte by byte into a list of distinct dotted strings that is
 * sorted at the end.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Privilix.Portable
{
    public class NetDeviceSearch
    {
        public static NetDeviceSearch Current { get; } = new NetDeviceSearch();

        private readonly object _lock = new object();

        /// <summary>
        /// Sends up to four pings and returns true on the first success; a PingException only
        /// counts as a failed attempt, while any other exception from Send reaches the caller.
        /// </summary>
        public static bool PingHost(string nameOrAddress)
        {
            var pingable = false;
            using (var ping = new Ping())
            {
                for (var i = 0; i < 4; i++)
                {
                    try
                    {
                        var pr = ping.Send(nameOrAddress);
                        pingable = pr.Status == IPStatus.Success;
                        if (pingable)
                            return pingable;
                    }
                    catch (PingException)
                    {
                    }
                }

            }
            return pingable;
        }


        public List<NetDevice> GetAllNetDevices()
        {
            var list = new List<NetDevice>();

            var ips = new List<string>();

            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only consider IPv4 addresses (maybe some day we will consider IPv6 too)
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString() != "127.0.0.1")
                    {
                        // Convert IP Address and mask to bytes
                        var ipBytes = ip.Address.GetAddressBytes();
                        var maskBytes = ip.IPv4Mask.GetAddressBytes();

                        // Calculate the network address (the subnet)
                        var networkAddressBytes = new byte[ipBytes.Length];

                        for (var i = 0; i < ipBytes.Length; i++)
                        {
                            // For each address byte, every j from 0 to 255 is tested: when the
                            // masked byte shares no bits with j, which always holds for j = 0, the
                            // address byte is copied; otherwise the bytes gathered so far are
                            // joined into a dotted string and kept once.
                            for (var j = 0; j <= 255; j++)
                            {
                                if ((byte)((byte)(ipBytes[i] & maskBytes[i]) & j) == 0)
                                {
                                    networkAddressBytes[i] = ipBytes[i];
                                    continue;
                                }
                                var netAdr = string.Join(".", networkAddressBytes);
                                if (!ips.Contains(netAdr))
                                {
                                    ips.Add(netAdr);
                                }
                            }
                        }
                    }
                }
            }
            ips.Sort();
            return list;
        }
    }

    public class NetDevice
    {
        public string Address { get; set; }

        public string DeviceType { get; set; }
    }
}
