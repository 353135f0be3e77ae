/*
 * Owner kinds Device, Rule and Condition, numbered 0 to 2.
 */
namespace JalvaRel.Server.Diagnostic
{
    public enum GrouRelationOwner
    {
        Device,
        Rule,
        Condition,
    } 
}
