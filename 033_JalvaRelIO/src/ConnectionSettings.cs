using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using DRUsbNet;
using Modbus.Device;

namespace JalvaRel.IO
{
    /// <summary>
    /// How a device is reached (stored as connection.xml beside it): the maker's USB adapter, a serial line (COM,
    /// RS485) or a TCP connection, and the device's Modbus address. CreateModbusMaster opens the connection: Modbus RTU
    /// over USB and serial lines; over TCP Modbus TCP, or RTU frames when Protocol says so.
    /// </summary>
    public class ConnectionSettings
    {
        public enum ConnectionType
        {
            USB,
            Serial,
            RS485,
            TCPIP,
            TCPClient,
            UDPClient
        }

        /// <summary>
        /// Milliseconds a connection and each reply may take.
        /// </summary>
        public const int Timeout = 3000;

        public ConnectionType Type { get; set; } = ConnectionType.USB;

        public Protocol Protocol { get; set; } = Protocol.ModbusTcp;

        public byte ModbusAddress { get; set; } = 1;

        public string Host { get; set; }

        public int Port { get; set; } = 502;

        public string Com { get; set; }

        public int BaudRate { get; set; } = 9600;

        public Parity Parity { get; set; } = Parity.None;

        public StopBits StopBits { get; set; } = StopBits.One;

        public DateSettings Date { get; set; } = new DateSettings();

        public ConnectionSettings Clone()
        {
            var clone = (ConnectionSettings)MemberwiseClone();
            clone.Date = new DateSettings { Utc = Date.Utc, TimeZoneId = Date.TimeZoneId };
            return clone;
        }

        /// <summary>
        /// Takes back every value of a copy made by Clone.
        /// </summary>
        public void Restore(ConnectionSettings settings)
        {
            Type = settings.Type;
            Protocol = settings.Protocol;
            ModbusAddress = settings.ModbusAddress;
            Host = settings.Host;
            Port = settings.Port;
            Com = settings.Com;
            BaudRate = settings.BaudRate;
            Parity = settings.Parity;
            StopBits = settings.StopBits;
            Date = new DateSettings { Utc = settings.Date.Utc, TimeZoneId = settings.Date.TimeZoneId };
        }

        public override string ToString()
        {
            switch (Type)
            {
                case ConnectionType.USB:
                    return $"USB ({ModbusAddress})";
                case ConnectionType.Serial:
                case ConnectionType.RS485:
                    return $"{Type} {Com} {BaudRate} ({ModbusAddress})";
                default:
                    return $"{Type} {Host}:{Port} ({ModbusAddress})";
            }
        }

        /// <summary>
        /// Opens the connection and makes a master on it; the master closes the connection when disposed.
        /// </summary>
        public ModbusMaster CreateModbusMaster()
        {
            ModbusMaster master;
            switch (Type)
            {
                case ConnectionType.USB:
                    // An adapter that is not plugged in stays closed: the first request fails.
                    master = ModbusSerialMaster.CreateRtu(new USBAdapter());
                    break;
                case ConnectionType.Serial:
                case ConnectionType.RS485:
                    var port = new SerialPort(Com, BaudRate, Parity, 8, StopBits);
                    port.Open();
                    master = ModbusSerialMaster.CreateRtu(port);
                    break;
                case ConnectionType.TCPIP:
                case ConnectionType.TCPClient:
                    var client = Connect();
                    master = Protocol == Protocol.ModbusRtu ? ModbusSerialMaster.CreateRtu(client) : ModbusIpMaster.CreateIp(client);
                    break;
                default:
                    throw new NotSupportedException($"{Type} connections are not made by this program.");
            }
            master.Transport.ReadTimeout = Timeout;
            master.Transport.WriteTimeout = Timeout;
            return master;
        }

        /// <summary>
        /// CreateModbusMaster, then delay milliseconds' wait before the master is used (a USB adapter just opened
        /// needs it).
        /// </summary>
        public ModbusMaster CreateModbusMasterDelay(int delay)
        {
            var master = CreateModbusMaster();
            Thread.Sleep(delay);
            return master;
        }

        /// <summary>
        /// Whether the USB adapter is plugged in and opens.
        /// </summary>
        public static bool CheckUsbConnection()
        {
            using (var adapter = new USBAdapter())
            {
                return adapter.IsOpen;
            }
        }

        private TcpClient Connect()
        {
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(Host, Port).Wait(Timeout))
                {
                    throw new TimeoutException($"{Host}:{Port} did not answer within {Timeout} ms.");
                }
                return client;
            }
            catch (AggregateException ex)
            {
                client.Close();
                throw ex.InnerException;
            }
            catch
            {
                client.Close();
                throw;
            }
        }
    }
}
