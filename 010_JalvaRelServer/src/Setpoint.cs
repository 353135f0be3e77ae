/*
 * Plain data holder for one alarm setpoint: alarm type and mode, the target item, optional
 * activity and setpoint-address conditions, and the threshold value. It has no behaviour.
 */
using JalvaRel.Data;
using System;

namespace JalvaRel.Server.DB
{
    public sealed class Setpoint
    {
        public AlarmType Type { get; set; }
        public AlarmMode Mode { get; set; }
        public bool IsAddress { get; set; }
        public int ItemId { get; set; }
        public int? Activity { get; set; }
        public int? ActivityAll { get; set; }
        public int? ActivityAllBit { get; set; }
        public int? UseSetpointAddr { get; set; }
        public int? UseSetpointValue { get; set; }
        public float Value { get; set; }
    }
}
