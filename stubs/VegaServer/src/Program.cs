// Start of the stand-in Vega LoRaWAN server: mono VegaServer.exe <port> <login> <password> [uplink...]
// uplink: <devEui>:<appEui>:<minutes ago>:<port>:<rssi>:<payload hex>. It serves ws://127.0.0.1:<port> until stopped.
using System;
using System.Linq;
using System.Threading;

namespace VegaServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: VegaServer <port> <login> <password> [<devEui>:<appEui>:<minutes ago>:<port>:<rssi>:<hex>]...");
                return 1;
            }
            var server = new StandInVegaServer(int.Parse(args[0]), args[1], args[2]);
            foreach (var uplink in args.Skip(3))
            {
                var parts = uplink.Split(':');
                var hex = parts[5];
                server.AddUplink(parts[0], parts[1], DateTime.Now.AddMinutes(-double.Parse(parts[2])), int.Parse(parts[3]), int.Parse(parts[4]),
                    Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());
            }
            Console.WriteLine($"Vega server on ws://127.0.0.1:{server.Port}, {args.Length - 3} uplinks");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
