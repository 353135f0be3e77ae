using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalvaRel.CommonObjects;
using JalvaRel.Reporting;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// The thresholds in force: every usable setpoint of the signals of the devices the local role
    /// permits, each with the object of its device, and the object channels of the devices; with
    /// includeSubsystemReport also the subsystem bindings report, loaded in the culture given.
    /// </summary>
    public class ThresholdReport : IReport
    {
        public class ObjectSetpoint
        {
            public long ObjectId { get; set; }
            public Signal Signal { get; set; }
            public Setpoint Setpoint { get; set; }
        }

        public ThresholdReport(bool includeSubsystemReport, CultureInfo culture)
        {
            var devices = DataSourceAdapter.Current.GetRootObjects().SelectMany(o => o.GetInternalDevices())
                .Where(d => LocalRoleManager.Current.IsDeviceIdPermitted(d.Id));
            foreach (var device in devices)
                // A signal without setpoints has none loaded (null), as AllValuesReport takes it.
                foreach (var signal in device.GetSignals().Where(s => s.Setpoints != null))
                    foreach (var setpoint in signal.Setpoints.Where(s => s.CanUse))
                        Setpoints.Add(new ObjectSetpoint { ObjectId = device.Owner.Id, Signal = signal, Setpoint = setpoint });
            ChannelInfo.AddRange(SqlCommands.GetAllChannelInfo());
            if (includeSubsystemReport)
            {
                SubsystemReport = new SubsystemReport();
                SubsystemReport.Load(culture);
            }
        }

        public List<ObjectSetpoint> Setpoints { get; } = new List<ObjectSetpoint>();

        public List<DevicObjectChannelInfo> ChannelInfo { get; } = new List<DevicObjectChannelInfo>();

        public SubsystemReport SubsystemReport { get; }

        public bool HasContent => Setpoints.Count > 0;

        public bool IsDynamic => false;

        public DateTime Time { get; } = DateTime.Now;
    }
}
