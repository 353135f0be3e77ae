/*
 * Plain data holder for one setpoint: alarm type and mode, an item id, a float value and several
 * optional integer settings. It has no behaviour of its own.
 */
using netExtensionLib.Diagnostics.Log;
using netExtensionLib.Network.Message;
using netExtensionLib.Logic.ActiveObject;
using netExtensionLib.Services;

namespace JalvaRel.Server.DB
{
    /// <summary>
     /// The setpoint.
     /// </summary>
    public sealed class Setpoint
    {
        /// <summary>
        /// Тип тревоги.
        /// </summary>
        public AlarmType Type { get; set; }

        /// <summary>
        /// Тип аварии.
        /// </summary>
        public AlarmMode Mode { get; set; }

        public bool IsAddress { get; set; }

        public int ItemId { get; set; }

        /// <summary>
        /// These members are nullable, so a setting left null can be told apart from one set to
        /// zero.
        /// </summary>
        public int? Activity { get; set; }

        public int? ActivityAll { get; set; }

        public int? ActivityAllBit { get; set; }

        public int? UseSetpointAddr { get; set; }

        public int? UseSetpointValue { get; set; }

        public float Value { get; set; }
    }
}
