/*
 * Integer grid types. Point has value equality, and each Points class converts one world-unit
 * shape or setting into grid steps by dividing by res and rounding. Every Points constructor
 * copies n unchanged and converts each position, length and radius the same way. Math.Round rounds
 * midpoints to even by default. PointsWorld gives the number of grid points along each axis.
 */
using System;

namespace TR60.Core
{
    class Point
    {
        public int x { get; set; }
        public int y { get; set; }
        public int z { get; set; }

        public Point(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(Point other)
        {
            return ((this.x == other.x) && (this.y == other.y) && (this.z == other.z));
        }

        /// <summary>
        /// A null argument returns false through the base Equals. Any non-Point argument throws
        /// InvalidCastException instead of returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return base.Equals(obj);

            if (obj is Point)
                return Equals(obj as Point);
            else
                throw new InvalidCastException("the 'obj' Argument is not a Point object");
        }

        /// <summary>
        /// Packs the coordinates in base 1000, so (1,2,3) gives 1002003. Coordinates of 1000 or
        /// more can share a hash, for example (0,1000,0) and (1,0,0) both give 1000000.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.x * 1000000 + this.y*1000+ this.z);
        }
    }

    class PointsWorld
    {
        public int lenx;
        public int leny;
        public int lenz;
        public double res;
        public double velFac;
        public double sampleRate;

        /// <summary>
        /// Adds one so both ends are included. For example, lenx 2.0 with res 0.1 gives 20 + 1 = 21
        /// points, indices 0 to 20.
        /// </summary>
        public PointsWorld(World w)
        {
            this.res = w.res;
            this.lenx = (int)(Math.Round(w.lenx / this.res)) + 1;
            this.leny = (int)(Math.Round(w.leny / this.res)) + 1;
            this.lenz = (int)(Math.Round(w.lenz / this.res)) + 1;
            this.velFac = w.vf;
            this.sampleRate = w.sampleRate;
        }
    }

    class PointsSen
    {
        public int n;
        public int x;
        public int y;
        public int z;

        /// <summary>
        /// Converts the sensor position to grid indices. For example, x 1.23 with res 0.1 gives
        /// 12.3, which rounds to 12.
        /// </summary>
        public PointsSen(Sensor s, double res)
        {
            this.n = s.n;
            this.x = (int)(Math.Round(s.x / res));
            this.y = (int)(Math.Round(s.y / res));
            this.z = (int)(Math.Round(s.z / res));
        }
    }

    class PointsCube
    {
        public int n;
        public int x;
        public int y;
        public int z;
        public int xl;
        public int yl;
        public int zl;

        /// <summary>
        /// Both the corner position and the side lengths become grid steps, so a length smaller
        /// than half a step rounds to 0.
        /// </summary>
        public PointsCube(Cube c, double res)
        {
            this.n = c.n;
            this.x = (int)(Math.Round(c.x / res));
            this.y = (int)(Math.Round(c.y / res));
            this.z = (int)(Math.Round(c.z / res));
            this.xl = (int)(Math.Round(c.lenx / res));
            this.yl = (int)(Math.Round(c.leny / res));
            this.zl = (int)(Math.Round(c.lenz / res));
        }
    }

    class PointsCyl
    {
        public int n;
        public int x;
        public int y;
        public int z;
        public int xl;
        public int yl;
        public int zl;
        public int r;

        /// <summary>
        /// The radius is scaled by the same res as the position and lengths.
        /// </summary>
        public PointsCyl(Cylinder c, double res)
        {
            this.n = c.n;
            this.x = (int)(Math.Round(c.x / res));
            this.y = (int)(Math.Round(c.y / res));
            this.z = (int)(Math.Round(c.z / res));
            this.xl = (int)(Math.Round(c.lenx / res));
            this.yl = (int)(Math.Round(c.leny / res));
            this.zl = (int)(Math.Round(c.lenz / res));
            this.r = (int)(Math.Round(c.radius / res));
        }
    }

    class PointsBushing
    {
        public int n;
        public int x;
        public int y;
        public int z;
        public int xl;
        public int yl;
        public int zl;
        public int r;

        /// <summary>
        /// Same conversion as PointsCyl, including the radius.
        /// </summary>
        public PointsBushing(Bushing b, double res)
        {
            this.n = b.n;
            this.x = (int)(Math.Round(b.x / res));
            this.y = (int)(Math.Round(b.y / res));
            this.z = (int)(Math.Round(b.z / res));
            this.xl = (int)(Math.Round(b.lenx / res));
            this.yl = (int)(Math.Round(b.leny / res));
            this.zl = (int)(Math.Round(b.lenz / res));
            this.r = (int)(Math.Round(b.radius / res));
        }
    }

    class PointsCubeAscend
    {
        public int n;
        public int x;
        public int y;
        public int z;
        public int xl;
        public int yl;
        public int zl;

        /// <summary>
        /// Same conversion as PointsCube.
        /// </summary>
        public PointsCubeAscend(CubeAscend c, double res)
        {
            this.n = c.n;
            this.x = (int)(Math.Round(c.x / res));
            this.y = (int)(Math.Round(c.y / res));
            this.z = (int)(Math.Round(c.z / res));
            this.xl = (int)(Math.Round(c.lenx / res));
            this.yl = (int)(Math.Round(c.leny / res));
            this.zl = (int)(Math.Round(c.lenz / res));
        }
    }
}
