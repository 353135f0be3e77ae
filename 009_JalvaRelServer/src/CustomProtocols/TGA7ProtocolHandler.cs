/*
 * Reads a TGA-7 device over USB, TCP or a serial port and turns its reply into measures keyed by
 * numeric addresses. CreateTgaMaster picks the transport from which attributes the device has: the
 * USB key comes first, then IP plus port, and otherwise the serial settings. It opens the link and
 * sets one-second read and write timeouts. ReadData makes a new reader on each call and disposes
 * it at the end. It returns one measure with the alarm and status codes, followed by one measure
 * per record the device sent, and any failure is logged and returned as a list with HasConnected
 * false.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using JalvaRel.Server.CustomProtocols;
using JalvaRel.Server.DB;
using Modbus.IO;
using TGA.Communication;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// CustomProtocolProcessor.FindHandler reads this attribute to choose this class for a device.
    /// </summary>
    [HandlerDeviceType(DEVICETYPE)]
    public class TGA7ProtocolHandler : ICustomProtocolHandler
    {
        public const string DEVICETYPE = "TGA-7";

        /// <summary>
        /// These are keys into device.Attributes. The serial keys are read only when the USB key is
        /// absent and the IP and port keys are not both present.
        /// </summary>
        private const uint ID_IP = 2u;
        private const uint ID_PORT = 3u;
        private const uint ID_COM = 5u;
        private const uint ID_COM_SPEED = 6u;
        private const uint ID_COM_DATA_BITS = 7u;
        private const uint ID_COM_STOP_BITS = 8u;
        private const uint ID_COM_PARITY = 9u;
        private const uint ID_USB = 11u;

        /// <summary>
        /// These addresses sit apart from the record addresses used below (1 to 7, 10, 101 to 105
        /// and 201 to 203), so the status measure cannot clash with them.
        /// </summary>
        private const uint ALARM_CODE_ADDRESS = 1001u;
        private const uint STATUS_CODE_ADDRESS = 1002u;

        public CustomProtocolHandlerType Type
        {
            get
            {
                return CustomProtocolHandlerType.Default;
            }
        }

        public string ProtocolId
        {
            get
            {
                return null;
            }
        }

        public string DeviceType
        {
            get
            {
                return DEVICETYPE;
            }
        }

        public bool CanConvertValue
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it. On any failure a Disconnected
        /// event is recorded for the device and the exception is rethrown.
        /// </summary>
        public TGAReader CreateTgaMaster(DeviceInfo device)
        {
            TGAReader tgaReader = null;

            try
            {
                // Only the presence of the USB key matters here. Its value is never read.
                if (device.Attributes.ContainsKey(ID_USB))
                {
                    IUsbAdapter adapter = UsbAdapterManager.Activate();

                    try
                    {
                        // The reader is created before the IsOpen check so that a closed adapter
                        // still reaches the catch below, which releases it.
                        tgaReader = new TGAReader(adapter);

                        if (!adapter.IsOpen)
                            throw new Exception("USB adapter: Device is not connected!");

                        tgaReader.Transport.ReadTimeout = 1000;
                        tgaReader.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        // The adapter is closed and disposed here, then the rethrow reaches the
                        // outer catch, which also disposes the reader.
                        adapter.Close();
                        adapter.TryDispose();

                        throw;
                    }
                }
                else if(device.Attributes.ContainsKey(ID_IP) && device.Attributes.ContainsKey(ID_PORT))
                {
                    TcpClient client = new TcpClient();
                    try
                    {
                        tgaReader = new TGAReader(new TcpClientAdapter(client));
                        // A port value that is not numeric makes Convert.ToInt32 throw, so the
                        // client is closed and the error is rethrown.
                        client.Connect(device.Attributes[ID_IP], Convert.ToInt32(device.Attributes[ID_PORT]));
                        
                        tgaReader.Transport.ReadTimeout = 1000;
                        tgaReader.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        client.Close();
                        throw;
                    }
                }
                else
                {
                    // The port is built outside the inner try, so a bad parity or stop-bit value
                    // fails before any port exists, and the outer catch runs with tgaReader still
                    // null.
                    SerialPort port = new SerialPort(
                        device.Attributes[ID_COM],
                        Convert.ToInt32(device.Attributes[ID_COM_SPEED]),
                        (Parity)Enum.Parse(typeof(Parity), device.Attributes[ID_COM_PARITY]),
                        Convert.ToInt32(device.Attributes[ID_COM_DATA_BITS]),
                        (StopBits)Enum.Parse(typeof(StopBits), device.Attributes[ID_COM_STOP_BITS]));

                    try
                    {
                        tgaReader = new TGAReader(new SerialPortAdapter(port));
                        port.Open();

                        tgaReader.Transport.ReadTimeout = 1000;
                        tgaReader.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        port.Close();
                        throw;
                    }
                }

                return tgaReader;
            }
            catch (Exception exc)
            {
                // Every failure in this method is stamped as a disconnect at the current server
                // time before it is rethrown.
                DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                if (tgaReader != null)
                    tgaReader.TryDispose();
                throw;
            }
        }
        
        /// <summary>
        /// The Conditional attribute means calls to this method compile only in DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void OutDebugMessage(Exception exc)
        {
        }

        public virtual AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
        {
            try
            {
                var list = new AddressRelatedList();
                // This is set before connecting. If anything fails, the catch returns a fresh list
                // with HasConnected false instead.
                list.HasConnected = true;
                
                using (TGAReader master = CreateTgaMaster(device))
                {
                    TGAData data = master.GetTgaData(device.Address, TGAVersion.Latest, readFrom);

                    // The status measure carries the server's clock, while each record measure
                    // below keeps the device's own time.
                    var measure = new CustomMeasure
                    {
                        Time = DateTime.Now,
                    };

                    measure.Values.Add(ALARM_CODE_ADDRESS, data.AlarmCode);
                    measure.Values.Add(STATUS_CODE_ADDRESS, data.StatusCode);

                    list.Measures.Add(measure);

                    foreach (TgaMeasure single in data.Measures)
                    {
                        var custom = new CustomMeasure
                        {
                            Time = single.Time,
                        };

                        // The first seven oil entries go to addresses 1 to 7. A record with fewer
                        // entries throws, and the whole read is reported as not connected.
                        for (int i = 0; i < 7; i++)
                        {
                            custom.Values.Add((uint)(i + 1), single.OilData[i].Concentration);
                        }

                        // The total concentration is stored at address 10 only when an entry of
                        // that type exists.
                        var oil = single.OilData.FirstOrDefault(d => d.Type == OilType.Total);
                        if (oil != null)
                            custom.Values.Add(10u, oil.Concentration);

                        // The assert runs only in debug builds. In release, a shorter temperature
                        // array throws inside the loops below.
                        Debug.Assert(single.Temperature.Length == 8);
                        // Addresses 101 to 105 take temperatures 0 to 4, and 201 to 203 take
                        // temperatures 5 to 7.
                        for (int i = 0; i < 5; i++)
                        {
                            custom.Values.Add((uint)(i + 101), single.Temperature[i]);
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            custom.Values.Add((uint)(i + 201), single.Temperature[i + 5]);
                        }

                        list.Measures.Add(custom);
                    }
                }
                
                return list;
            }
            catch (Exception exc)
            {
                // The full exception text is logged, and the returned list holds no measures.
                ServerLog.Instance.Write(exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
                return new AddressRelatedList() { HasConnected = false };
            }
        }
    }
}
