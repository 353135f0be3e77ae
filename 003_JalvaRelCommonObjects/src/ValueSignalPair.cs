namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// An alarm message with the signal it belongs to and the object the pair is reported under.
    /// </summary>
    public class ValueSignalPair
    {
        public ValueSignalPair(Signal signal, Message message, long objectId)
        {
            Signal = signal;
            Message = message;
            ObjectId = objectId;
        }

        public Signal Signal { get; }

        public Message Message { get; }

        public long ObjectId { get; }
    }
}
