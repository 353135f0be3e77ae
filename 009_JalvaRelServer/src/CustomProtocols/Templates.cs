/*
 * Defines the result containers that handlers return and the processor that picks and caches one
 * handler per device key. AddressRelatedList carries connection state, error conditions, measures
 * and an optional raw block result. CustomMeasure maps addresses to values, and its Add keeps the
 * first value for a repeated address. CustomProtocolProcessor builds a key from device type and
 * protocol id and scans its fixed list of handler types for a matching attribute. It caches the
 * created instance, or the fact that nothing matched. ChannelData and ChannelDataCollection group
 * values by channel so they can be averaged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using JalvaRel.Server.CustomProtocols.AppLevel;
using System.Linq;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.IO;
using DALNORIO.Mqtt;
using RENVITOR.Data;
using IEC_61400.Communication;
using RENVITOR.DataReader;
using CommunicationInterfaces;
using System.Windows;
using IEC61850.NET;
using IEC61850.NET.core;
using System.Threading;
using JalvaRel.Server.DB.IEC_61850;

namespace JalvaRel.Server.CustomProtocols
{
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
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
            }
        }

        public List<double> Values
        {
            get
            {
                return _values;
            }
        }
    }

    internal class ChannelDataCollection
    {
        private Dictionary<int, ChannelData> _items = new Dictionary<int, ChannelData>();

        public Dictionary<int, ChannelData> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
            }
        }

        /// <summary>
        /// The channel entry is created on the first value for that channel.
        /// </summary>
        public void Add(int channel, double value)
        {
            if (!_items.TryGetValue(channel, out ChannelData data))
            {
                data = new ChannelData(channel);
                _items.Add(channel, data);
            }
            data.Values.Add(value);
        }

        /// <summary>
        /// Returns null for an unknown channel or one with no values, so callers can tell "no data"
        /// apart from a zero average.
        /// </summary>
        public double? Average(int channel)
        {
            if (_items.TryGetValue(channel, out var data) && data.Values.Count > 0)
                return data.Values.Average();
            return null;
        }
    }

    public sealed class AddressRelatedList
    {
        private readonly List<DeviceCondition> _errorMessages = new List<DeviceCondition>();
        private readonly List<CustomMeasure> _measures = new List<CustomMeasure>();

        public bool HasConnected { get; set; }

        public bool IsFaulted { get; set; }

        public List<DeviceCondition> ErrorMessages
        {
            get
            {
                return _errorMessages;
            }
        }

        public List<CustomMeasure> Measures
        {
            get
            {
                return _measures;
            }
        }

        /// <summary>
        /// Each access returns a new instance, so a caller can add measures to it without affecting
        /// anyone else.
        /// </summary>
        public static AddressRelatedList Disconnected
        {
            get
            {
                return new AddressRelatedList() { HasConnected = false };
            }
        }

        public static AddressRelatedList Connected
        {
            get
            {
                return new AddressRelatedList() { HasConnected = true };
            }
        }

        public static AddressRelatedList Faulted
        {
            get
            {
                // Means the link worked but the device reported a fault.
                return new AddressRelatedList() { HasConnected = true, IsFaulted = true };
            }
        }

        public IO.F73.Function73ResultBlocks BlockResult { get; set; }
    }

    public sealed class CustomMeasure
    {
        private readonly Dictionary<uint, double> _values = new Dictionary<uint, double>();

        public DateTime Time { get; set; }

        public Dictionary<uint, double> Values
        {
            get
            {
                return _values;
            }
        }

        public IO.F73.Function73ResultBlocks BlockResult { get; set; }

        public void AddRange(IEnumerable<KeyValuePair<uint, double>> values)
        {
            foreach (var v in values)
                Add(v);
        }

        /// <summary>
        /// Unlike Values.Add, a repeated key is ignored rather than throwing. For example, adding
        /// (5, 1.0) and then (5, 2.0) keeps 1.0.
        /// </summary>
        public void Add(KeyValuePair<uint, double> value)
        {
            if (!_values.ContainsKey(value.Key))
                _values.Add(value.Key, value.Value);
        }
    }

    public class CustomProtocolProcessor : IDisposable
    {
        private const uint ID_PROTOCOLID = 19u;

        public static CustomProtocolProcessor Factory
        { get; } = new CustomProtocolProcessor();
        /// <summary>
        /// The order of this list matters, because FindHandler returns the first type whose
        /// attribute matches.
        /// </summary>
        public List<Type> HandlerTypes { get; } = new List<Type>()
        {
            typeof(TGA7ProtocolHandler),
            typeof(AstroHandler),
            typeof(AstroHandlerV3),
            typeof(AstroV2Handler),
            typeof(VegaHandler),
            typeof(DALNORIODeviceReader),
            typeof(GLBMQTTReaderVM100),
            typeof(GLBMQTTReaderCB100),
            typeof(DATMQTTHandler),
            typeof(CustomHandler61850)
        };
        private Type AttributeType { get; } = typeof(HandlerDeviceTypeAttribute);
        private ConcurrentDictionary<string, ICustomProtocolHandler> Handlers { get; } = new ConcurrentDictionary<string, ICustomProtocolHandler>();
        private ConcurrentDictionary<string, bool> Activated { get; } = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// For example, a device of type "TGA-7" with no protocol id attribute gets the key
        /// "TGA-7::DEFAULT". Any exception yields "ERROR", so all such devices share one key.
        /// </summary>
        private static string GetKey(DeviceInfo device)
        {
            try
            {
                string protocolId = "DEFAULT";
                if (device.Attributes.ContainsKey(ID_PROTOCOLID))
                    protocolId = device.Attributes[ID_PROTOCOLID];

                return device.Type + "::" + protocolId;
            }
            catch
            {
                return "ERROR";
            }
        }

        private ICustomProtocolHandler FindHandler(DeviceInfo device)
        {
            try
            {
                string protocol = "DEFAULT";
                if (device.Attributes.ContainsKey(ID_PROTOCOLID))
                    protocol = device.Attributes[ID_PROTOCOLID];

                foreach (Type type in HandlerTypes)
                {
                    List<HandlerDeviceTypeAttribute> atts = type.GetCustomAttributes(AttributeType, false).OfType<HandlerDeviceTypeAttribute>().ToList();
                    if (atts.Count == 0)
                        continue;

                    // Within one type, a protocol-based attribute matching the device's protocol
                    // id wins over a default attribute matching its device type. Across types, the
                    // first type with either kind of match is chosen.
                    HandlerDeviceTypeAttribute attProt = atts.FirstOrDefault(a => a.Type == CustomProtocolHandlerType.ProtocolBased && a.ProtocolId == protocol);
                    if (attProt == null)
                        attProt = atts.FirstOrDefault(a => a.Type == CustomProtocolHandlerType.Default && a.DeviceType == device.Type);

                    if (attProt == null)
                        continue;

                    // The handler is made with its parameterless constructor. The as cast yields
                    // null if the type does not implement ICustomProtocolHandler.
                    return Activator.CreateInstance(type) as ICustomProtocolHandler;
                }

                return null;
            }
            catch
            {
                throw;
            }
        }

        private object Lock { get; } = new object();

        /// <summary>
        /// Every device that maps to the same key shares one handler instance.
        /// </summary>
        public ICustomProtocolHandler GetHandler(DeviceInfo device)
        {
            lock (Lock)
            {
                try
                {
                    var key = GetKey(device);
                    if (!Handlers.TryGetValue(key, out var handler))
                    {
                        // A key that was searched before and found nothing returns null at once,
                        // without scanning the types again.
                        if (Activated.ContainsKey(key))
                            return null;

                        handler = FindHandler(device);
                        // The result of the first search is recorded, so FindHandler runs at most
                        // once per key.
                        Activated.TryAdd(key, handler != null);
                        if (handler != null)
                            Handlers.TryAdd(key, handler);
                    }

                    return handler;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only handlers that implement IDisposable are disposed, and their errors are ignored. The
        /// cache is not cleared.
        /// </summary>
        public void Dispose()
        {
            lock (Lock)
            {
                foreach (var item in Handlers.Values.OfType<IDisposable>())
                {
                    try
                    { item.Dispose(); }
                    catch { }
                }
            }
        }
    }
}
