/*
 * Picks and caches the protocol handler for a device. GetHandler builds a key from the device type
 * and its CustomProtocol attribute, using "DEFAULT" when the attribute is absent. On a first miss,
 * FindHandler scans HandlerTypes in list order and creates an instance of the first type whose
 * attribute matches. A lookup that finishes records its outcome in Activated, so a key with no
 * handler keeps returning null without rescanning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.CustomProtocols {
  public class CustomProtocolProcessor : IDisposable {
    public static CustomProtocolProcessor Factory { get;  } = new CustomProtocolProcessor();
    public List<Type> HandlerTypes { get; } = new List<Type>() {
      typeof(TGA7ProtocolHandler),
      typeof(AstroHandler),
      typeof(AstroHandlerV3),
      typeof(AstroV2Handler),
      typeof(VegaHandler),
      typeof(DALNORIODeviceReader),
      typeof(GLBMQTTReaderVM100),
      typeof(GLBMQTTReaderCB100),
      typeof(AppLevel.DATMQTTHandler),
      typeof(CustomHandler61850)
    };
    private Type AttributeType { get; } = typeof(HandlerDeviceTypeAttribute);

    private ConcurrentDictionary<string, ICustomProtocolHandler> Handlers { get; } = new ConcurrentDictionary<string, ICustomProtocolHandler>();
    private ConcurrentDictionary<string, bool> Activated { get; } = new ConcurrentDictionary<string, bool>();

    private object Lock { get; } = new object();
    /// <summary>
    /// For example, a device of type "X" with CustomProtocol "IEC 61850 MMS Client" gets the key
    /// "X::IEC 61850 MMS Client". Any exception maps to "ERROR", so all such devices share one key.
    /// </summary>
    private static string GetKey(DB.DeviceInfo device) {
      try {
        string protocolId = "DEFAULT";
        if (device.Attributes.ContainsKey((int)AVDeviceAttribute.CustomProtocol)) {
          protocolId = device.Attributes[(int)AVDeviceAttribute.CustomProtocol];
        }

        return device.Type + "::" + protocolId;

      }
      catch {
        return "ERROR";
      }
    }

    private ICustomProtocolHandler FindHandler(DB.DeviceInfo device) {
      try {
        string protocol = "DEFAULT";
        if (device.Attributes.ContainsKey((int)AVDeviceAttribute.CustomProtocol)) {
          protocol = device.Attributes[(int)AVDeviceAttribute.CustomProtocol];
        }

        foreach (var type in HandlerTypes) {
          var attrs = type.GetCustomAttributes(AttributeType, false).OfType<HandlerDeviceTypeAttribute>().ToList();
          if (attrs.Count == 0) {
            continue;
          }

          // Within one type, a protocol match is preferred over a device-type match. Types are
          // still scanned in list order, though, so an earlier type matching by device type beats
          // a later one matching by protocol.
          var attr = attrs.FirstOrDefault(a => a.Type == CustomProtocolHandlerType.ProtocolBased && a.ProtocolId == protocol);
          if (attr == null)
            attr = attrs.FirstOrDefault(a => a.Type == CustomProtocolHandlerType.Default && a.DeviceType == device.Type);

          if (attr != null) {
            // Needs a parameterless constructor; a type that is not an ICustomProtocolHandler
            // gives null here.
            return Activator.CreateInstance(type) as ICustomProtocolHandler;
          }
        }

        return null;
      }
      catch {
        throw;
      }
    }
    public ICustomProtocolHandler GetHandler(DB.DeviceInfo device) {
      lock (Lock) {
        try {
          string key = GetKey(device);

          ICustomProtocolHandler handler;
          if (!Handlers.TryGetValue(key, out handler)) {
            // A key already seen without a handler returns null at once.
            if (Activated.ContainsKey(key)) {
              return null;
            }
            handler = FindHandler(device);
            Activated.TryAdd(key, handler != null);
            if (handler != null) {
              Handlers.TryAdd(key, handler);
            }
          }

          return handler;
        }
        catch {
          return null;
        }
      }
    }
    /// <summary>
    /// Disposes each cached handler that is IDisposable and ignores their errors.
    /// </summary>
    public void Dispose() {
      lock (Lock) {
        foreach (var h in Handlers.Values.OfType<IDisposable>()) {
          try {
            h.Dispose();
          }
          catch {

          }
        }
      }
    }
  }
}
