namespace JalvaRel.Data
{
    /// <summary>
    /// A sample of an RFM package: time X (ns from the package start) and level Y (V).
    /// </summary>
    public struct RfmPoint
    {
        public RfmPoint(double x, float y)
        {
            X = x;
            Y = y;
        }

        public double X;
        public float Y;
    }
}
