/*
 * One signal's value at a given time, with its state, usable wherever ISignalValue is expected.
 */
using System;
using JalvaRel.Data;

namespace JalvaRel.Server.DB
{
    public class HistoryItem:ISignalValue
    {
        public int SignalId { get; set; }
        public int State { get; set; }
        public DateTime Time { get; set; }
        public double Value { get; set; }

        public override string ToString()
        {
            // SignalId and State are left out of the text.
            return $"{Time}: {Value.SmartRound()}";
        }
    }
}
