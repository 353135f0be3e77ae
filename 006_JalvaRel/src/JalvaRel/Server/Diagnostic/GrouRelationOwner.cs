/*
 * Three owner kinds with fixed values: device 0, rule 1, condition 2.
 */
namespace JalvaRel.Server.Diagnostic
{
    public enum GrouRelationOwner
    {
        Device = 0,
        Rule = 1,
        Condition = 2,
    }
}
