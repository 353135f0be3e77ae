/*
 * Describes one stretch of a distributed object, between From and To on a device channel, with its
 * joints and measured values. JoinValues and GetMax take the same lock while they read or change
 * the values. Owner and Index link the segment back to its DistObject's segment list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using netExtensionsLib;

namespace JalvaRel.CommonObjects {
  public class DistSegment : TreeElement {
    /// <summary>
    /// Values at or below this count as empty and are skipped by GetMax.
    /// </summary>
    public const Double NULL_TEMPERATURE = -273.15;
    private List<DistJoint> _joints = new List<DistJoint>();
    private readonly List<DistValue> _values = new List<DistValue>();
    private readonly Object _lock = new object();
    private DateTime _lastTime = new DateTime(2000, 1, 1);

    public DistSegment(DistObject owner) {
      Owner = owner;
    }

    /// <summary>
    /// Half the error widens each side, so From 100, To 200 and error 10 accept 95 to 205. From is
    /// used as the lower bound exactly as stored.
    /// </summary>
    public Boolean IsFits(double distance, double error) {
      var errPart = error / 2;
      if (distance < From - errPart) {
        return false;
      }
      if (distance > To + errPart) {
        return false;
      }

      return true;
    }

    [XmlIgnore]
    public double Min {
      get { return Math.Min(From, To); }
    }

    [XmlIgnore]
    public double Max {
      get { return Math.Max(From, To); }
    }

    public Boolean IsInverted => From > To;

    public String Settings { get; set; }

    public DistObject Owner { get; private set; }
    public UInt32 Id { get; set; }
    public UInt32 DeviceId { get; set; }
    public String Name { get; set; }
    public double From { get; set; }
    public double To { get; set; }
    public UInt32 Channel { get; set; }

    public List<DistJoint> Joints {
      get { return _joints; }
      set { _joints = value; }
    }

    public List<DistValue> Values => _values;

    /// <summary>
    /// Null or empty input changes nothing. A batch larger than the stored list replaces it with
    /// clones. Otherwise points are matched on distance rounded to two decimals and take the new
    /// value and time, and unmatched points are dropped.
    /// </summary>
    public void JoinValues(List<DistValue> data) {
      lock (_lock) {
        if (data != null && data.Count > 0) {
          LastTime = data.Max(i => i.Time);

          if (Values.Count < data.Count) {
            Values.Clear();
            Values.AddRange(data.Select(i => i.Clone()));
            return;
          }

          foreach (var i in data.Join(Values, a => Math.Round(a.Distance, 2), b => Math.Round(b.Distance, 2), (a, b) => new { a, b })) {
            i.b.Value = i.a.Value;
            i.b.Time = i.a.Time;
          }
        }
      }
    }

    public DateTime LastTime {
      get { return _lastTime; }
      set { _lastTime = value; }
    }

    public Double Order { get; set; }

    public Double Offset { get; set; }

    public Object Tag { get; set; }

    /// <summary>
    /// Position among the owner's segments sorted by Order; it equals the segment count when this
    /// segment is not in the list.
    /// </summary>
    public Int32 Index {
      get {
        var res = 0;
        var lst = Owner.Segments.OrderBy(s => s.Order);
        foreach (var segment in lst) {
          if (segment == this) {
            return res;
          }
          res++;
        }
        return res;
      }
    }

    public Boolean HasStartJoints => _joints.Any(j => j.IsStartRelated);

    public Boolean HasEndJoints => _joints.Any(j => j.IsEndRelated);

    /// <summary>
    /// Returns the distance and value of the highest reading above NULL_TEMPERATURE, or null when
    /// there is none.
    /// </summary>
    public Tuple<Double, Double> GetMax() {
      lock (_lock) {
        var list = Values.Where(v => v.Value > NULL_TEMPERATURE);
        var val = list.OrderByDescending(i => i.Value).FirstOrDefault();
        if (val == null) {
          return null;
        }
        return new Tuple<double, double>(val.Distance, val.Value);
      }
    }

    public override string ToString() {
      return $"{From:0}-{To:0}";
    }
  }
}
