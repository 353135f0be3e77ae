using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Аргументы для события <see cref="MessageList.StateAdded"/>
    /// </summary>
    public sealed class StateAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Создать аргументы для события <see cref="MessageList.StateAdded"/>
        /// </summary>
        /// <param name="state">Данные события <see cref="MessageList.StateAdded"/></param>
        public StateAddedEventArgs(MessageState state)
        {
            // Holds the state object itself; for a merged message, its Owner already points at the
            // stored message.
            State = state;
        }

        /// <summary>
        /// Данные события <see cref="MessageList.StateAdded"/>
        /// </summary>
        public MessageState State { get; private set; }
    }

}
