namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// A named blob of the server's data_store table (key, name, data).
    /// </summary>
    public class StoredData
    {
        public string Key { get; set; }

        public string Name { get; set; }

        public byte[] Data { get; set; }
    }
}
