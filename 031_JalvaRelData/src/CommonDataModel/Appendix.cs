namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Extra data of a dataset beside its pulses and matrices.
    /// </summary>
    public abstract class Appendix
    {
        public abstract AppendixType Type { get; }
    }
}
