/*
 * Represents one alarm episode of a signal and writes it through SqlCommands: TryInsert creates
 * the message row and sets Id, AddState records readings as states, and TryClose finalizes the
 * message. TryInsert must succeed before AddState, because each state row is written under the
 * message Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.DB
{
    public class AlarmMessage : IAlarmMessage
    {
        private readonly List<IAlarmState> _states = new List<IAlarmState>();
        private long? _senderKey;

        public List<IAlarmState> States
        {
            get { return _states; }
        }

        public AlarmObject ObjectType { get; set; } = AlarmObject.Sensor;
        /// <summary>
        /// long.MinValue marks a message whose row has not been inserted yet.
        /// </summary>
        private long _id = long.MinValue;
        public long SignalId { get; set; }

        public long Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public DateTime CreationTime { get; set; }
        public bool IsVoid { get; set; }

        public long? SenderKey
        {
            get { return _senderKey; }
            set { _senderKey = value; }
        }

        /// <summary>
        /// Returns false only when a zero state was inserted and the message finalized; true means
        /// the message stays open. Zero states are written to the database but never kept in
        /// States, and a nonzero state equal to the last one is skipped, so repeated readings of
        /// state 2 add one row, not many.
        /// </summary>
        public bool AddState(double value, int state, DateTime time)
        {
            var ret = true;
            var newState = new AlarmState(this, state, value, time);
            var lastState = States.OrderBy(s => s.Time).LastOrDefault();
            if (lastState == null)
            {
                if (newState.State == 0)
                {
                    if (newState.TryInsert())
                        ret = !TryClose(time);
                }
                else if (newState.TryInsert())
                    States.Add(newState);
            }
            else if (newState.State == 0 && newState.TryInsert())
            {
                ret = !TryClose(time);
            }
            else if (!lastState.IsEquals(newState) && newState.TryInsert())
            {
                States.Add(newState);
            }

            return ret;
        }

        public bool TryInsert()
        {
            try
            {
                Id = SqlCommands.AddMessage(CreationTime, SignalId, ObjectType);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TryClose(DateTime time)
        {
            try
            {
                // Finalizing is addressed by signal id and object type, not by Id.
                SqlCommands.FinalizeMessage(time, SignalId, ObjectType);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
