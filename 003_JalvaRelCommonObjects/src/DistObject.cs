/*
 * Models a distributed object as segments tied to devices and channels, and measures between them.
 * Segments are looked up by device and channel, and a missing one yields NaN. GetVop averages a
 * caller-chosen segment value, blending in a fixed 1.05 for the air part of segments split by an
 * air/cable joint. GetDistance and GetDistanceForCable turn segment bounds, and joint positions
 * for cables, into lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using netExtensionsLib;

namespace JalvaRel.CommonObjects {
  public sealed class DistObject : TreeElement {
    public UInt32 Id { get; set; }
    public String Name { get; set; }
    public String Description { get; set; }
    public DistPhase Phase { get; set; }

    /// <summary>
    /// Takes the segments whose From lies between the two endpoints' From values. If none of them
    /// has an air/cable joint, the start segment's value is returned unchanged.
    /// </summary>
    public double GetVop(long sDevice, int sChannel, long tDevice, int tChannel, Func<DistSegment, double> vopSelector) {
      var startSeg = Segments.FirstOrDefault(s => s.DeviceId == sDevice && s.Channel == sChannel);
      var targetSeg = Segments.FirstOrDefault(s => s.DeviceId == tDevice && s.Channel == tChannel);
      if (startSeg != null && targetSeg != null) {
        var min = Math.Min(startSeg.From, targetSeg.From);
        var max = Math.Max(startSeg.From, targetSeg.From);

        var segments = Segments.Where(s => s.From >= min && s.From <= max).ToArray();

        if (segments.SelectMany(s => s.Joints).Any(j => j.Type == JointType.AirToCable || j.Type == JointType.CableToAir)) {
          var list = new List<double>();
          foreach (var segment in segments) {
            var startVop = vopSelector(segment);
            var airLen = 0.0;
            var cableLen = 0.0;

            // Only a segment's first air/cable joint counts. A segment whose joint lies outside
            // the endpoint range adds nothing to the average.
            var joint = segment.Joints.FirstOrDefault(s => s.Type == JointType.AirToCable || s.Type == JointType.CableToAir);
            if (joint == null) {
              list.Add(startVop);
            } else {
              if (joint.Distance >= min && joint.Distance <= max) {
                // With CableToAir, cable runs from From to the joint and air from the joint to To;
                // AirToCable swaps the two.
                if (joint.Type == JointType.CableToAir) {
                  cableLen = Math.Abs(joint.Distance - segment.From);
                  airLen = Math.Abs(segment.To - joint.Distance);
                } else {
                  airLen = Math.Abs(joint.Distance - segment.From);
                  cableLen = Math.Abs(segment.To - joint.Distance);
                }
                // Length-weighted blend: value 0.7 over 30 of cable and 70 of air gives (0.7*30 +
                // 1.05*70)/100 = 0.945.
                var value = (startVop * cableLen + 1.05 * airLen) / (cableLen + airLen);
                list.Add(value);
              }
            }
          }
          // Empty only when every segment had its joint outside the range, so the start segment's
          // value is used instead.
          if (list.Count == 0) {
            return vopSelector(startSeg);
          }
          return list.Average();
        }
        return vopSelector(startSeg);
      }

      return Double.NaN;
    }

    /// <summary>
    /// With at most two devices, the larger bound of each segment is compared, so 0-500 and 800-300
    /// give 300. Otherwise their From values are compared.
    /// </summary>
    public double GetDistance(long sDevice, int sChannel, long tDevice, int tDhannel) {
      var startSegment = Segments.FirstOrDefault(s => s.DeviceId == sDevice && s.Channel == sChannel);
      var targetSegment = Segments.FirstOrDefault(s => s.DeviceId == tDevice && s.Channel == tDhannel);

      if (startSegment != null && targetSegment != null) {
        if (Segments.Select(s => s.DeviceId).Distinct().Count() <= 2) {
          return Math.Abs(Math.Max(startSegment.From, startSegment.To) - Math.Max(targetSegment.From, targetSegment.To));
        }
        return Math.Abs(startSegment.From - targetSegment.From);
      }
      return Double.NaN;
    }

    /// <summary>
    /// Returns a cable length and its bounds through from and to, which stay -1 when no segment
    /// matches.
    /// </summary>
    public double GetDistanceForCable(long deviceId, int channel, out double from, out double to) {
      from = -1;
      to = -1;
      var targetSegment = Segments.FirstOrDefault(s => s.DeviceId == deviceId && s.Channel == channel);
      if (targetSegment == null) {
        return Double.NaN;
      }

      from = Math.Min(targetSegment.From, targetSegment.To);
      to = Math.Max(targetSegment.From, targetSegment.To);
      var count = Segments.Select(s => s.DeviceId).Distinct().Count();
      // One device, or two devices with no air/cable joints, counts as a single cable: the whole
      // span and the summed segment lengths are returned.
      if (count == 1 || (count <= 2 && !Segments.SelectMany(s => s.Joints).Any(j => j.Type == JointType.AirToCable || j.Type == JointType.CableToAir))) {
        from = Segments.Min(s => Math.Min(s.From, s.To));
        to = Segments.Max(s => Math.Max(s.From, s.To));
        return Segments.Sum(s => Math.Abs(s.From - s.To));
      }

      if (targetSegment.Joints.Count == 0) {
        return Math.Abs(targetSegment.To - targetSegment.From);
      }
      // A CableToAir joint ends the cable part, which is measured from the segment's From to the
      // first such joint.
      if (targetSegment.Joints.Any(j => j.Type == JointType.CableToAir)) {
        foreach (var joint in targetSegment.Joints) {
          if (joint.Type == JointType.CableToAir) {
            from = Math.Min(joint.Distance, targetSegment.From);
            to = Math.Max(joint.Distance, targetSegment.From);
            return Math.Abs(joint.Distance - targetSegment.From);
          }
        }
      }
      // For AirToCable, the cable starts at the last AirToCable joint of the segment just below
      // this one by lower bound. Without such a joint, the whole segment length is used.
      if (targetSegment.Joints.Any(j => j.Type == JointType.AirToCable)) {
        var segments = Segments.OrderBy(s => Math.Min(s.From, s.To)).ToArray();
        var index = segments.IndexOf(targetSegment);
        if (index > 0) {
          var oldSegment = segments[index - 1];
          double distanceOld = Double.NaN;
          var isOldCable = true;
          foreach (var joint in oldSegment.Joints) {
            if (joint.Type == JointType.AirToCable) {
              isOldCable = false;
              distanceOld = joint.Distance;
            }
          }
          if (!Double.IsNaN(distanceOld)) {
            from = Math.Min(distanceOld, targetSegment.From);
            to = Math.Max(distanceOld, targetSegment.From);
            return Math.Abs(targetSegment.From - distanceOld);
          }
        }
      }

      return Math.Abs(targetSegment.To - targetSegment.From);
    }
    public List<DistSegment> Segments { get; } = new List<DistSegment>();
  }
}
