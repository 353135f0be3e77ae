/*
 * Plain data holders for a rule binding (enabled flag, ids, name) and an alternative rule name
 * with description.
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

    // Класс, содержащий информацию по альтернативному имени правила.
    public class AlternativeName
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
