// Start of the stand-in DTS unit: mono AstroDts.exe <port> [channels] [ch<c>=<t0>,<t1>,... (degrees per point)]...
// It serves on 127.0.0.1:<port> (Modbus TCP) until the process is stopped.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace AstroDts
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: AstroDts <port> [channels] [ch<c>=<t0>,<t1>,...]...");
                return 1;
            }
            var channels = args.Length > 1 && !args[1].StartsWith("ch") ? int.Parse(args[1]) : 6;
            var device = new StandInDts(int.Parse(args[0]), channels);
            foreach (var trace in args.Skip(1).Where(a => a.StartsWith("ch")))
            {
                var parts = trace.Substring(2).Split('=');
                device.Temperatures[int.Parse(parts[0])] = parts[1].Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            }
            device.Update();
            Console.WriteLine($"DTS unit ({channels} channels, Modbus TCP) on 127.0.0.1:{device.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
