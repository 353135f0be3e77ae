/*
 * Holds one relay's integer key, the time it was last set and its state, which starts as Undefined
 * until something assigns it.
 */
using System;

namespace JalvaRel.Server.Relay
{
    public sealed class Relay
    {
        private DateTime _setTime = DateTime.MinValue;
        private RelayState _state = RelayState.Undefined;

        public Relay(int key)
        {
            Key = key;
        }

        public int Key { get; private set; } = 0;

        public DateTime SetTime
        {
            get => _setTime;
            set => _setTime = value;
        }

        public RelayState State
        {
            get => _state;
            set => _state = value;
        }

        /// <summary>
        /// Formats as key, colon and state, so key 3 still in its initial state gives "3:
        /// Undefined".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", Key, _state);
        }
    }
}
