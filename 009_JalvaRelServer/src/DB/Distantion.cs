/*
 * Models a monitored line as an object made of segments, each tied to a device channel, a From/To
 * range, joints and cable temperature settings. GetVop derives a Vop value between two channels'
 * segments: the source segment's value when no air/cable joint lies between them, otherwise an
 * average of per-segment values weighted around those joints. When either channel has no segment
 * it returns NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using JalvaRel.Data;

namespace JalvaRel.Server.DB
{
    public sealed class DistObject
    {
        private readonly List<DistSegment> _segments = new List<DistSegment>();

        public uint Id { get; set; }
        public List<DistSegment> Segments { get { return _segments; } }


        /// <summary>
        /// Finds the first segment of each device/channel pair and takes the segments whose From
        /// lies between the two From values. A segment with no air/cable joint contributes its own
        /// Vop, one whose first such joint lies in that range contributes a weighted value, and one
        /// whose joint lies outside contributes nothing.
        /// </summary>
        public double GetVop(uint sDevice, int sChannel, uint tDevice, int tChannel)
        {
            var source = Segments.FirstOrDefault(s => s.DeviceId == sDevice && s.Channel == sChannel);
            var target = Segments.FirstOrDefault(s => s.DeviceId == tDevice && s.Channel == tChannel);
            if (source != null && target != null)
            {
                var min = Math.Min(source.From, target.From);
                var max = Math.Max(source.From, target.From);
                var segs = Segments.Where(s => s.From >= min && s.From <= max).ToArray();
                // Without any air/cable joint in the range, the source segment's Vop is returned
                // unchanged.
                if (segs.SelectMany(s => s.Joints).Any(j => j.Type == Joint.AirToCable || j.Type == Joint.CableToAir))
                {
                    var vops = new List<double>();
                    foreach (var seg in segs)
                    {
                        var vop = seg.Settings.Vop;
                        double a = 0;
                        double b = 0;
                        var jt =
                            seg.Joints.FirstOrDefault(s => s.Type == Joint.AirToCable || s.Type == Joint.CableToAir);
                        if (jt != null)
                        {
                            if (jt.Distance >= min && jt.Distance <= max)
                            {
                                if (jt != null)
                                {
                                    {
                                        // For CableToAir, a is the length before the joint and b
                                        // after it; for AirToCable they are swapped.
                                        if (jt.Type == Joint.CableToAir)
                                        {
                                            a = Math.Abs(jt.Distance - seg.From);
                                            b = Math.Abs(seg.To - jt.Distance);
                                        }
                                        else
                                        {
                                            b = Math.Abs(jt.Distance - seg.From);
                                            a = Math.Abs(seg.To - jt.Distance);
                                        }
                                    }
                                    // Weighted mean of the segment's Vop over length a and 1.05
                                    // over length b; e.g. Vop 0.9, a 300, b 100 gives (270 + 105)
                                    // / 400 = 0.9375. When a and b are both zero the result is
                                    // NaN.
                                    var kaer = (vop * a + 1.05 * b) / (a + b);
                                    vops.Add(kaer);
                                }
                                else
                                {
                                    vops.Add(vop);
                                }
                            }
                        }
                        else
                        {
                            vops.Add(vop);
                        }
                    }

                    // Reached when every segment in range had its joint outside the range; the
                    // source segment's Vop is used.
                    if (vops.Count == 0)
                        return source.Settings.Vop;

                    return vops.Average();
                }
                return source.Settings.Vop;
            }
            return double.NaN;
        }
    }

    /// <summary>
    /// Type holds one of these constants; only CableToAir and AirToCable change GetVop, and
    /// Distance is compared with segment From/To positions.
    /// </summary>
    public class Joint
    {
        public const int Default = 0;
        public const int SingleType = 1;
        public const int MultipleType = 2;
        public const int CableToAir = 3;
        public const int AirToCable = 4;
        public double Distance { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// The owner is fixed at construction; Settings can be replaced, while TemperatureInfo stays
    /// the same instance for the segment's life.
    /// </summary>
    public class DistSegment
    {
        private readonly DistObject _owner;
        public List<Joint> Joints { get; set; } = new List<Joint>();
        private CableTemperatureSettings _settings = new CableTemperatureSettings();
        private readonly CalculatedTemperatureInfo _temperatureInfo = new CalculatedTemperatureInfo();
        public DistSegment(DistObject owner)
        {
            _owner = owner;
        }

        public DistObject Owner
        {
            get
            {
                return _owner;
            }
        }
        public uint Id { get; set; }
        public uint DeviceId { get; set; }
        public uint Channel { get; set; }
        public double From { get; set; }
        public double To { get; set; }
        /// <summary>
        /// Left out of XML serialization because it is derived from From and To.
        /// </summary>
        [XmlIgnore]
        public double Min
        {
            get
            {
                return Math.Min(From, To);
            }
        }
        public int Order { get; set; }
        public int Offset { get; set; }

        public CableTemperatureSettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public CalculatedTemperatureInfo TemperatureInfo
        {
            get
            {
                return _temperatureInfo;
            }
        }

        /// <summary>
        /// Formats the range as From-To, e.g. "100-250".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}-{1}", From, To);
        }
    }
}
