/*
 * One tracked error state of a device for DeviceErrorService. It holds the message type, the times
 * used for alarms and a fixed creation time, from which FireAnyEvent measures how long the state
 * has lasted. Both limit spans are read from server settings once, when the type is first used.
 */
using JalvaRel.Data;
using System;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Записи о сообщениях с датами происхождения и последнего формирования
    /// </summary>
    internal sealed class ErrorServiceEntry
    {
        public const int REMOVE_INACTIVE_MESSAGES_AFTER_HOURS = 12;

        DeviceErrorServiceMessageType _lastMessageType;
        DateTime _eventTime = DateTime.Now;

        private static TimeSpan GetMaxSpan()
        {
            try
            {
                var serverspan = TimeSpan.FromMinutes(ServerVariables.Factory.DeviceConnectionLossTimeout);
                // Example: a setting of 1000 minutes is about 16.7 hours and is cut to 11 hours,
                // which stays under the 12-hour removal age.
                if (serverspan.TotalHours > 11)
                    serverspan = TimeSpan.FromHours(11);

                return serverspan;
            }
            catch
            {
                // Fallback used when reading the setting throws.
                return TimeSpan.FromMinutes(70);
            }
        }

        private static TimeSpan GetMaxErrorSpan()
        {
            try
            {
                var serverspan = TimeSpan.FromMinutes(ServerVariables.Factory.DeviceInternalErrorTimeout);
                if (serverspan.TotalHours > 11)
                    serverspan = TimeSpan.FromHours(11);

                return serverspan;
            }
            catch
            {
                return TimeSpan.FromMinutes(5);
            }
        }

        /// <summary>
        /// These are static readonly, so later changes to the settings are not picked up while the
        /// process runs.
        /// </summary>
        public static readonly TimeSpan MAXSPAN = GetMaxSpan();
        public static readonly TimeSpan MAXERRORSPAN = GetMaxErrorSpan();

        readonly DateTime _created = DateTime.Now;

        public DeviceErrorServiceMessageType LastMessageType
        {
            get { return _lastMessageType; }
            set { _lastMessageType = value; }
        }

        public DateTime EventTime
        {
            get { return _eventTime; }
            set { _eventTime = value; }
        }

        public bool FireAnyEvent(TimeSpan span)
        {
            // The comparison is inclusive: with a 5-minute span, an entry whose last event came
            // exactly 5 minutes after creation fires.
            return (_eventTime - _created) >= span;
        }

        /// <summary>
        /// A strict comparison against MAXSPAN only, unlike FireAnyEvent.
        /// </summary>
        public bool FireEvent { get { return (_eventTime - _created) > MAXSPAN; } }

        public long DeviceId { get; set; }

        public DateTime AlarmListTime { get; set; }
        public DateTime FirstErrorTime { get; set; }

        public DateTime Created
        {
            get { return _created; }
        }
    }
}
