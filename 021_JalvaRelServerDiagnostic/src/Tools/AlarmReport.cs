/*
 * Builds a one-time snapshot of active alarms and their current values. The constructor does all
 * the work: it pairs alarmed signals on real devices with their active messages, copies those
 * pairs onto virtual devices, and collects nonzero expert states and channel info. It then writes
 * live values into the paired messages. If any step throws, HasContent is false and the lists keep
 * whatever was added before the failure.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using JalvaRel.CommonInterfaces;
    using JalvaRel.CommonObjects;
    using JalvaRel.Reporting;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class AlarmReport : IReport
    {
        private readonly bool _hasContent;
        private readonly List<IExpertState> _expertStates = new List<IExpertState>();
        private readonly List<DevicObjectChannelInfo> _channelInfo = new List<DevicObjectChannelInfo>();
        private readonly List<ValueSignalPair> _pairs = new List<ValueSignalPair>();
        public AlarmReport()
        {
            try
            {
                var pairsSource = new List<ValueSignalPair>();
                // This is a deferred query, so the permission filter runs again each time
                // rootDevices is enumerated below.
                var rootDevices = DataSourceAdapter.Current.GetRootObjects().SelectMany(o => o.GetInternalDevices()).Where(d => LocalRoleManager.Current.IsDeviceIdPermitted(d.Id));
                // Asks for the active messages saved from the fixed start date up to now.
                var messages = DataSourceAdapter.Current.GetMessageRange(new DateTime(2000, 1, 1), DateTime.Now, MessageQuerySettings.ActiveMessages);
                // Only non-virtual devices with message-creating signals take part here; a signal
                // pairs with each message whose OwnerId equals its Id and is kept only if it has
                // at least one setpoint.
                var commonPairs = rootDevices.Where(d => !d.IsVirtual).SelectMany(d => d.GetSignals()).Where(s => s.CreateMessage).Join(
                            messages,
                            a => a.Id,
                            b => b.OwnerId,
                            (a, b) => new { a, b }).Where(a => a.a.Setpoints.Any()).Select(a => new ValueSignalPair(a.a, a.b, a.a.Device.Owner.Id));

                pairsSource.AddRange(commonPairs); 
                this.Pairs.AddRange(pairsSource);
                foreach (var vd in rootDevices.Where(d => d.IsVirtual))
                {
                    // A virtual signal matches a real pair when its Id equals that pair's message
                    // OwnerId, which is the real signal's Id. It reuses that message but is tagged
                    // with the virtual device's owner id.
                    var pairs = vd.GetSignals().Where(s => s.CreateMessage).Join(pairsSource, a => a.Id, b => b.Message.OwnerId, (a, b) => new ValueSignalPair(a, b.Message, vd.Owner.Id));
                    this.Pairs.AddRange(pairs);
                }

                this._expertStates.AddRange(DataSourceAdapter.Current.GetExpertStates(rootDevices.Select(d => d.DeviceUniqueNumber).ToArray()).Where(s => s.State > 0));
                this._channelInfo.AddRange(SqlCommands.GetAllChannelInfo());
                // Channel info does not count toward content, and this is computed before values
                // are resolved.
                this._hasContent = this._pairs.Any() || this._expertStates.Any();
                TryResolveValues();
            }
            catch
            {
                this._hasContent = false;
            }
        }

        /// <summary>
        /// Fetches values once per device, for the distinct addresses of its paired signals, and
        /// joins them back to the pairs by signal id. Each write is guarded on its own so one
        /// failure does not stop the rest, and any error in the fetch is ignored.
        /// </summary>
        private void TryResolveValues()
        {
            try
            {
                foreach(var dev in this._pairs.GroupBy(i => i.Signal.Device.DeviceUniqueNumber))
                {
                    foreach (var v in DataSourceAdapter.Current.GetDeviceValuesByAddrs(
                                            dev.Key,
                                            dev.Select(i => i.Signal.Address).Distinct()).Join(dev,
                                            a => a.SignalId,
                                            b => b.Signal.Id,
                                            (a, b) => new { V = a, P = b }))
                    {
                        try
                        {
                            v.P.Message.LastState.Value = v.V.Value;
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        public List<IExpertState> ExpertStates => this._expertStates;

        public List<DevicObjectChannelInfo> ChannelInfo => this._channelInfo;

        public bool HasContent => this._hasContent;

        public List<ValueSignalPair> Pairs => this._pairs;

        /// <summary>
        /// Evaluated on every read, so two reads can differ.
        /// </summary>
        public DateTime Time => DateTime.Now;

        public bool IsDynamic => false;
    }
}
