/*
 * Picks a tunnel server by comparing the network address of each active, non-loopback adapter with
 * routing rules. IPv6 link-local addresses are skipped. The Server of the first rule whose
 * SubnetAddress equals a computed network address is returned. Null means no rule matched, or an
 * exception occurred while scanning.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace JalvaRel.Server.Tunnel
{
    public static class TunnelRoutingTools
    {
        public static string Route(System.Collections.Generic.IEnumerable<TunnelRoutingRule> routingRules)
        {
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(c => c.OperationalStatus == OperationalStatus.Up && c.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {

                    foreach (var unicastAddress in adapter.GetIPProperties().UnicastAddresses.Where(c => c.Address.IsIPv6LinkLocal == false))
                    {

                        // Determine the network address from IP and subnet mask
                        IPAddress subnetAddress;


                        // Again, ignore ipv6
                        var ipAddressBytes = unicastAddress.Address.GetAddressBytes();
                        var subnetMaskBytes = unicastAddress.IPv4Mask.GetAddressBytes();
                        // Computes a network address only when address and mask have the same byte
                        // length, such as a 4-byte IPv4 address with a 4-byte mask.
                        if (ipAddressBytes.Length == subnetMaskBytes.Length)
                        {
                            var networkAddressBytes = new byte[ipAddressBytes.Length];
                            for (var i = 0; i < networkAddressBytes.Length; i++)
                            {
                                networkAddressBytes[i] = (byte)(ipAddressBytes[i] & subnetMaskBytes[i]);
                            }

                            subnetAddress = new IPAddress(networkAddressBytes);

                            // IPAddress.Equals compares address values, and the first matching
                            // rule in enumeration order wins.
                            var needRoute =  routingRules.FirstOrDefault(r => r.SubnetAddress.Equals(subnetAddress));
                            if (needRoute != null)
                            {
                                return needRoute.Server;
                            }


                        }
                    }
                }
                return null;
            }
            catch
            {
                // Any failure while reading adapters or evaluating rules is reported the same way
                // as finding no route.
                return null;
            }
        }
    }
}
