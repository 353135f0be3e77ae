namespace JalvaRel.IO.Core
{
    /// <summary>
    /// A further status register of a device, read after the main one.
    /// </summary>
    public class ExtraRegister
    {
        public int Address { get; set; }
    }
}
