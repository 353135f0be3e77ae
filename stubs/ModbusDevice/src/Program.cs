// Start of the stand-in Modbus device: mono ModbusDevice.exe <port> [tcp|rtu] [unit id] [device type] [values...]
// values: hr:<address>=<v>[,<v>...] (holding registers), ir: (input registers), co: (coils, 0/1), di: (discrete inputs),
// text:<NAME>=<reply> (answer to "NAME ?;"), clock:<minutes> (device clock ahead of the host clock, negative: behind),
// pd:<channel>=<ms>/<amplitude>,... (pulses of one PD dataset, in the device type's layout (PdDatasets), measured at the
// start of the minute the device starts in, device clock, as a monitor measuring on its timer),
// live:<channels> (streams live PD frames of that many channels, see LiveFrames).
// It serves until the process is stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ModbusDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ModbusDevice <port> [tcp|rtu] [unit id] [device type] [hr:|ir:|co:|di:<address>=<v>,... | text:<NAME>=<reply> | clock:<minutes> | live:<channels>]...");
                return 1;
            }
            var rtu = args.Length > 1 && args[1].Equals("rtu", StringComparison.OrdinalIgnoreCase);
            var unit = args.Length > 2 ? byte.Parse(args[2]) : (byte)1;
            var type = args.Length > 3 ? args[3] : "GISDM";
            var device = new StandInDevice(int.Parse(args[0]), rtu, unit, type);
            var pulses = new List<Tuple<int, double, float>>();
            LiveFrames live = null;
            foreach (var value in args.Skip(4))
            {
                var kind = value.Substring(0, value.IndexOf(':'));
                var assignment = value.Substring(kind.Length + 1).Split(new[] { '=' }, 2);
                if (kind == "clock")
                {
                    device.ClockOffset = TimeSpan.FromMinutes(double.Parse(value.Substring(kind.Length + 1), System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                }
                if (kind == "live")
                {
                    live = new LiveFrames(device, int.Parse(value.Substring(kind.Length + 1)));
                    continue;
                }
                if (kind == "text")
                {
                    device.Texts[assignment[0].ToUpperInvariant()] = assignment[1];
                    continue;
                }
                if (kind == "pd")
                {
                    pulses.AddRange(assignment[1].Split(',').Select(p => p.Split('/'))
                        .Select(p => Tuple.Create(int.Parse(assignment[0]), double.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture))));
                    continue;
                }
                var index = int.Parse(assignment[0]) + 1;
                foreach (var item in assignment[1].Split(','))
                {
                    switch (kind)
                    {
                        case "hr": device.DataStore.HoldingRegisters[index++] = ushort.Parse(item); break;
                        case "ir": device.DataStore.InputRegisters[index++] = ushort.Parse(item); break;
                        case "co": device.DataStore.CoilDiscretes[index++] = item == "1"; break;
                        case "di": device.DataStore.InputDiscretes[index++] = item == "1"; break;
                        default: throw new ArgumentException("unknown value kind: " + value);
                    }
                }
            }
            if (pulses.Count > 0)
            {
                var clock = device.Clock;
                var time = clock.AddTicks(-(clock.Ticks % TimeSpan.TicksPerMinute));
                PdDatasets.Add(device, time, PdDatasets.Blocks(type, unit, time, pulses));
            }
            Console.WriteLine($"Modbus device {type} (unit {unit}, {(rtu ? "RTU over TCP" : "Modbus TCP")}) on 127.0.0.1:{device.Port}");
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(live);
            return 0;
        }
    }
}
