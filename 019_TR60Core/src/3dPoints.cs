/*
 * Converts sensor and cube positions, and cube lengths, into integer grid steps by dividing by a
 * resolution and rounding; n is copied unchanged.
 */
using System;

namespace TR60.Core
{
    internal class PointsSens
    {
        public int n; public int x; public int y; public int z;

        public PointsSens(Sensor s, double res)
        {
            n = s.n;
            // Math.Round rounds halves to even: with res 0.5, 1.25 gives 2.5 and rounds to 2.
            x = (int)Math.Round(s.x / res);
            y = (int)Math.Round(s.y / res);
            z = (int)Math.Round(s.z / res);
        }
    }

    internal class PointsCubs
    {
        public int n;
        public int x;
        public int y;
        public int z;
        public int xl;
        public int yl;
        public int zl;

        public PointsCubs(Cube c, double res)
        {
            n = c.n;
            x = (int)Math.Round(c.x / res);
            y = (int)Math.Round(c.y / res);
            z = (int)Math.Round(c.z / res);
            // Lengths round separately from positions, so x + xl can differ by one from the
            // rounded far edge.
            xl = (int)Math.Round(c.lenx / res);
            yl = (int)Math.Round(c.leny / res);
            zl = (int)Math.Round(c.lenz / res);
        }
    }
}
