/*
 * Mutable value type pairing a point's X, Y, Z coordinates with its amplitude and phase; the
 * constructor sets all five fields.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public struct PointPolar
    {
        public double X;
        public double Y;
        public double Z;
        public double Amp;
        public double Phase;

        public PointPolar(double x, double y, double z, double amp, double phase)
        {
            X = x;
            Y = y;
            Z = z;
            Amp = amp;
            Phase = phase;
        }
    }
}
