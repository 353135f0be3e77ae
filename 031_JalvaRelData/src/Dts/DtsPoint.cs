namespace JalvaRel.Data.Dts
{
    /// <summary>
    /// One point of a distributed temperature trace: distance (m) and value.
    /// </summary>
    public class DtsPoint
    {
        public float X { get; set; }

        public float Y { get; set; }
    }
}
