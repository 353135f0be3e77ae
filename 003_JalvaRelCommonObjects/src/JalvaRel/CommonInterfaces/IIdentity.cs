namespace JalvaRel.CommonInterfaces
{
    /// <summary>
    /// An object identified by its database key.
    /// </summary>
    public interface IIdentity
    {
        long Id { get; }
    }
}
