/*
 * Holds one saved state of an alarm message together with its conditions. TryInsert writes the
 * state under the owner's Id, so the owner must be inserted first; UpdateConditions then merges
 * incoming conditions into the stored ones, matching them by description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.DB
{
    public class AlarmState : IAlarmState
    {
        // States of an event message: opened and closed.
        public const int NONE = 0;
        public const int NEW = 1;

        private readonly List<IStateCondition> _conditions = new List<IStateCondition>();

        public AlarmState(AlarmMessage owner, int state, double value, DateTime time)
        {
            Owner = owner;
            Time = time;
            State = state;
            Value = value;
        }

        /// <summary>
        /// Compares only the state code and ignores value and time, so a new value with the same
        /// state counts as equal.
        /// </summary>
        public bool IsEquals(IAlarmState other)
        {
            return State == other.State;
        }

        public long Id { get; set; }
        public int State { get; private set; }
        public double Value { get; private set; }
        public DateTime Time { get; private set; }
        public IAlarmMessage Owner { get; private set; }

        public bool TryInsert()
        {
            try
            {
                Id = SqlCommands.AddState(Owner.Id, Time, Value, State);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public List<IStateCondition> Conditions
        {
            get { return _conditions; }
        }

        /// <summary>
        /// A stored condition changes only when its state differs, and an unknown condition is
        /// inserted only with a nonzero state. Stored conditions missing from the input stay as
        /// they are, and when descriptions repeat, the first stored match is used.
        /// </summary>
        public void UpdateConditions(IEnumerable<IStateCondition> conditions)
        {
            foreach (var condition in conditions)
            {
                var dbItem = _conditions.FirstOrDefault(c => c.Description == condition.Description);
                if (dbItem != null)
                {
                    if (dbItem.State != condition.State)
                        dbItem.TryChangeState(condition.State);
                }
                else if (condition.State > 0)
                {
                    condition.Owner = this;
                    if (condition.TryInsert())
                        _conditions.Add(condition);
                }
            }
        }
    }
}
