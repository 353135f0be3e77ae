// Start of the stand-in DALNORIO server: mono DalnorioServer.exe [port] [dataset folder]
// port: default 2777 (DALNORIOServerConnection's default), bound to 127.0.0.1 only.
// dataset folder: <folder>/<device id>/<yyyyMMddHHmmss>.bin, one file per dataset. It serves until the process is stopped.
using System;
using System.Threading;

namespace DalnorioServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 2777;
            var server = new StandInServer(port);
            if (args.Length > 1) server.LoadFolder(args[1]);
            server.Start();
            Console.WriteLine($"DALNORIO stand-in server on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
