/*
 * Polls IEC 61850 devices over MMS and turns their signal values into measure rows keyed by
 * register address. The handler keeps one Device61850 per device id, built from the device's IP,
 * port and configured signal paths. It keeps one Connection61850 per "ip:port" endpoint, so
 * devices at the same endpoint share one connection and its lock. On each read, every signal path
 * not yet resolved is browsed once to find its value, time and quality leaves, and the result is
 * stored on its IedVariableInfo. Later reads go straight to those leaves, and a read in which
 * every item fails marks the connection inactive so that the next call reconnects.
 */
using JalvaRel.Server.DB;
using IEC61850.Client;
using IEC61850.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalvaRel.Server.CustomProtocols {

  [HandlerDeviceType(null, CustomProtocolHandlerType.ProtocolBased, "IEC 61850 MMS Client")]
  public class CustomHandler61850 : ICustomProtocolHandler, IDisposable {
    /// <summary>
    /// Per-device configuration keyed by device id, filled on a device's first successful ReadData
    /// and not rebuilt by this class afterwards.
    /// </summary>
    public ConcurrentDictionary<long, Device61850> Devices { get; } = new ConcurrentDictionary<long, Device61850>();
    /// <summary>
    /// Shared by every device whose IP and port give the same "ip:port" key.
    /// </summary>
    public ConcurrentDictionary<string, Connection61850> Connections { get; } = new ConcurrentDictionary<string, Connection61850>();
    public CustomProtocolHandlerType Type => CustomProtocolHandlerType.ProtocolBased;
    public string ProtocolId => "IEC 61850 MMS Client";

    public bool CanConvertValue => false;

    public bool CanLimitValue => false;

    public string DeviceType => null;

    public void Dispose() {
    }

    /// <summary>
    /// Returns null when the device has no registers or lacks the IP or Port attribute; nothing is
    /// cached in that case, so the check repeats on every call. Any exception, such as a
    /// non-numeric Port in Init, is logged and also yields null, and because the device is added
    /// only after Init succeeds, it is retried next time.
    /// </summary>
    public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc) {
      try {
        Device61850 iedDevice;
        if (!Devices.TryGetValue(device.Id, out iedDevice)) {
          if (device.Registers.Count > 0 && device.Attributes.ContainsKey((int)AVDeviceAttribute.IP) && device.Attributes.ContainsKey((int)AVDeviceAttribute.Port)) {
            iedDevice = new Device61850(device.Id);
            iedDevice.Init(device);
            Devices.TryAdd(device.Id, iedDevice);
          }
        }

        if (iedDevice == null) {
          return null;
        }

        Connection61850 connection;
        // The connection is created unconnected here; Read connects it on demand.
        if (!Connections.TryGetValue(iedDevice.Key, out connection)) {
          connection = new Connection61850(iedDevice.Ip, iedDevice.Port);
          Connections.TryAdd(iedDevice.Key, connection);
        }

        return connection.Read(device, iedDevice);
      }
      catch (Exception exc) {
        ServerLog.Instance?.Write("61850: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        return null;
      }
    }
  }

  public class Connection61850 : IDisposable {
    public object Lock { get; } = new object();
    public Connection61850(string ip, int port) {
      Ip = ip;
      Port = port;
      Key = $"{Ip}:{Port}";
    }

    public IedConnection Connection { get; private set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Probes the path with the ST constraint first and, if that throws, with MX; fc reports the
    /// constraint that answered. When both throw, null is returned and fc is left as MX.
    /// </summary>
    public MmsVariableSpecification GetSpecification(string path, out FunctionalConstraint fc) {
      fc = FunctionalConstraint.ST;

      try {
        fc = FunctionalConstraint.ST;
        return Connection.GetVariableSpecification(path, FunctionalConstraint.ST);
      }
      catch {
        try {
          fc = FunctionalConstraint.MX;
          return Connection.GetVariableSpecification(path, FunctionalConstraint.MX);
        }
        catch {
          return null;
        }
      }
    }



    /// <summary>
    /// Walks the specification tree depth-first and records only non-structure leaves, keyed by
    /// full dotted path. For example, a structure at "LD0/MMXU1.TotW" with children mag{f}, q and t
    /// yields "LD0/MMXU1.TotW.mag.f", "LD0/MMXU1.TotW.q" and "LD0/MMXU1.TotW.t". A path already
    /// present stops the descent there.
    /// </summary>
    private void GetAllChildren(MmsVariableSpecification parent, string currentPath, string basePath, Dictionary<string, VSpec> children) {
      if (parent == null) {
        return;
      }

      if (!children.ContainsKey(currentPath)) {

        var n = new VSpec(parent, currentPath, basePath);
        if (n.Type != MmsType.STRUCTURE) {
          children.Add(currentPath, n);
        }
        else {
          foreach (MmsVariableSpecification mvs in parent) {
            GetAllChildren(mvs, currentPath + "." + mvs.GetName(), basePath, children);
          }
        }
      }
    }


    /// <summary>
    /// Возвращает имя дочернего компонента, содержащего время.
    /// </summary>
    private static void GetTimeAndQuality(ref string timePath, ref string qualityPath, Dictionary<string, VSpec> children, string basePath) {

      // Matches only the leaf whose path relative to basePath is exactly "t", so a nested "x.t"
      // does not count. The ref parameters keep their previous value when nothing matches.
      var t = children.Values.FirstOrDefault(c => c.PathPelative == "t" && c.Path.Contains(basePath));
      if (t != null) {
        timePath = t.Path;
      }

      var q = children.Values.FirstOrDefault(c => c.PathPelative == "q" && c.Path.Contains(basePath));
      if (q != null) {
        qualityPath = q.Path;
      }
    }

    /// <summary>
    /// Finds the value leaf, then the time and quality leaves, for one signal. It succeeds only
    /// when both a value path and a time path are found, and valuePath and type may still be set
    /// when it fails.
    /// </summary>
    private bool ReadSpecByType(MmsVariableSpecification spec, string basePath, ref string valuePath, ref string timePath, ref string qualityPath, ref MmsType type, params string[] possibleChildrenValue) {

      var children = new Dictionary<string, VSpec>();
      GetAllChildren(spec, basePath, basePath, children);

      // When the signal path is itself a leaf, it is its own value, for example a configured
      // "LD0/XCBR1.Pos.stVal".
      if (children.TryGetValue(basePath, out VSpec specValue)) {
        valuePath = specValue.Path;
        type = specValue.Type;
      }
      else {
        // Otherwise the first leaf met in the dictionary's enumeration whose relative path is a
        // candidate wins, so the order of the candidate list does not rank them.
        foreach (var c in children.Values) {
          if (possibleChildrenValue.Contains(c.PathPelative)) {
            valuePath = c.Path;
            type = c.Type;
            break;
          }
        }
      }

      GetTimeAndQuality(ref timePath, ref qualityPath, children, basePath);

      // Time sits beside the value in the parent data object, so when the signal points at the
      // value itself, its known suffix is stripped and the parent is browsed. For example,
      // "LD0/XCBR1.Pos.stVal" loses ".stVal", and "LD0/XCBR1.Pos" is then searched for "t" and
      // "q".
      if (String.IsNullOrEmpty(timePath) && !String.IsNullOrEmpty(valuePath)) {

        var ppath = valuePath;
        // Each candidate suffix is stripped at most once, in list order. For MX, a value "X.mag.f"
        // loses ".mag.f" because "mag.f" is tried before "f".
        foreach (var p in possibleChildrenValue) {
          var txt = "." + p;
          if (ppath.EndsWith(txt)) {
            ppath = ppath.Remove(ppath.Length - txt.Length, txt.Length);
          }
        }

        // Skipped when nothing was stripped, because that node has already been searched.
        if (ppath != basePath) {
          var similarSpec = GetSpecification(ppath, out FunctionalConstraint pfc);
          if (similarSpec != null) {
            children.Clear();
            GetAllChildren(similarSpec, ppath, ppath, children);
            // The filter uses the parent path, so leaves under that parent count.
            GetTimeAndQuality(ref timePath, ref qualityPath, children, ppath);
          }
        }
      }

      return !String.IsNullOrEmpty(valuePath) && !String.IsNullOrEmpty(timePath);
    }

    /// <summary>
    /// Picks the value candidates by constraint: ST looks for "stVal", and MX looks for a
    /// magnitude's float or integer leaf. Any other constraint, or a null spec, returns false with
    /// all paths null and type FLOAT.
    /// </summary>
    public bool ReadVariableSpecification(MmsVariableSpecification spec, FunctionalConstraint fc, string basePath, out string valuePath, out string timePath, out string qualityPath, out MmsType type) {
      valuePath = null;
      timePath = null;
      qualityPath = null;
      type = MmsType.FLOAT;

      if (spec == null) {
        return false;
      }
      
      switch (fc) {
        case FunctionalConstraint.ST:
          return ReadSpecByType(spec, basePath, ref valuePath, ref timePath, ref qualityPath, ref type, ValuePathsST);
        case FunctionalConstraint.MX:
          return ReadSpecByType(spec, basePath, ref valuePath, ref timePath, ref qualityPath, ref type, "mag.f", "mag.i", "f", "i");
      }
            

      return false;
    }
    private static string[] ValuePathsMX { get; } = new string[] { "mag" };
    private static string[] ValuePathsMXSub { get; } = new string[] { "f", "i" };
    private static string[] ValuePathsST { get; } = new string[] { "stVal" };

    private static string[] ValuePathsSTSub { get; } = new string[] { };

    private class VSpec {
      public VSpec(MmsVariableSpecification source, string path, string basePath) {
        Source = source;
        Name = source.GetName();
        Type = source.GetType();
        Path = path;
        // The relative path is the full path with basePath removed and dots trimmed.
        // "LD0/MMXU1.TotW.mag.f" under "LD0/MMXU1.TotW" gives "mag.f", and the base itself gives
        // an empty string.
        PathPelative = path?.Replace(basePath, string.Empty)?.Trim('.');
      }

      public string Path { get; }
      public string PathPelative { get; }
      public MmsVariableSpecification Source { get; }
      public string Name { get; }
      public MmsType Type { get; }

      public override string ToString() {        
        return $"{PathPelative} ({Type.ToString()})";
      }
    }

    /// <summary>
    /// Runs under the connection's lock, so devices sharing an endpoint are read one at a time.
    /// Returns Disconnected when no connection can be made, when every joined item throws, and when
    /// no item joins at all, since both counters are then zero.
    /// </summary>
    public AddressRelatedList Read(DeviceInfo device, Device61850 iedDevice) {
      try {
        lock (Lock) {
          var canGetReadTimeFromIec = false;
          // Device-reported time is read only when this attribute is absent or not "1"; otherwise
          // each value gets the poll's own time.
          if (device.Attributes.ContainsKey((int)AVDeviceAttribute.ReadTimeFromIEC) && device.Attributes[(int)AVDeviceAttribute.ReadTimeFromIEC] == "1") {
            canGetReadTimeFromIec = true;
          }
          device.UseReadTime = false;
          if (!IsActive) {
            Connect();
          }

          if (Connection == null) {
            return AddressRelatedList.Disconnected;
          }

          var now = DateTime.Now;
          // Pairs each configured path with the register whose Address equals the path's key;
          // paths and registers without a partner are left out.
          var items = iedDevice.Paths.Join(device.Registers, a => (uint)a.Key, b => b.Address, (a, b) => new { P = a, R = b });

          // HasConnected becomes true only once some item yields a number.
          var result = new AddressRelatedList() {
            HasConnected = false
          };
          var line = new CustomMeasure();
          int errorCnt = 0;
          int total = 0;
          foreach (var item in items) {
            total++;
            var path = item.P;
            try {

              // Resolution runs once per path: its outcome, or the "$$$$$" marker when no usable
              // value leaf is found, keeps IsUndefined false from then on. A null specification
              // skips the item without marking it, so it is retried on the next read.
              if (path.Value.IsUndefined) {
                var spec = GetSpecification(path.Value.Path, out FunctionalConstraint fc);
                if (spec == null) {
                  ServerLog.Instance?.Write("61850: Unable to get variable specification (" + path.Value.Path + ")!", ServerLogType.DataRead, ServerLogGroup.Error);
                  continue;
                }

                path.Value.FC = fc;

                // The found paths are stored only when both a value leaf and a time leaf exist; a
                // value without a time leaf falls through to the marker below.
                if (this.ReadVariableSpecification(
                  spec, 
                  fc, 
                  path.Value.Path, 
                  out string valuePath, 
                  out string timePath, 
                  out string qualityPath,
                  out MmsType vt)) {
                  
                  path.Value.ValuePath = valuePath;
                  path.Value.ValueType = vt;
                  path.Value.QualityPath = qualityPath;
                  path.Value.TimePath = timePath;
                }

                if (String.IsNullOrEmpty(path.Value.ValuePath)) {
                  path.Value.ValuePath = "$$$$$";
                }
              }

              if (String.IsNullOrEmpty(path.Value.ValuePath) || path.Value.ValuePath == "$$$$$") {
                continue;
              }

              var value = Connection.ReadValue(path.Value.ValuePath, path.Value.FC);
              var valRes = path.Value.GetValue(value);

              // NaN comes from a null value or an unsupported MMS type, and it drops the item
              // without counting it as an error.
              if (!Double.IsNaN(valRes)) {
                result.HasConnected = true;
                result.IsFaulted = false;

                var time = now;
                if (!String.IsNullOrEmpty(path.Value.TimePath) && !canGetReadTimeFromIec) {
                  var timeValue = Connection.ReadValue(path.Value.TimePath, path.Value.FC);
                  // Only a UTC_TIME leaf replaces the poll time, and it is converted to local
                  // time.
                  if (timeValue.GetType() == MmsType.UTC_TIME) {
                    time = timeValue.GetUtcTimeAsDateTimeOffset().DateTime.ToLocalTime();
                  }
                }

                if (!String.IsNullOrEmpty(path.Value.QualityPath)) {
                  var quality = Connection.ReadQualityValue(path.Value.QualityPath, path.Value.FC);
                  // A quality other than GOOD drops the value, even though HasConnected has
                  // already been set.
                  if (quality != null && quality.Validity != Validity.GOOD) {
                    continue;
                  }
                }

                // The row's time ends up as that of the last value accepted, while per-address
                // times are kept in Times. The first value for an address wins.
                line.Time = time;
                if (!line.Values.ContainsKey(item.R.Address)) {
                  line.Values.Add(item.R.Address, valRes);
                }

                if (!line.Times.ContainsKey(item.R.Address)) {
                  line.Times.Add(item.R.Address, time);
                }
              }
            }
            catch(Exception exc) {
              // Errors are counted so that a dead connection can be told apart from single bad
              // items.
              errorCnt++;
              ServerLog.Instance?.Write("61850: ("+ path.Value?.Path + ")" + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
            }
          }

          // IsActive is cleared so that the next Read reconnects.
          if (errorCnt == total) {
            IsActive = false;
            return AddressRelatedList.Disconnected;
          }

          result.Measures.Add(line);
          return result;
        }
      }
      catch (IEC61850.Client.IedConnectionException exc) {
        IsActive = false;
        ServerLog.Instance?.Write("61850: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        return AddressRelatedList.Disconnected;
      }
      catch (Exception exc) {
        ServerLog.Instance?.Write("61850: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        return AddressRelatedList.Disconnected;
      }
    }

    /// <summary>
    /// Registered on each new connection so that a closed link makes the next Read reconnect.
    /// </summary>
    void StateChangedHandler(IedConnection connection, IedConnectionState newState) {
      if (newState == IedConnectionState.IEDCONNECTION_STATE_CLOSED) {
        IsActive = false;
      }
    }
    public void Connect() {
      lock (Lock) {
        if (IsActive) {
          return;
        }

        try {
          // Drops any previous connection first; the lock is reentrant, so Dispose can take it
          // again here. On failure, Connection is left null, which Read reports as Disconnected.
          Dispose();
          Connection = new IedConnection();
          Connection.InstallStateChangedHandler(StateChangedHandler);
          Connection.Connect(Ip, Port);
          Connection.GetMmsConnection();
          IsActive = true;
        }
        catch (Exception exc) {
          Dispose();
          ServerLog.Instance?.Write("61850: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }
      }
    }
    public string Ip { get; }
    public int Port { get; }

    public string Key { get; set; }

    /// <summary>
    /// Errors while closing are swallowed, and Connection is null afterwards in every case.
    /// </summary>
    public void Dispose() {
      lock(Lock) {
        try {
          IsActive = false;
          Connection?.Dispose();
        }
        catch {

        }
        finally {
          Connection = null;
        }
      }
    }
  }

  public class Device61850 {
    /// <summary>
    /// Signal paths in MMS form, keyed by the same number that Read matches against register
    /// addresses.
    /// </summary>
    public ConcurrentDictionary<int, IedVariableInfo> Paths { get; } = new ConcurrentDictionary<int, IedVariableInfo>();
    public Device61850(long id) {
      Id = id;
    }

    /// <summary>
    /// Paths already present are kept, so a repeated Init only adds new signals. Convert.ToInt32
    /// throws on a non-numeric port before Key is set.
    /// </summary>
    public void Init(DeviceInfo device) {
      Ip = device.Attributes[(int)AVDeviceAttribute.IP];
      Port = Convert.ToInt32(device.Attributes[(int)AVDeviceAttribute.Port]);

      var sclPaths = DataStorageService.Current.GetSclPathsOfSignals(device.Registers.Select(r => r.Id).ToArray());

      foreach (var sclPath in sclPaths) {
        if (!Paths.ContainsKey(sclPath.Key)) {
          var path = sclPath.Value;
          // Turns an "LD$LN$DO..." path into "LD/LN.DO...": the first segment is followed by "/",
          // the others are joined by ".". For example "LD0$MMXU1$TotW" becomes "LD0/MMXU1.TotW";
          // a functional constraint after the LN is dropped, so "LD0$MMXU1$MX$TotW" gives the same.
          if (path.Contains("$")) {
            // Only the third segment is tested against the constraint names.
            var pathSplit = path.Split('$').Where((s, i) => i != 2 || !Enum.IsDefined(typeof(FunctionalConstraint), s)).ToArray();
            var sBuilder = new StringBuilder();
            for (int n = 0; n < pathSplit.Length; n++) {
              sBuilder.Append(pathSplit[n]);
              if (n == 0) {
                sBuilder.Append("/");
              }
              else if (n < (pathSplit.Length - 1)) {
                sBuilder.Append(".");
              }
            }

            path = sBuilder.ToString();
          }
          Paths.TryAdd(sclPath.Key, new IedVariableInfo(path));
        }
      }

      Key = $"{Ip}:{Port}";
    }

    public string Key { get; private set; }
    public string Ip { get; set; }
    public int Port { get; set; }
    public long Id { get; }
  }

  public class IedVariableInfo {

    public IedVariableInfo(string path) {
      Path = path;
    }

    /// <summary>
    /// The MX default is replaced by the constraint that answered during resolution in Read.
    /// </summary>
    public FunctionalConstraint FC { get; set; } = FunctionalConstraint.MX;
    public string Path { get; }

    /// <summary>
    /// Converts a read value to double: float and integer types convert directly, and booleans
    /// become 1 or 0. Null and any other type give NaN, which Read treats as no value.
    /// </summary>
    public double GetValue(MmsValue value) {
      if (value == null) {
        return Double.NaN;
      }

      switch (value.GetType()) {
        case MmsType.FLOAT:
          return value.ToFloat();
        case MmsType.INTEGER:
        case MmsType.UNSIGNED:
          return value.ToInt32();
        case MmsType.BOOLEAN:
          return value.GetBoolean() ? 1 : 0;
      }

      return Double.NaN;
    }

    public MmsType ValueType { get; set; }
    public string ValuePath { get; set; }
    public string TimePath { get; set; }
    public string QualityPath { get; set; }

    /// <summary>
    /// True until Read has resolved the path; the "$$$$$" marker keeps it false for paths that have
    /// no usable value.
    /// </summary>
    public bool IsUndefined => (String.IsNullOrEmpty(this.ValuePath) && String.IsNullOrEmpty(this.TimePath));
  }
}
