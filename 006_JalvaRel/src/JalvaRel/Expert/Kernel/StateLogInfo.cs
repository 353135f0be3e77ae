/*
 * Immutable record of one state log entry, created by MOutput.AddStateLogEntry with state,
 * channel, owning subsystem and optional message.
 */
namespace Jalvarel.Expert.Kernel
{
    public class StateLogInfo
    {
        public StateLogInfo(int state, uint channel, Subsystem owner, string message)
        {
            State = state;
            Channel = channel;
            Owner = owner;
            Messaage = message;
        }

        public int State { get; }
        public uint Channel { get; }
        public Subsystem Owner { get; }
        public string Messaage { get; }
    }
}
