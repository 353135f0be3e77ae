// Start of the stand-in IED for the IEC61850 client stand-in (no MMS: its own text protocol, see IedConnection.cs):
// mono IedDevice.exe <port> [<fc>:<path>=<MmsType>:<value>]...
// e.g. MX:LD0/MMXU1.TotW.mag.f=FLOAT:12.5  MX:LD0/MMXU1.TotW.t=UTC_TIME:<Unix ms>  MX:LD0/MMXU1.TotW.q=QUALITY:GOOD
// It serves on 127.0.0.1:<port> until the process is stopped.
using System;
using System.Linq;
using System.Threading;
using IEC61850.Common;
using IEC61850.StandIn;

namespace IedDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: IedDevice <port> [<fc>:<path>=<MmsType>:<value>]...");
                return 1;
            }
            var ied = new IedStandInServer(int.Parse(args[0]));
            foreach (var value in args.Skip(1))
            {
                var fc = value.Substring(0, value.IndexOf(':'));
                var assignment = value.Substring(fc.Length + 1).Split(new[] { '=' }, 2);
                var typed = assignment[1].Split(new[] { ':' }, 2);
                // Quality leaves are read as "<kind> <Validity>": the kind is not parsed by the client.
                var type = typed[0] == "QUALITY" ? MmsType.BIT_STRING : (MmsType)Enum.Parse(typeof(MmsType), typed[0]);
                ied.Set((FunctionalConstraint)Enum.Parse(typeof(FunctionalConstraint), fc), assignment[0], type, typed[1]);
            }
            Console.WriteLine($"IED on 127.0.0.1:{ied.Port}, {args.Length - 1} values");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
