namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// One value of an online test as a recording keeps it: its key (OnlineTestParameter) and value.
    /// </summary>
    public class OnlineTestStoredValue
    {
        public int Type { get; set; }

        public double Value { get; set; }
    }
}
