/*
 * Event argument types carrying new messages or new values. Both are marked serializable, but the
 * message arguments copy their inputs into arrays while the value arguments keep the sequence as
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonObjects;

namespace JalvaRel.Processing
{
    [Serializable]
    public class NewMessagesEventArgs
    {
        public NewMessagesEventArgs(IEnumerable<Message> messages, IEnumerable<Message> deviceMessages,
            IEnumerable<Message> objectMessages, bool hasLogMessages)
        {
            // ToArray runs each sequence once here, so later changes to the sources are not seen;
            // a null argument throws.
            Messages = messages.ToArray();
            DeviceMessages = deviceMessages.ToArray();
            ObjectMessages = objectMessages.ToArray();
            HasNewLogMessages = hasLogMessages;
        }

        public Message[] ObjectMessages { get; private set; }
        public Message[] Messages { get; private set; }
        public Message[] DeviceMessages { get; private set; }
        public bool HasNewLogMessages { get; private set; }
    }

    [Serializable]
    public class NewValuesEventArgs
    {
        public NewValuesEventArgs(IEnumerable<ExtendedValue> values)
        {
            // Stored unevaluated, so a lazy query runs again on every enumeration.
            this.Values = values;
        }

        public IEnumerable<ExtendedValue> Values { get; private set; }
    }
}
