namespace JalvaRel.IO
{
    /// <summary>
    /// A stored dataset of a device tree.
    /// </summary>
    public interface IDataSet
    {
    }
}
