/*
 * Holds one controller reading: a signal id with its numeric value and an integer state, set
 * together by the constructor.
 */
namespace JalvaRel.Server.Relay
{
    public struct RelayControllerValue
    {
        public uint SignalId;
        public double Value;
        public int State;

        public RelayControllerValue(uint signalId, double value, int state)
        {
            SignalId = signalId;
            Value = value;
            State = state;
        }
    }
}
