namespace netExtensionLib.Equations
{
    /// <summary>
    /// One equation f(x) = 0 of a system solved by <see cref="NewtonMethod"/>.
    /// </summary>
    public delegate double NewtonEquation(double[] x);
}
