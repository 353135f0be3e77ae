/*
 * Event arguments that carry a pulse array, stored by reference as passed, null included.
 */
using JalvaRel.Data;
using System;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    internal class TFFilterChangedEventArgs : System.EventArgs
    {
        public TFFilterChangedEventArgs(IComplexPulse[] pulses) {
            Pulses = pulses;
        }

        public IComplexPulse[] Pulses { get; }
    }
}
