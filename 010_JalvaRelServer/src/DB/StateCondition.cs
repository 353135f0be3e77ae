/*
 * Stores one condition attached to an alarm state; TryInsert writes it under Owner.Id, so the
 * owner must already be inserted.
 */
namespace JalvaRel.Server.DB
{
    public class StateCondition : IStateCondition
    {
        public IAlarmState Owner { get; set; }
        public string Caller { get; set; }
        public int State { get; set; }
        public string Description { get; set; }
        public long? Id { get; set; }
        public int? StateId { get; set; }

        public bool TryInsert()
        {
            try
            {
                Id = SqlCommands.AddStateCondition(Owner.Id, Description, State, Caller);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fails without a database call when the condition was never inserted; State changes only
        /// after the database update succeeds.
        /// </summary>
        public bool TryChangeState(int state)
        {
            try
            {
                if (Id.HasValue)
                {
                    SqlCommands.ChangeConditionState(Id.Value, state);
                    State = state;
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
