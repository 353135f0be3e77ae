/*
 * Groups a signal id, a numeric value and an integer state into one mutable value type, each
 * filled by the constructor.
 */
namespace JalvaRel.Server.Relay
{
    public struct RelayControllerValue
    {
        public RelayControllerValue(long signalId, double value, int state)
        {
            SignalId = signalId;
            Value = value;
            State = state;
        }

        public long SignalId;

        public double Value;

        public int State;
    }
}
