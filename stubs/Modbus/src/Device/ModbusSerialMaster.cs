// Stand-in for Modbus.Device.ModbusSerialMaster of the NModbus4 fork: a master speaking Modbus RTU (CRC-16) over a serial
// port or any stream resource, e.g. a TCP client (RTU over TCP).
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport)
            : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return CreateRtu(new SerialPortAdapter(serialPort));
        }

        /// <summary>The client may be connected after this call.</summary>
        public static ModbusSerialMaster CreateRtu(TcpClient tcpClient)
        {
            return CreateRtu(new TcpClientAdapter(tcpClient));
        }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(streamResource));
        }
    }
}
