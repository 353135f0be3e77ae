namespace JalvaRel.IO
{
    /// <summary>
    /// A folder of stored datasets in a device tree.
    /// </summary>
    public interface IFolder
    {
    }
}
