namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// An item (M) with a key it is ordered by (D), e.g. a measurement and its distance in time.
    /// </summary>
    public class z<TM, TD>
    {
        public z(TM m, TD d)
        {
            M = m;
            D = d;
        }

        public TM M { get; }

        public TD D { get; }
    }
}
