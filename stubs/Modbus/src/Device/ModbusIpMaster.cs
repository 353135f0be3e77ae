// Stand-in for Modbus.Device.ModbusIpMaster of the NModbus4 fork: a master speaking Modbus TCP (MBAP header).
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport)
            : base(transport)
        {
        }

        /// <summary>The client may be connected after this call.</summary>
        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return CreateIp(new TcpClientAdapter(tcpClient));
        }

        public static ModbusIpMaster CreateIp(IStreamResource streamResource)
        {
            return new ModbusIpMaster(new ModbusIpTransport(streamResource));
        }
    }
}
