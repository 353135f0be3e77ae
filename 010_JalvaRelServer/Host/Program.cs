using System;
using JalvaRel.Server.DB;
using Mono.Unix;
using Mono.Unix.Native;

namespace JalvaRel.Server.Host
{
    /// <summary>
    /// Console start of the monitoring server: creates MainMonitoringServer on the connection string given
    /// as the only argument, starts it, prints the server log and runs until Ctrl+C or SIGTERM.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: JalvaRel.Server.Host.exe \"<MySQL connection string with Database=...>\"");
                return 2;
            }

            ServerLog.Instance.Message += (sender, e) => Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}: {4}",
                e.Time, e.Group, e.Type, e.Device.HasValue ? " device " + e.Device : string.Empty, e.Message);
            ServerLog.Instance.IsEnabled = true;

            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            using (var server = new MainMonitoringServer(args[0]))
            {
                server.Start();
                Decimation.DatabaseDecimation.Initialize(args[0]);
                Console.WriteLine("Server started; Ctrl+C or SIGTERM stops it.");
                var signal = signals[UnixSignal.WaitAny(signals)];
                Console.WriteLine("{0}: stopping the server.", signal.Signum);
            }

            Console.WriteLine("Server stopped.");
            return 0;
        }
    }
}
