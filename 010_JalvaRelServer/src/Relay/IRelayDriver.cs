/*
 * Disposable relay driver that lists relays, opens and resets, reads or writes one relay with bool
 * success, and reads bits.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JalvaRel.Server.Relay
{
    public interface IRelayDriver : IDisposable
    {
        IEnumerable<Relay> InitRelays();
        bool Reset();
        bool Open();
        bool IsOpened { get; }        
        bool Read(Relay relay);
        bool Write(Relay relay, RelayState state);
        BitArray ReadDiByte();
    }
}
