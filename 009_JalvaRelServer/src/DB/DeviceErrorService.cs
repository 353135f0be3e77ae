/*
 * Debounces device failure reports before they become device alarms. Each failing device gets an
 * ErrorServiceEntry in a static list guarded by one lock, and repeated GotErrors or Disconnected
 * reports advance its EventTime. Once the time since the entry was created reaches the configured
 * span, the state is written to AlarmList.Device. An Ok report writes its state to that list
 * straight away and drops the device's entries. Every AppendMessage call first purges entries
 * created more than 12 hours ago.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using JalvaRel.Server.Core.Data;
using JalvaRel.Server.DB.DataConfiguration;
using RENVITOR.Data;
using netExtensionLib.Data.Common;
using netExtensionLib.Diagnostics.Log;
using netExtensionLib.Extensions;
using netExtensionLib.Logic;


namespace JalvaRel.Server.DB
{
    public static class DeviceErrorService
    {
        private static readonly List<ErrorServiceEntry> errors = new List<ErrorServiceEntry>();
        private static int maxTolerateErrors = 24;
        public static int MaxTolerateErrors
        {
            get => maxTolerateErrors;
            set => maxTolerateErrors = value;
        }
        private static readonly object locker = new object();

        /// <summary>
        /// True for any tracked entry, including ones whose span has not elapsed yet; false on an
        /// exception.
        /// </summary>
        public static bool IsFaulted(uint deviceId)
        {
            lock(locker)
            {
                try
                {
                    return errors.Any(e => e.DeviceId == deviceId);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// True when the device has no entry or when its entry with the latest FirstErrorTime last
        /// reported this type; an exception also yields true.
        /// </summary>
        public static bool IsLastStateMatches(uint deviceId, DeviceErrorServiceMessageType type)
        {
            lock (locker)
            {
                try
                {
                    ErrorServiceEntry current = errors.Where(e => e.DeviceId == deviceId).OrderByDescending(e => e.FirstErrorTime).FirstOrDefault();
                    if (current == null) return true;
                    if (current.LastMessageType == type) return true;
                    return false;
                }
                catch { return true; }
            }
        }

        public static AlarmMessage AppendMessage(uint deviceId, DeviceErrorServiceMessageType messageType, DateTime time)
        {
            lock (locker)
            {
                try
                {
                    DateTime now = DateTime.Now;
                    // The purge runs before the switch, so a device failing for over 12 hours
                    // loses its entry and starts a new debounce window on its next report.
                    foreach (ErrorServiceEntry entry in errors.Where(e => (now - e.Created).TotalHours > ErrorServiceEntry.REMOVE_INACTIVE_MESSAGES_AFTER_HOURS).ToArray())
                    {
                        errors.Remove(entry);
                    }

                    switch (messageType)
                    {
                        case DeviceErrorServiceMessageType.Ok:
                            // Value is always 0 and the alarm state is the message type's integer
                            // value, stamped with the caller's time.
                            AlarmMessage message = AlarmList.Device.Add(deviceId, 0, (int)messageType, time, AlarmObject.DEVICE);
                            if (errors.Count > 0)
                            {
                                foreach (ErrorServiceEntry entry in errors.Where(e => e.DeviceId == deviceId).ToArray())
                                    errors.Remove(entry);
                            }
                            return message;
                        case DeviceErrorServiceMessageType.GotErrors:
                        case DeviceErrorServiceMessageType.Disconnected:
                            // A new entry's Created and EventTime both start at construction, so a
                            // first report does not fire unless the span is zero.
                            ErrorServiceEntry serv = errors.FirstOrDefault(e => e.DeviceId == deviceId);
                            if (serv == null)
                            {
                                serv = new ErrorServiceEntry { LastMessageType = messageType, FirstErrorTime = time, AlarmListTime = time, DeviceId = deviceId };
                                errors.Add(serv);
                            }

                            else
                            {
                                DateTime nowTime = DateTime.Now;
                                if (serv.LastMessageType != messageType)
                                {
                                    serv.LastMessageType = messageType;
                                    // A switch between GotErrors and Disconnected restarts
                                    // AlarmListTime at the current wall-clock time, so the alarm
                                    // is timestamped from the latest kind.
                                    serv.AlarmListTime = nowTime;
                                }
                                serv.EventTime = nowTime;
                            }

                            TimeSpan maxSpan = ErrorServiceEntry.MAXSPAN;
                            if (messageType == DeviceErrorServiceMessageType.GotErrors) maxSpan = ErrorServiceEntry.MAXERRORSPAN;

                            // With a 70-minute span, reports arriving 0, 30 and 75 minutes after
                            // creation fire only on the third. Later reports fire again, and
                            // AlarmList.Add skips a state equal to the last stored one.
                            if(serv.FireAnyEvent(maxSpan))
                            {
                                message = AlarmList.Device.Add(deviceId, 0, (int)messageType, serv.AlarmListTime, AlarmObject.DEVICE);
                                return message;
                            }                            
                            break;
                    }
                    return null;
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                    return null;
                }
            }
        }

        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write("Error service: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }

    }

    internal sealed class ErrorServiceEntry
    {
        /// <summary>
        /// Larger than the 11-hour cap on both spans, so an entry can reach its span before it is
        /// purged.
        /// </summary>
        public const int REMOVE_INACTIVE_MESSAGES_AFTER_HOURS = 12;
        public static readonly TimeSpan MAXSPAN = GetMaxSpan();

        /// <summary>
        /// Read once at type initialization from the connection-loss timeout in minutes and capped
        /// at 11 hours; a failure falls back to 70 minutes.
        /// </summary>
        private static TimeSpan GetMaxSpan()
        {
            try
            {
                TimeSpan span = TimeSpan.FromMinutes(ServerVariables.Factory.DeviceConnectionLossTimeout);
                if (span.TotalHours > 11) span = TimeSpan.FromHours(11);
                return span;
            }
            catch
            {
                return TimeSpan.FromMinutes(70);
            }
        }


        public static readonly TimeSpan MAXERRORSPAN = GetMaxErrorSpan();

        /// <summary>
        /// Same as GetMaxSpan but from the internal-error timeout, with a 5-minute fallback.
        /// </summary>
        private static TimeSpan GetMaxErrorSpan()
        {
            try
            {
                TimeSpan span = TimeSpan.FromMinutes(ServerVariables.Factory.DeviceInternalErrorTimeout);
                if (span.TotalHours > 11) span = TimeSpan.FromHours(11);
                return span;
            }
            catch
            {
                return TimeSpan.FromMinutes(5);
            }
        }


        private DeviceErrorServiceMessageType _lastMessageType;
        public DeviceErrorServiceMessageType LastMessageType
        {
            get => _lastMessageType;
            set => _lastMessageType = value;
        }

        private DateTime _eventTime = DateTime.Now;
        public DateTime EventTime
        {
            get => _eventTime;
            set => _eventTime = value;
        }

        /// <summary>
        /// Both times start at construction, so the difference stays zero until a repeated report
        /// updates EventTime.
        /// </summary>
        public bool FireAnyEvent(TimeSpan span) => _eventTime - _created >= span;

        /// <summary>
        /// Uses MAXSPAN with a strict comparison, unlike FireAnyEvent.
        /// </summary>
        public bool FireEvent => _eventTime - _created > MAXSPAN;

        public uint DeviceId { get; set; }

        public DateTime AlarmListTime { get; set; }

        public DateTime FirstErrorTime { get; set; }
        /// <summary>
        /// Wall-clock construction time, independent of the time passed to AppendMessage.
        /// </summary>
        private readonly DateTime _created = DateTime.Now;
        public DateTime Created => _created;
    }
}
