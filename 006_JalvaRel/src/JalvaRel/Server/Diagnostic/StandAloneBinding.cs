/*
 * Plain data holder binding a rule id to a device key, with optional extras.
 */
namespace JalvaRel.Server.Diagnostic
{
    public class StandAloneBinding
    {
        public long Id { get; set; }

        public uint RuleId { get; set; }


        public long DeviceUniqueKey { get; set; }

        public uint? ExternalRuleId { get; set; }

        public object Tag { get; set; }
    }
}
