/*
 * One link from a register address on a device to the target id whose latest value is written
 * there.
 */
using System;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.Exchange
{
    public class ExchangeItem
    {
        private WriteType _type;

        public WriteType Type
        {
            get => _type;
            set => _type = value;
        }

        public uint SourceAddress { get; set; }

        public uint TargetId { get; set; }
    }
}
