/*
 * Builds a snapshot of current or historical values for each signal that has setpoints and creates
 * messages, on non-virtual devices the local role permits. Signals are grouped per device, their
 * values are fetched by address for the whole group in one call, and each value is joined back to
 * its signal by id into a SignalValue pair. Channel information is loaded alongside so that the
 * provider can filter by channel when writing. All work happens in the constructor, so the report
 * is complete once built.
 */
using JalvaRel.CommonObjects;
using JalvaRel.CommonInterfaces;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class AllValuesReport : IReport
	{
        private readonly List<DevicObjectChannelInfo> _channelInfo = new List<DevicObjectChannelInfo>();

        public AllValuesReport(ReportDescriprion description)
        {

            // The query is deferred; it first runs when it is grouped below.
            var signals =
	                DataSourceAdapter.Current.GetRootObjects().SelectMany(o => o.GetInternalDevices())
	                    .Where(d => LocalRoleManager.Current.IsDeviceIdPermitted(d.Id))
	                    .Where(d => !d.IsVirtual)
	                    .SelectMany(d => d.GetSignals())
	                    .Where(s => s.Setpoints != null && s.Setpoints.Any() && s.CreateMessage);
            var allV = new List<SignalValue>();
            // Grouping by DeviceUniqueNumber lets one data source call fetch every address of a
            // device.
            foreach (var hParametersByDevice in signals.GroupBy(s => s.Device.DeviceUniqueNumber))
            {
                // With TimeToGenerate set, values as of that moment are read; otherwise the plain
                // by-address read is used.
                var exv = description.TimeToGenerate.HasValue
                    ? DataSourceAdapter.Current.GetDeviceValuesByAddrsOnDate(hParametersByDevice.Key,
                        hParametersByDevice.Select(g => g.Address), description.TimeToGenerate.Value)
                    : DataSourceAdapter.Current.GetDeviceValuesByAddrs(hParametersByDevice.Key,
                        hParametersByDevice.Select(g => g.Address));

                // Inner join: a signal with no returned value is dropped, and so is a value whose
                // SignalId matches no signal in the group.
                var valuedSignalses = exv.Join(hParametersByDevice, a => a.SignalId, b => b.Id,
                    (a, b) => new SignalValue { Signal = b, Value = a });

	                allV.AddRange(valuedSignalses);
            }
            _channelInfo.AddRange(SqlCommands.GetAllChannelInfo());
            Values = allV;
        }

	    #region IReport Members

	    /// <summary>
	    /// Reports content even when Values is empty.
	    /// </summary>
	    public bool HasContent => true;
	    /// <summary>
	    /// Gives the moment the property is read, not the moment the values were fetched.
	    /// </summary>
	    public DateTime Time => DateTime.Now;

	    public List<SignalValue> Values { get; private set; }

        public List<DevicObjectChannelInfo> ChannelInfo => _channelInfo;

	    public bool IsDynamic => false;

	    #endregion

		public class SignalValue
		{
			public Signal Signal { get; internal set; }

            public ExtendedValue Value { get; internal set; }
		}
	}
}
