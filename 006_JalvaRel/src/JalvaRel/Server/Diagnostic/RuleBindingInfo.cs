/*
 * Plain data holder for a rule binding: enabled flag, identifiers and name.
 */
namespace JalvaRel.Server.Diagnostic
{
    public class RuleBindingInfo
    {
        public bool IsEnabled { get; set; }

        public uint Id { get; set; }

        public uint RuleId { get; set; }

        public string Name { get; set; }
    }
}
