namespace JalvaRel.Data
{
    /// <summary>
    /// A point of a weighted line: position X, height Y and the weight (Value) it carries.
    /// </summary>
    public class P2D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Value { get; set; }
    }
}
