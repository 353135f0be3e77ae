/*
 * Declares the alarm contracts: IAlarmList.Add takes a signal's value, state and time and returns
 * an IAlarmMessage. A message holds a list of IAlarmState entries, accepts more through AddState
 * and is closed through TryClose. Each state carries its own list of conditions, which
 * UpdateConditions replaces from a sequence.
 */
#define LOG_ALARMS

using JalvaRel.Data;


using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Timers;

namespace JalvaRel.Server.DB
{
    public interface IAlarmList
    {
        /// <summary>
        /// Only signal id, value, state, time and object type are required. Sender key, channel
        /// states and the expert-state flag default to null, null and true.
        /// </summary>
        IAlarmMessage Add(long signalId, double value, int state, DateTime time, AlarmObject alarmObject,
            long? senderKey = null, DeviceChannelInfo channelStates = null, bool canReadExpertStates = true);
    }

    public interface IAlarmMessage
    {
        DateTime CreationTime { get; set; }

        long Id { get; set; }

        bool IsVoid { get; set; }

        AlarmObject ObjectType { get; set; }

        long? SenderKey { get; set; }

        long SignalId { get; set; }

        List<IAlarmState> States { get; }

        bool AddState(double value, int state, DateTime time);

        bool TryClose(DateTime time);

        bool TryInsert();
    }

    public interface IAlarmState
    {
        List<IStateCondition> Conditions { get; }

        long Id { get; set; }

        IAlarmMessage Owner { get; }

        int State { get; }

        DateTime Time { get; }

        double Value { get; }

        bool IsEquals(IAlarmState other);

        bool TryInsert();

        void UpdateConditions(IEnumerable<IStateCondition> conditions);
    }
}
