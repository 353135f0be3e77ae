/*
 * Five relay action kinds, numbered 0 to 4 in declared order.
 */
namespace JalvaRel.Server.Relay
{
    public enum RelayActionType
    {
        ValueIn,
        StateIn,
        StateInConfirm,
        StateInConfirmOnly,
        StateInPrivilix
    }
}
