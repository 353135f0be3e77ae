/*
 * Reads a TGA-7 device over USB, TCP or a serial port and converts its reply into measures.
 * CreateTgaMaster picks the transport from the device attributes, opens it and returns a reader
 * with 1000 ms read and write timeouts. ReadData uses that reader for one request and disposes it
 * afterwards. A setup failure is recorded as a disconnection with the device error service and
 * rethrown, and ReadData turns any exception into a logged result with HasConnected false.
 * ChannelData and ChannelDataCollection group values by channel number and average them.
 */
using JalvaRel.IO.Core;
using JalvaRel.Server.DB;
using DRUsbNet;
using Modbus.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using TGA.Communication;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Holds the values collected for one channel; the list instance is fixed and only its contents
    /// change.
    /// </summary>
    internal class ChannelData
    {
        private int _channel;
        private readonly List<double> _values = new List<double>();

        public ChannelData(int channel)
        {
            _channel = channel;
        }

        public int Channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        public List<double> Values
        {
            get { return _values; }
        }
    }

    internal class ChannelDataCollection
    {
        private Dictionary<int, ChannelData> _items = new Dictionary<int, ChannelData>();

        public Dictionary<int, ChannelData> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        /// <summary>
        /// Appends the value to the channel's list, creating the entry the first time that channel
        /// is seen.
        /// </summary>
        public void Add(int channel, double value)
        {
            ChannelData data;
            if (!_items.TryGetValue(channel, out data))
            {
                data = new ChannelData(channel);
                _items.Add(channel, data);
            }
            data.Values.Add(value);
        }

        /// <summary>
        /// Returns the mean of the stored values, or null when the channel was never added or its
        /// list is empty. After Add(3, 1.0) and Add(3, 2.0), Average(3) is 1.5 and Average(4) is
        /// null.
        /// </summary>
        public double? Average(int channel)
        {
            ChannelData data;
            if (_items.TryGetValue(channel, out data))
            {
                if (data.Values.Count > 0) 
                    return data.Values.Average();
            }

            return null;
        }
    }

    [HandlerDeviceType(DEVICETYPE, CustomProtocolHandlerType.Default)]
    public class TGA7ProtocolHandler : ICustomProtocolHandler
    {
        public const string DEVICETYPE = "TGA-7";

        public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;

        public string ProtocolId => null;

        public string DeviceType => DEVICETYPE;

        public bool CanLimitValue => false;

        public bool CanConvertValue => false;

        /// <summary>
        /// Chooses the transport in order: attribute 11 selects USB, otherwise attributes 2 and 3
        /// select a TCP host and port, and otherwise a serial port is used. Each branch closes its
        /// own raw connection on failure before the outer catch disposes the reader.
        /// </summary>
        public TGAReader CreateTgaMaster(DeviceInfo device)
        {
            TGAReader master = null;
            try
            {
                if (device.Attributes.ContainsKey(11))
                {
                    var connection = new USBAdapter();
                    try
                    {
                        master = new TGAReader(connection);
                        // The USB adapter must already report open; if not, the exception sends
                        // control to the catch, which closes and disposes the adapter.
                        if (!connection.IsOpen) throw new Exception("USB adapter: Device is not connected!");
                        master.Transport.ReadTimeout = 1000;
                        master.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        connection.Close();
                        connection.TryDispose();
                        throw;
                    }
                }
                else if (device.Attributes.ContainsKey(2) && device.Attributes.ContainsKey(3))
                {
                    var connection = new TcpClient();
                    try
                    {
                        master = new TGAReader(new TcpClientAdapter(connection));
                        // The reader is built before the TCP connection is made, and a failed
                        // Connect closes the client before the exception propagates.
                        connection.Connect(device.Attributes[2],
                            Convert.ToInt32(device.Attributes[3]));
                        master.Transport.ReadTimeout = 1000;
                        master.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        connection.Close();
                        throw;
                    }
                }
                else
                {
                    // Serial settings come from attributes 5 (port name), 6 (baud rate), 9 (parity
                    // name), 7 (data bits) and 8 (stop bits name), in the SerialPort constructor's
                    // order. A missing attribute or a name Enum.Parse does not know throws before
                    // any port is opened.
                    var connection = new SerialPort(
                        device.Attributes[5],
                        Convert.ToInt32(device.Attributes[6]),
                        (Parity)Enum.Parse(typeof(Parity), device.Attributes[9]),
                        Convert.ToInt32(device.Attributes[7]),
                        (StopBits)Enum.Parse(typeof(StopBits), device.Attributes[8]));
                    try
                    {
                        master = new TGAReader(new SerialPortAdapter(connection));
                        connection.Open();
                        master.Transport.ReadTimeout = 1000;
                        master.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        connection.Close();
                        throw;
                    }
                }
                return master;
            }
            catch (Exception exc)
            {
                // Every setup failure is recorded as a disconnection at the current time before
                // the exception goes back to the caller.
                DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                if (master != null)
                    master.TryDispose();
                throw exc;
            }
        }

        /// <summary>
        /// Calls to this method are kept only when the DEBUG symbol is defined, and its body does
        /// nothing.
        /// </summary>
        [Conditional("DEBUG")]
        private void OutDebugMessage(Exception exc)
        {
        }

        /// <summary>
        /// HasConnected is set to true up front. Any exception discards the whole result, including
        /// measures already added, and returns a fresh one with HasConnected false.
        /// </summary>
        public virtual AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
        {
            try
            {
                var result = new AddressRelatedList
                {
                    HasConnected = true
                };
                using (var connection = CreateTgaMaster(device))
                {
                    var data = connection.GetTgaData(device.Address, TGAVersion.v1, readFrom);
                    // Alarm and status codes are stamped with the server's current time in their
                    // own measure, ahead of the device's records.
                    var values = new CustomMeasure { Time = DateTime.Now };
                    values.Values.Add(1001, data.AlarmCode);
                    values.Values.Add(1002, data.StatusCode);
                    result.Measures.Add(values);
                    foreach (var meas in data.Measures)
                    {
                        var measure = new CustomMeasure { Time = meas.Time };
                        // Each record needs at least seven oil entries and five temperatures;
                        // fewer makes indexing throw, which ends the read as disconnected. Keys 1
                        // to 7 follow the order of OilData.
                        for (int i = 0; i < 7; i++)
                        {
                            measure.Values.Add((uint)(i + 1), meas.OilData[i].Concentration);
                        }
                        // The Total entry, when present, is also stored under key 10.
                        var mass = meas.OilData.FirstOrDefault(d => d.Type == OilType.Total);
                        if (mass != null)
                            measure.Values.Add(10, mass.Concentration);
                        // Temperatures 0 to 4 go to keys 101 to 105, and the first three are
                        // stored a second time under keys 201 to 203.
                        for (int i = 0; i < 5; i++)
                        {
                            measure.Values.Add((uint)(i + 101), meas.Temperature[i]);
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            measure.Values.Add((uint)(i + 201), meas.Temperature[i]);
                        }
                        result.Measures.Add(measure);
                    }
                }
                return result;
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write(exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
                return new AddressRelatedList() { HasConnected = false };
            }
        }
    }
}
