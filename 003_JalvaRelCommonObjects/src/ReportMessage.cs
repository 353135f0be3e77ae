/*
 * Flattens one receipt state together with its owning message into a single report row with
 * readable texts. The row's Id is the state's Id, while MessageId keeps the owning message's Id,
 * so several rows may share one MessageId. Category, StateString and LastStateString are chosen
 * from resource strings.
 */
using JalvaRel.CommonObjects.Properties;
using System;

namespace JalvaRel.CommonObjects
{
    public sealed class ReportMessage : Message
    {
        /// <summary>
        /// Requires state.Owner to be set; LastStateString reads the owner's LastState, so the
        /// owner must have at least one state.
        /// </summary>
        public ReportMessage(MessageState state)
        {
            UserReact = state.UserReact;
            Id = state.Id;
            MessageId = state.Owner.Id;
            CreationTime = state.Owner.CreationTime;
            Finalized = state.Owner.Finalized;
            Name = state.Owner.Name;
            ObjectId = state.Owner.ObjectId;
            ObjectPath = state.Owner.ObjectPath;
            OwnerId = state.Owner.OwnerId;
            OwnerType = state.Owner.OwnerType;
            StateTime = state.Time;
            Value = state.Value;

            // Owner type 1 maps to the device category and 2 to the signal category; any other
            // value, including 3, maps to the object category.
            switch (OwnerType)
            {
                case 1:
                    Category = Resources.CatDevice;
                    break;
                case 2:
                    Category = Resources.CatSignal;
                    break;
                default:
                    Category = Resources.CatObject;
                    break;
            }

            // State levels 0, 1 and 2 map to the OK, warning and alarm texts; anything else, such
            // as 5, maps to undefined.
            switch (state.State)
            {
                case 0:
                    StateString = Resources.StateOk;
                    break;
                case 1:
                    StateString = Resources.StateWarning;
                    break;
                case 2:
                    StateString = Resources.StateAlarm;
                    break;
                default:
                    StateString = Resources.StateUndefined;
                    break;
            }

            switch (state.Owner.LastState.State)
            {
                case 0:
                    LastStateString = Resources.StateOk;
                    break;
                case 1:
                    LastStateString = Resources.StateWarning;
                    break;
                case 2:
                    LastStateString = Resources.StateAlarm;
                    break;
                default:
                    LastStateString = Resources.StateUndefined;
                    break;
            }
        }

        public string LastStateString { get; set; }

        public long MessageId { get; set; }

        public string StateString { get; set; }

        public string Category { get; set; }

        public DateTime StateTime { get; set; }

        public double? Value { get; set; }

        public DateTime? UserReact { get; set; }
    }
}
