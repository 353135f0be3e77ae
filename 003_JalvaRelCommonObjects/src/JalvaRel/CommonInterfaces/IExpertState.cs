namespace JalvaRel.CommonInterfaces
{
    /// <summary>
    /// A diagnostic state of a device (and optionally one of its channels) produced by an expert
    /// rule.
    /// </summary>
    public interface IExpertState : IDeviceIdentifier, ICommonState
    {
        int RuleTypeKey { get; set; }

        int? Channel { get; set; }

        long ObjectId { get; set; }
    }
}
