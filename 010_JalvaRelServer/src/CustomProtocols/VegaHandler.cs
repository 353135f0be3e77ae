/*
 * Reads LoRa data for a device from a Vega server over a websocket and turns one archived dataset
 * into both a raw F73 block and a measure row. ReadData blocks on GetDataset, which clamps the
 * start time, connects, authenticates, fetches the archive up to now and parses the earliest
 * dataset after the start time. AddressRelatedList and CustomMeasure are the result shapes
 * returned by ReadData here and by the IEC 61850 handler.
 */
using JalvaRel.IO;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.Lora;
using JalvaRel.Server.DB;
using Modbus.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vega;
using Vega.Connector;
using Vega.Connector.Json;

namespace JalvaRel.Server.CustomProtocols {
  [HandlerDeviceType(VegaHandler.TYPE, CustomProtocolHandlerType.Default)]
  public class VegaHandler : ICustomProtocolHandler {
    public const string TYPE = "VEGA-Server";

    public string DeviceType => TYPE;

    public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;

    public string ProtocolId => null;

    public bool CanConvertValue => false;

    public bool CanLimitValue => false;

    /// <summary>
    /// Reads at most one dataset per call.
    /// </summary>
    public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc) {
      try {
        var res = GetDataset(device, readFrom);
        res.Wait();

        // An empty result is not treated as a failure while readFrom is less than two days old.
        // This check uses the caller's readFrom rather than the 30-day clamped one, so a start 40
        // days back with no data reports Disconnected.
        if (res.Result == null) {
          var ts = (DateTime.Now - readFrom);
          if (ts.TotalDays < 2) {
            return AddressRelatedList.Connected;
          }
          else {
            return AddressRelatedList.Disconnected;
          }          
        }
                
        var result = new AddressRelatedList() {
          BlockResult = new Function73ResultBlocks(),
          HasConnected = true
        };

        result.BlockResult.Time = res.Result.Time;
        result.BlockResult.Blocks.Add(new F73Block(
          res.Result.Raw,
          res.Result.Port,
          false
        ));

        var line = new CustomMeasure() {
          Time = res.Result.Time,
        };
        foreach (var rm in res.Result.AddressData) {
          line.Add(new KeyValuePair<uint, double>(rm.Address, rm.Value));
        }
        // Signal strength is stored as if it were register address 5000. If a parsed value already
        // uses 5000, that value is kept, because Add keeps the first.
        line.Add(new KeyValuePair<uint, double>(5000, res.Result.RSSI));
        result.Measures.Add(line);

        return result;
      }
      catch (Exception exc) {
        OutDebugMessage(exc, device.UniqueId);
        return AddressRelatedList.Disconnected;
      }
    }

    public static async Task<LoraDataset> GetDataset(DeviceInfo device, DateTime readFrom) {
      // The start time is clamped to 30 days before now.
      var limit = DateTime.Now.Subtract(TimeSpan.FromDays(30));
      if (readFrom < limit) {
        readFrom = limit;
      }

      // All three attributes are required; without them, null is returned without contacting the
      // server.
      if (device.Attributes.TryGetValue((int)AVDeviceAttribute.IP, out string ip) &&
        device.Attributes.TryGetValue((int)AVDeviceAttribute.Port, out string port) &&
        device.Attributes.TryGetValue((int)AVDeviceAttribute.LoraDevice, out string deviceId)) {

        using (var client = new VegaClient($"ws://{ip}:{port}")) {
          await client.ConnectAsync();
          // The credentials are the server-wide ones, not per device.
          await client.AuthAsync(ServerVariables.Factory.AuthUser, ServerVariables.Factory.AuthPass);

          if (!client.IsAuthorized) {
            throw new Exception("Authorization error");
          }

          var response = await client.GetArchiveDataAsync(deviceId, readFrom, DateTime.Now);

          if (response == null) {
            throw new Exception("Empty response!");
          }

          client.Close();

          // Picks the earliest dataset more than one second after readFrom, comparing in local
          // time. For example, with readFrom at 10:00:00, a dataset at 10:00:00.5 is skipped and
          // one at 10:00:02 is taken.
          var firstDataset = response.Datasets
            .Where(s => s.Time.ToLocalTime() > readFrom.AddSeconds(1))
            .OrderBy(d => d.Time)
            .FirstOrDefault();

          if (firstDataset != null) {
            return LoraDataParserManager.Parse(firstDataset.DataAsByteArray(), firstDataset.Time.ToLocalTime(), response.AppEUI, firstDataset.Port, firstDataset.Rssi);
          }
        }
      }

      return null;
    }

    private static void OutDebugMessage(Exception exc, long device) {
      ServerLog.Instance.Write("VEGA: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device);
    }
  }

  public sealed class AddressRelatedList {
    private readonly List<DeviceCondition> _errorMessages = new List<DeviceCondition>();
    public List<DeviceCondition> ErrorMessages => _errorMessages;

    private readonly List<CustomMeasure> _measures = new List<CustomMeasure>();
    public List<CustomMeasure> Measures => _measures;

    public bool HasConnected { get; set; }

    public bool IsFaulted { get; set; }

    /// <summary>
    /// Each of these properties builds a new instance on every access, so a caller can change the
    /// one it gets without affecting others.
    /// </summary>
    public static AddressRelatedList Disconnected => new AddressRelatedList() { HasConnected = false };
    public static AddressRelatedList Connected => new AddressRelatedList() { HasConnected = true };
    public static AddressRelatedList Faulted => new AddressRelatedList() { HasConnected = true, IsFaulted = true };

    public Function73ResultBlocks BlockResult { get; set; }
  }

  public sealed class CustomMeasure {
    private readonly Dictionary<uint, double> _values = new Dictionary<uint, double>();

    public DateTime Time { get; set; }
        
    public Dictionary<uint, double> Values => _values;
    public Dictionary<uint, DateTime> Times { get; } = new Dictionary<uint, DateTime>();
    public Function73ResultBlocks BlockResult { get; set; }

    public void AddRange(IEnumerable<KeyValuePair<uint, double>> values) {
      foreach (var c in values) {
        Add(c);
      }
    }

    /// <summary>
    /// Keeps the first value per address and ignores later duplicates.
    /// </summary>
    public void Add(KeyValuePair<uint, double> value) {
      if (!_values.ContainsKey(value.Key)) {
        _values.Add(value.Key, value.Value);
      }
    }
  }
}
