/*
 * One saved dataset block: its type number, as in function-73 datasets, and its raw bytes.
 */
namespace JalvaRel.IO.JS
{
    public class SaveDataBlock
    {
        public int Type { get; set; }

        public byte[] Data { get; set; }
    }
}
