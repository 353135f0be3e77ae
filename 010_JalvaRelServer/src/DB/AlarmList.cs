/*
 * Keeps one open alarm message per signal in memory and mirrors it in the database through
 * SqlCommands. Init rebuilds the list at startup from unfinalized messages of the past 365 days,
 * attaching to each message its states and to each state its conditions. Add handles each new
 * reading: it opens a message when a signal first reports a nonzero state, records state changes,
 * and drops the message once a zero state closes it. Every change through Add runs under one lock,
 * while the concurrent dictionary also serves reads such as GetLastState.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.IO;

namespace JalvaRel.Server.DB
{
    public sealed class AlarmList : IAlarmList
    {
        /// <summary>
        /// Keyed by signal id, so at most one open message per signal; TryAdd keeps the first
        /// message stored under a key.
        /// </summary>
        private readonly ConcurrentDictionary<long, AlarmMessage> _items =
            new ConcurrentDictionary<long, AlarmMessage>();

        /// <summary>
        /// Serializes Add so that checking for an existing message and creating a new one cannot
        /// interleave between callers, which could open two messages for one signal.
        /// </summary>
        private readonly object _lock = new object();

        public static AlarmList Init(AlarmObject type)
        {
            try
            {
                var list = new AlarmList();
                var now = DateTime.Now;
                // Only messages of the given object type created within a year before now are
                // loaded.
                var allMessages = SqlCommands.GetAllNotFimalized(now.Subtract(TimeSpan.FromDays(365)), type);
                // Conditions without a state id cannot be matched to a state, so they are dropped
                // here.
                var allConditions = SqlCommands.GetNotFinalizedConditions().Where(c => c.StateId.HasValue)
                    .OrderBy(c => c.StateId.Value);
                // Each group holds the database rows of one message, one row per saved state.
                foreach (var item in allMessages.Rows.Cast<DataRow>().GroupBy(r =>
                    Convert.ToUInt32(r["id_message"])))
                {
                    var message = new AlarmMessage();
                    // Rows are replayed oldest first so that States ends up in save-time order;
                    // the message fields are set again from each row, so the values of the last
                    // row remain.
                    foreach (var state in item.OrderBy(i => (DateTime) i["savetime"]))
                    {
                        message.Id = Convert.ToUInt32(state["id_message"]);
                        message.SignalId = Convert.ToUInt32(state["id_obj"]);
                        message.CreationTime = (DateTime) state["date_start"];
                        message.ObjectType = type;

                        var instance = new AlarmState(message, Convert.ToInt32(state["state"]),
                            Convert.ToDouble(state["value"]), (DateTime) state["savetime"])
                        {
                            Id = Convert.ToUInt32(state["id_state"])
                        };
                        // Links every loaded condition whose StateId equals this state's database
                        // id in both directions: the condition points to its owning state and the
                        // state lists the condition.
                        foreach (var cond in allConditions.Where(c => c.StateId.Value == instance.Id))
                        {
                            cond.Owner = instance;
                            instance.Conditions.Add(cond);
                        }

                        message.States.Add(instance);
                    }

                    // If two loaded messages share a signal id, only the first one added is kept.
                    list.AddAtStart(message);
                }

                return list;
            }
            catch
            {
                // Any failure while loading, such as a database error or an unexpected column
                // type, yields an empty list rather than a partial one.
                return new AlarmList();
            }
        }

        private void AddAtStart(AlarmMessage message)
        {
            _items.TryAdd(message.SignalId, message);
        }

        private void Remove(long signalId)
        {
            AlarmMessage message;
            _items.TryRemove(signalId, out message);
        }

        /// <summary>
        /// Returns the state with the latest Time from the signal's open message, or null when the
        /// signal has no open message or its message has no states.
        /// </summary>
        public IAlarmState GetLastState(uint signalId)
        {
            AlarmMessage message;
            if (_items.TryGetValue(signalId, out message))
                return message.States.OrderBy(s => s.Time).LastOrDefault();

            return null;
        }

        public IAlarmMessage Add(long signalId, double value, int state, DateTime time, AlarmObject alarmObject,
            long? senderKey = null, DeviceChannelInfo channelStates = null, bool canReadExpertStates = true)
        {
            lock (_lock)
            {
                AlarmMessage message = null;
                try
                {
                    // A missing entry means the signal has no open message; a zero state then
                    // creates nothing, and the method returns null.
                    if (!_items.TryGetValue(signalId, out message))
                    {
                        if (state > 0)
                        {
                            var mes = new AlarmMessage
                            {
                                SenderKey = senderKey,
                                ObjectType = alarmObject,
                                CreationTime = time,
                                SignalId = signalId
                            };
                            // The message is cached only after its database row is written and its
                            // Id assigned; if the insert fails, message stays null and null is
                            // returned.
                            if (mes.TryInsert())
                            {
                                message = mes;
                                _items.TryAdd(signalId, message);
                            }
                        }
                    }
                    else if (time < message.CreationTime)
                        return null;

                    // Readings older than the open message's creation time already returned null,
                    // so only readings at or after it reach this point.
                    if (message != null)
                    {
                        // For expert machines with a sender, the overall state is raised to the
                        // highest state stored for this signal's expert records; for example, an
                        // incoming 1 with stored states 2 and 3 becomes 3.
                        if (alarmObject == AlarmObject.ExpertMachine && senderKey.HasValue)
                        {
                            List<Tuple<uint, int, uint>> expertStates = null;
                            if (canReadExpertStates)
                            {
                                expertStates = SqlCommands.GetExpertStatesByObject(signalId);
                                foreach (var item in expertStates.GroupBy(s => s.Item1))
                                    state = Math.Max(state, item.Max(i => i.Item2));
                            }

                            // Channel rows are appended only when expert states were read, so
                            // passing canReadExpertStates as false skips this whole block.
                            if (channelStates != null && expertStates != null && channelStates.States != null)
                            {
                                foreach (var ch in channelStates.States)
                                {
                                    var channelState = ch.Value;
                                    // Takes the highest stored state for this sender and channel;
                                    // a channel reported as 1 with a stored 2 is appended as 2.
                                    var statesBySignal = expertStates
                                        .OrderByDescending(i => i.Item2)
                                        .FirstOrDefault(i =>
                                            i.Item1 == senderKey.Value && i.Item3 == ch.Key);
                                    if (statesBySignal != null)
                                        channelState = Math.Max(channelState, statesBySignal.Item2);

                                    SqlCommands.AppendMessageInfo((uint)message.Id, channelState,
                                        senderKey.Value, time, ch.Key, null,
                                        (uint) signalId);
                                }


                                // The summary row with channel -1 carries the Info text and is
                                // written only when the possibly raised state is nonzero.
                                if (state > 0 && channelStates.Info != null)
                                {
                                    SqlCommands.AppendMessageInfo((uint)message.Id,
                                        state,
                                        senderKey.Value, time, -1,
                                        channelStates.Info,
                                        (uint) signalId);
                                }
                            }
                        }


                        // AddState returns false only after a zero state was written and the
                        // message finalized; the message then leaves the list and null is
                        // returned, so the next nonzero reading opens a new message.
                        if (!message.AddState(value, state, time))
                        {
                            Remove(message.SignalId);
                            message = null;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Errors are logged and swallowed; the caller still gets the message as it
                    // stood when the exception occurred, which may be null.
                    OutDebugMessage(exc);
                }

                return message;
            }
        }

        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write("Alarm list: " + exc, ServerLogType.DataRead, ServerLogGroup.Error);
        }
    }
}
