using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Аргументы для события <see cref="MessageList.MessageOrStateAdded"/>
    /// </summary>
    public sealed class MessageAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Создать аргументы для события <see cref="MessageList.MessageOrStateAdded"/>
        /// </summary>
        /// <param name="message">Данные события <see cref="MessageList.MessageOrStateAdded"/></param>
        public MessageAddedEventArgs(Message message)
        {
            // Holds the message instance kept in the list, not a copy, so handlers see its later
            // changes.
            Message = message;
        }

        /// <summary>
        /// Данные события <see cref="MessageList.MessageOrStateAdded"/>
        /// </summary>
        public Message Message { get; private set; }
    }
}
