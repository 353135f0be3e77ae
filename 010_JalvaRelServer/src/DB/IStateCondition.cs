/*
 * A condition with nullable Id and StateId and an owning alarm state; its change and insert
 * attempts return bool.
 */
using System;

namespace JalvaRel.Server.DB
{
    public interface IStateCondition
    {
        string Caller { get; set; }
        string Description { get; set; }
        long? Id { get; set; }
        IAlarmState Owner { get; set; }
        int State { get; set; }
        int? StateId { get; set; }

        Boolean TryChangeState(int state);
        bool TryInsert();
    }
}
