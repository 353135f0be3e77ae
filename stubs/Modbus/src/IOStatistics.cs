// Stand-in for Modbus.IOStatistics of the NModbus4 fork: the traffic counters the server's statistics text carries.
namespace Modbus
{
    public class IOStatistics
    {
        public int Sent { get; set; }

        public int Received { get; set; }

        public int CommonExceprionCount { get; set; }

        public int MasterBusyExceprionCount { get; set; }

        public int SlaveBusyExceprionCount { get; set; }

        public int MaxReact { get; set; }

        public int MinReact { get; set; }
    }
}
