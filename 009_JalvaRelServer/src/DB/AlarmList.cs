/*
 * Keeps in-memory lists of open alarm messages, one list per alarm object kind (log, object, item,
 * device), each mirrored in the database through SqlCommands. Init rebuilds a list from
 * unfinalized database rows, grouping them into AlarmMessage instances with their AlarmState
 * history and attaching StateCondition rows by state id. Add is the live entry point. It finds or
 * inserts the message for a signal, can raise the state from expert states and write per-channel
 * info, then hands the state to AlarmMessage.AddState. When a zero state finalizes the message in
 * the database, Add drops it from the list and returns null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JalvaRel.Reporting;
using JalvaRel.Server.PD.ConfigurationRead;
using Jalvarel.Expert.Kernel.Standard;

namespace JalvaRel.Server.DB
{
    public sealed class AlarmList
    {
        /// <summary>
        /// Replaces all four shared lists with fresh loads; callers that kept a reference to an old
        /// list keep using that old instance.
        /// </summary>
        public static void Reset()
        {
            objectList = Init(AlarmObject.OBJECT);
            current = Init(AlarmObject.ITEM);
            device = Init(AlarmObject.DEVICE);
            log = Init(AlarmObject.LOG);
        }
        public static AlarmList Log => log;
        public static AlarmList ObjectList => objectList;
        /// <summary>
        /// Rebuilds only the object list and leaves the other three untouched.
        /// </summary>
        public static void ReloadObjectList() => objectList = Init(AlarmObject.OBJECT);
        public static AlarmList Current => current;
        public static AlarmList Device => device;

        /// <summary>
        /// Keyed by signal id, so a list holds at most one open message per signal.
        /// </summary>
        private readonly ConcurrentDictionary<uint, AlarmMessage> _items = new ConcurrentDictionary<uint, AlarmMessage>();
        private void AddAtStart(AlarmMessage message) => _items.TryAdd(message.SignalId, message);
        /// <summary>
        /// Serializes Add on this instance; GetLastState does not take it and relies on the
        /// concurrent dictionary alone.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// These run at type initialization with the same loads Reset repeats later.
        /// </summary>
        private static AlarmList log = Init(AlarmObject.LOG);
        private static AlarmList objectList = Init(AlarmObject.OBJECT);
        private static AlarmList current = Init(AlarmObject.ITEM);
        private static AlarmList device = Init(AlarmObject.DEVICE);

        public static AlarmList Init(AlarmObject type)
        {
            try
            {
                AlarmList alarmList = new AlarmList();
                System.DateTime date = System.DateTime.Now;
                // The cutoff passed to the query is the current time minus 365 days.
                DataTable values = SqlCommands.GetAllNotFimalized(date.Subtract(System.TimeSpan.FromDays(365)), type);
                // Conditions without a state id are dropped here; the filter and sort run again
                // for every state below, over the source fetched on this line.
                IOrderedEnumerable<StateCondition> conditionCodes = (from c in SqlCommands.GetNotFinalizedConditions() where c.StateId != null orderby c.StateId.Value ascending select c);
                // Rows are grouped by message id, so each group becomes one AlarmMessage.
                foreach (var group in from r in values.Rows.Cast<DataRow>() group r by Convert.ToUInt32(r["id_message"]) into controlGroup select controlGroup)
                {
                    AlarmMessage message = new AlarmMessage();
                    // Rows are applied oldest savetime first, so States ends up in time order; the
                    // message fields are reassigned on every row and keep the last row's values.
                    foreach (DataRow row in from i in @group orderby (System.DateTime)i["savetime"] ascending select i)
                    {
                        message.Id = Convert.ToUInt32(row["id_message"]);
                        message.SignalId = Convert.ToUInt32(row["id_obj"]);
                        message.CreationTime = (System.DateTime)row["date_start"];
                        message.ObjectType = type;
                        AlarmState state = new AlarmState(message, Convert.ToInt32(row["state"]), Convert.ToDouble(row["value"]), (System.DateTime)row["savetime"]) { Id = Convert.ToUInt32(row["id_state"]) };
                        // A condition attaches to the state whose database id equals its StateId,
                        // and its Owner is pointed at that state.
                        foreach (var condition in from c in conditionCodes where c.StateId.Value == state.Id select c)
                        {
                            condition.Owner = state;
                            state.Conditions.Add(condition);
                        }
                        message.States.Add(state);
                    }
                    // TryAdd keys by signal id, so if two unfinalized messages share a signal only
                    // the first group enumerated is kept.
                    alarmList.AddAtStart(message);
                }
                return alarmList;
            }
            catch
            {
                // Any failure while loading yields an empty list instead of an exception, so that
                // kind starts with no open alarms.
                return new AlarmList();
            }
        }
        private void Remove(uint signalId) => _items.TryRemove(signalId, out var d);
        /// <summary>
        /// Returns the latest state by Time of the signal's open message, or null when the signal
        /// has no open message or the message has no states.
        /// </summary>
        public AlarmState GetLastState(uint signalId)
        {
            if (_items.TryGetValue(signalId, out AlarmMessage message))
                return message.States.OrderBy(s => s.Time).LastOrDefault();
            return null;
        }



        /// <summary>
        /// Returns the signal's open message after recording the state. It returns null when there
        /// is no message and the state isn't positive, when time predates the message, when the
        /// database insert fails, or when the state closed the message. On an exception it logs the
        /// error and returns whatever message it had found so far.
        /// </summary>
        public AlarmMessage Add(uint signalId, double value, int state, System.DateTime time, AlarmObject alarmObject, uint? senderKey = null, DeviceChannelInfo channelStates = null, bool canReadExpertStates = true)
        {
            lock (_lock)
            {
                AlarmMessage item = null;
                try
                {
                    if (!_items.TryGetValue(signalId, out item))
                    {
                        // Only a positive state opens a new message; a zero or negative state for
                        // an unknown signal leaves item null and the call returns null.
                        if (state > 0)
                        {
                            AlarmMessage newItem = new AlarmMessage() { SenderKey = senderKey, ObjectType = alarmObject, CreationTime = time, SignalId = signalId };
                            // The message is listed only after its database insert succeeds, so a
                            // failed insert caches nothing.
                            if (newItem.TryInsert())
                            {
                                item = newItem;
                                _items.TryAdd(signalId, item);
                            }
                        }
                    }
                    else if(time < item.CreationTime)
                    {
                        // Readings older than the open message's creation time are ignored and
                        // yield null.
                        return null;
                    }
                    if (item != null)
                    {

                        // Expert-state and channel handling applies only to object alarms that
                        // carry a sender key.
                        if (alarmObject == AlarmObject.OBJECT && senderKey != null)
                        {
                            List<Tuple<uint, int, uint>> expertStates = null;
                            if (canReadExpertStates)
                            {
                                expertStates = SqlCommands.GetExpertStatesByObject(signalId);
                                foreach (var g in from s in expertStates group s by s.Item1)
                                {
                                    // The state is raised to the highest expert level across all
                                    // groups; example: state 1 with expert tuples (5,2,0),
                                    // (5,3,1), (7,1,0) becomes 3.
                                    state = Math.Max(state, (from i in g select i.Item2).Max());
                                }
                            }

                            // Channel rows are written only when expert states were read, so
                            // passing canReadExpertStates as false skips all channel info.
                            if (channelStates != null && expertStates != null && channelStates.States != null)
                            {
                                foreach (KeyValuePair<int, int> s in channelStates.States)
                                {
                                    int padState = s.Value;
                                    // Picks the highest expert level for this sender and channel
                                    // key; example: channel value 1 with matching expert levels 2
                                    // and 4 gives padState 4.
                                    var expertState = expertStates.OrderByDescending(i => i.Item2).FirstOrDefault(i => i.Item1 == senderKey.Value && i.Item3 == s.Key);
                                    if (expertState != null)
                                        padState = Math.Max(padState, expertState.Item2);
                                    SqlCommands.AppendMessageInfo((uint)item.Id, padState, senderKey.Value, time, s.Key, null, signalId);
                                }
                                if ((state > 0) && channelStates.Info != null)
                                {
                                    // A summary row with channel -1 carries the report info; it is
                                    // written only when the possibly raised state is positive.
                                    SqlCommands.AppendMessageInfo((uint)item.Id, state, senderKey.Value, time, -1, channelStates.Info, signalId);
                                }
                            }
                        }

                        // AddState returns false only when it finalized the message, so the closed
                        // message leaves the list and Add returns null.
                        if (!item.AddState(value, state, time))
                        {
                            Remove(item.SignalId);
                            item = null;
                        }
                    }

                }
                catch (System.Exception exc)
                {
                    OutDebugMessage(exc);
                }
                return item;
            }
        }

        private static void OutDebugMessage(System.Exception exc)
        {
            ServerLog.Instance.Write("Alarm list: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }

    }

    public class DeviceChannelInfo
    {
        public Dictionary<int, int> States { get; set; }
        public SavedReport Info { get; set; }
    }

    /// <summary>
    /// Ties an open alarm for one signal to its database message row and to the state changes
    /// recorded for it.
    /// </summary>
    public class AlarmMessage
    {
        private readonly List<AlarmState> _states = new List<AlarmState>();
        public List<AlarmState> States => _states;

        private AlarmObject _objectType = AlarmObject.ITEM;
        public AlarmObject ObjectType
        {
            get { return _objectType; }
            set { _objectType = value; }
        }
        public uint SignalId { get; set; }
        /// <summary>
        /// Stays long.MinValue until TryInsert stores the id returned by the database.
        /// </summary>
        private long _id = long.MinValue;
        public long Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public System.DateTime CreationTime { get; set; }
        public bool IsVoid { get; set; }

        private uint? _senderKey = null;
        public uint? SenderKey
        {
            get => _senderKey;
            set => _senderKey = value;
        }

        /// <summary>
        /// Returns false only when a zero state was inserted and TryClose then succeeded; every
        /// other outcome, including failed inserts and skipped repeats, returns true.
        /// </summary>
        public bool AddState(double value, int state, System.DateTime time)
        {
            bool result = true;
            AlarmState newState = new AlarmState(this, state, value, time);
            // Latest by Time rather than by insertion order, so a new state is compared against
            // the newest one.
            var lastState = States.OrderBy(s => s.Time).LastOrDefault();
            if (lastState == null)
            {
                // A first zero state closes the message as any later one does.
                if (newState.State == 0)
                {
                    // The zero state is written to the database but never kept in States.
                    if (newState.TryInsert())
                        result = TryClose(time) == false;
                }
                else if (newState.TryInsert())
                {
                    States.Add(newState);
                }
            }
            else if (newState.State == 0 && newState.TryInsert())
            {
                result = TryClose(time) == false;
            }
            else if (!lastState.IsEquals(newState) && newState.TryInsert())
            {
                // A non-zero state is stored only when its level differs from the latest one;
                // example: latest state 2 and a new state 2 with another value is skipped, and the
                // call still returns true.
                States.Add(newState);
            }

            return result;
        }

        /// <summary>
        /// A database exception becomes false and leaves Id unchanged, because Id is assigned only
        /// after AddMessage returns.
        /// </summary>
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

        /// <summary>
        /// Finalizes by signal id and object type, not by message id.
        /// </summary>
        public bool TryClose(System.DateTime time)
        {
            try
            {
                SqlCommands.FinalizeMessage(time, SignalId, ObjectType);
                return true;
            }
            catch
            {
                return false;
            }
        }

    }

    public class AlarmState
    {
        private readonly List<StateCondition> _conditions = new List<StateCondition>();
        public AlarmState(AlarmMessage owner, int state, double value, System.DateTime time)
        {
            Owner = owner;
            Time = time;
            State = state;
            Value = value;
        }
        /// <summary>
        /// Compares State only, so differences in Value or Time do not count.
        /// </summary>
        public bool IsEquals(AlarmState other) => State == other.State;
        public long Id { get; set; }
        public int State { get; private set; }
        public double Value { get; private set; }
        public System.DateTime Time { get; private set; }
        public AlarmMessage Owner { get; private set; }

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

        public List<StateCondition> Conditions => _conditions;
        /// <summary>
        /// Matches incoming conditions to stored ones by Description. A known condition with a
        /// different State is updated through TryChangeState. An unknown one is inserted and kept
        /// only when its State is positive and the insert succeeds.
        /// </summary>
        public void UpdateConditions(IEnumerable<StateCondition> conditions)
        {
            foreach (StateCondition condition in conditions)
            {
                var item = _conditions.FirstOrDefault(c => c.Description == condition.Description);
                if (item != null)
                {
                    if (item.State != condition.State)
                        item.TryChangeState(condition.State);
                }
                else if (condition.State > 0)
                {
                    // Owner has to be set first because TryInsert reads Owner.Id.
                    condition.Owner = this;
                    if (condition.TryInsert())
                    {
                        _conditions.Add(condition);
                    }
                }
            }
        }
    }

    public class StateCondition
    {
        public AlarmState Owner { get; set; }
        public string Caller { get; set; }
        public int State { get; set; }
        public string Description { get; set; }
        public long? Id { get; set; }
        public int? StateId { get; set; }


        public bool TryInsert()
        {
            try
            {
                // Uses the owning state's database id, so Owner must be set and already inserted.
                Id = SqlCommands.AddStateCondition(Owner.Id, Description, State, Caller);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching the database when the condition has no Id; the local
        /// State changes only after the database call succeeds.
        /// </summary>
        public bool TryChangeState(int state)
        {
            try
            {
                if (Id.HasValue)
                {
                    SqlCommands.ChangeConditionState(Id.Value, state);
                    State = state;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }

}
