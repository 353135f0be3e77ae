/*
 * Keeps a collection of messages and merges updates for an already known message instead of
 * duplicating it. Add either inserts a new message or folds the new receipt states of an incoming
 * copy into the stored one. It raises StateAdded for every state that becomes part of the list,
 * then MessageOrStateAdded once for the affected message.
 */
using System;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Список событий (коллекция, поддерживающая добавление "на лету")
    /// </summary>
    public class MessageList : DbItemCollection<Message>
    {
        public MessageList()
          : base(false)
        {
        }

        /// <summary>
        /// Произошло добавление квинтанции
        /// </summary>
        public event StateAddedEventHandler StateAdded;

        /// <summary>
        /// Действия над добавлением квинтанции
        /// </summary>
        /// <param name="state">Данные квинтанции</param>
        protected virtual void OnStateAdded(MessageState state)
        {
            if (StateAdded != null)
            {
                StateAdded(this, new StateAddedEventArgs(state));
            }
        }

        /// <summary>
        /// Произошло добавление сообщения или квинтанции
        /// </summary>
        public event MessageAddedEventHandler MessageOrStateAdded;

        /// <summary>
        /// Действия над добавлением сообщения или квинтанции
        /// </summary>
        /// <param name="message">Данные события</param>
        protected virtual void OnMessageOrStateAdded(Message message)
        {
            if (MessageOrStateAdded != null)
            {
                MessageOrStateAdded(this, new MessageAddedEventArgs(message));
            }
        }

        /// <summary>
        /// Добавить событие
        /// </summary>
        /// <param name="item">Добавляемое событие</param>
        public override void Add(Message item)
        {
            // A null message, or one without any state, is ignored silently.
            if (item != null && item.States.Count != 0)
            {
                var exists = GetElementById(item.Id);
                if (exists != null)
                {
                    // Finalized is taken from the incoming copy even when it is null; it may be
                    // set again below from the last state.
                    exists.Finalized = item.Finalized;
                    var addStates = from s in item.States
                                    select s.Id into s
                                    select s;
                    var except = addStates.Except(from s in exists.States
                                                    select s.Id into s
                                                    select s);
                    // orderby buffers the whole filtered sequence before the first state is added,
                    // so the deferred except query is evaluated against the stored states as they
                    // were. Example: stored ids 1 and 2 with incoming 1, 2 and 3 add only state 3.
                    foreach (MessageState state in from s in item.States
                                                    where except.Contains(s.Id)
                                                    select s into s
                                                    orderby s.Time
                                                    select s)
                    {
                        // The added state is re-parented to the stored message, so its
                        // Owner-derived values follow the kept instance.
                        state.Owner = exists;
                        exists.AddState(state);
                        OnStateAdded(state);
                    }
                    var last = exists.LastState;
                    // An open message whose latest state is 0 is closed at that state's time.
                    if (!exists.Finalized.HasValue && last != null && last.State == 0)
                    {
                        exists.Finalized = last.Time;
                    }
                    OnMessageOrStateAdded(exists);
                }
                else
                {
                    base.Add(item);
                    // For a new message, states are announced in collection order, not by time.
                    foreach (MessageState state in item.States)
                    {
                        OnStateAdded(state);
                    }
                    OnMessageOrStateAdded(item);
                }
            }
        }
    }
}
