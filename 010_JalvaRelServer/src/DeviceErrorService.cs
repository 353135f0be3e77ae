/*
 * Tracks device error states in a shared in-memory list guarded by one lock, and decides when a
 * state has lasted long enough to add a device alarm through
 * DataStorageService.Current.AlarmListDevice. A lost connection is reported at once and clears
 * that device's entries. Repeated GotErrors or Ready messages raise an alarm only once their entry
 * has lived past the span taken from ErrorServiceEntry. IsFaulted and IsLastStateMatches read the
 * same list.
 */
using JalvaRel.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.DB
{
    public static class DeviceErrorService
    {
        static readonly List<ErrorServiceEntry> errors = new List<ErrorServiceEntry>();
        private static int maxTolerateErrors = 24;

        public static int MaxTolerateErrors
        {
            get { return maxTolerateErrors; }
            set { maxTolerateErrors = value; }
        }

        private static readonly Object locker = new Object();

        public static bool IsFaulted(long deviceId)
        {
            lock (locker)
            {
                try
                {
                    // True while any entry of either message type exists for the device, until it
                    // is pruned after 12 hours or cleared by a ConnectionLost message.
                    return errors.Any(e => e.DeviceId == deviceId);
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsLastStateMatches(long deviceId, DeviceErrorServiceMessageType type)
        {
            lock (locker)
            {
                try
                {
                    var last = errors.Where(e => e.DeviceId == deviceId).OrderByDescending(e => e.FirstErrorTime).FirstOrDefault(); //Просто по времени не имеет смысла, если устройство пару раз отвалилось в сон, а потом нормально работало несколько дней. Использовал ли последний тип сообщения - более точное определение статуса
                    // No recorded state counts as a match, and so does any failure caught below.
                    if (last == null) return true;
                    if (last.LastMessageType == type) return true;
                    return false;
                }
                catch
                {
                    return true;
                }
            }
        }

        public static IAlarmMessage AppendMessage(long deviceId, DeviceErrorServiceMessageType messageType, DateTime time)
        {
            lock (locker)
            {
                try
                {
                    //удаляем старые сообщения о потере связи
                    foreach (var i in errors.Where(e => (DateTime.Now - e.Created).TotalHours > ErrorServiceEntry.REMOVE_INACTIVE_MESSAGES_AFTER_HOURS).ToArray())
                    {
                        errors.Remove(i);
                    }

                    switch (messageType)
                    {
                        case DeviceErrorServiceMessageType.ConnectionLost:
                            // The alarm is written immediately, with the caller's time.
                            var m = DataStorageService.Current.AlarmListDevice.Add(deviceId, 0, ((int)messageType), time, AlarmObject.Device, null);
                            if (errors.Count > 0)
                            {
                                // Dropping the entries restarts the waiting period for later
                                // GotErrors or Ready messages.
                                foreach (var i in errors.Where(e => e.DeviceId == deviceId).ToArray())
                                {
                                    errors.Remove(i);
                                }
                            }
                            return m;

                        case DeviceErrorServiceMessageType.GotErrors:
                        case DeviceErrorServiceMessageType.Ready:
                            var errentry = errors.FirstOrDefault(e => e.DeviceId == deviceId);
                            if (errentry == null)
                            {
                                // In a new entry both timestamps take the caller's time, while its
                                // Created and EventTime come from the server clock at
                                // construction.
                                errentry = new ErrorServiceEntry() { LastMessageType = messageType, FirstErrorTime = time, AlarmListTime = time, DeviceId = deviceId };
                                errors.Add(errentry);
                            }
                            else
                            {
                                var now = DateTime.Now;
                                // Only a change of type moves AlarmListTime, so a run of identical
                                // messages keeps the time of the first one. Created is never
                                // reset, so the span keeps counting from the first message of
                                // either type.
                                if (errentry.LastMessageType != messageType)
                                {
                                    errentry.LastMessageType = messageType;
                                    errentry.AlarmListTime = now;
                                }
                                errentry.EventTime = now;
                            }

                            TimeSpan span = ErrorServiceEntry.MAXSPAN;
                            // Example with the default 5-minute error span: GotErrors at 0, 3 and
                            // 6 minutes returns null, null and then an alarm. Later calls for the
                            // same entry keep returning new alarms until the entry is removed.
                            if (messageType == DeviceErrorServiceMessageType.GotErrors) span = ErrorServiceEntry.MAXERRORSPAN;

                            // A fresh entry has EventTime and Created from the same moment, so its
                            // first message fires only when the span is zero or less.
                            if (errentry.FireAnyEvent(span))
                            {
                                return DataStorageService.Current.AlarmListDevice.Add(deviceId, 0, ((int)messageType), errentry.AlarmListTime, AlarmObject.Device, null);
                            }
                            else
                            {
                                return null;
                            }
                        default: return null;
                    }
                }
                catch(Exception exc)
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
}
