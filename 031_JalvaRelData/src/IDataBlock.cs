namespace JalvaRel.Data
{
    /// <summary>
    /// One block of a device dataset: its type and its (unpacked) bytes.
    /// </summary>
    public interface IDataBlock
    {
        int Type { get; }

        byte[] GetData();
    }
}
