namespace JalvaRel.CommonObjects.Selectors
{
    /// <summary>
    /// The short name some browsers use for <see cref="IIndependantSignalDetailsBrowser"/>.
    /// </summary>
    public interface IIndependantSignalBrowser : IIndependantSignalDetailsBrowser
    {
    }
}
