/*
 * Rounds numbers to a precision that depends on their magnitude, converts degrees to radians, and
 * fills a HelixToolkit LineBuilder with the lines of a grid in one coordinate plane. The
 * single-step grid overload forwards to the two-step one, which does all the line building.
 */
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using System;
using System.Windows.Media.Media3D;

namespace PrpsDX.ViewModels
{
    static class Utims3D
    {
        /// <summary>
        /// Picks the number of decimals from the absolute value, so large numbers lose fractions
        /// and small ones keep digits: 123.456 gives 123, 12.34 gives 12.3, 0.5 gives 0.5, and
        /// 0.0123 gives 0.012. Values at or below 0.001, including zero, keep six decimals.
        /// </summary>
        public static double SmartRound(this double value)
        {
            double val = Math.Abs(value);
            if (val > 100)
                return Math.Round(value);
            else if (val > 10)
                return Math.Round(value, 1);
            else if (val > 1)
                return Math.Round(value, 2);
            else if (val > 0.1)
                return Math.Round(value, 2);
            else if (val > 0.01)
                return Math.Round(value, 3);
            else if (val > 0.001)
                return Math.Round(value, 4);
            else
                return Math.Round(value, 6);
        }
        public static double SmartRound(this float value)
        {
            return ((double)value).SmartRound();
        }

        /// <summary>
        /// 180 degrees gives π.
        /// </summary>
        public static double ToRadians(this float val)
        {
            return (Math.PI / 180) * val;
        }

        public static LineBuilder GenerateGrid(float step, Vector3 plane, int min0 = 0, int max0 = 10, int min1 = 0, int max1 = 10)
        {
            return GenerateGrid(step, step, plane, min0, max0, min1, max1);
        }
        /// <summary>
        /// The plane vector names the axis whose coordinate stays zero; any vector other than UnitX
        /// or UnitY gives the XY plane. The first loop places lines across the first range, and the
        /// second places lines across the second range. Both steps must be positive, or the loops
        /// never end. Steps of 1 over 0..10 and 0..10 give 11 + 11 lines.
        /// </summary>
        public static LineBuilder GenerateGrid(float step1, float step2, Vector3 plane, int min0 = 0, int max0 = 10, int min1 = 0, int max1 = 10)
        {
            var builder = new LineBuilder();
            Vector3 vect1, vect2;

            if(plane == Vector3.UnitX)
            {
                for(float i = min0; i <= max0; i += step1)
                {
                    // In the YZ plane, the first loop's lines run along Z at each Y position.
                    vect1 = new Vector3(0, i, min1);
                    vect2 = new Vector3(0, i, max1);
                    builder.AddLine(vect1, vect2);
                }
                for (float i = min1; i <= max1; i += step2)
                {
                    vect1 = new Vector3(0, min0, i);
                    vect2 = new Vector3(0, max0, i);
                    builder.AddLine(vect1, vect2);
                }
            }
            else if(plane == Vector3.UnitY)
            {
                for (float i = min0; i <= max0; i += step1)
                {
                    vect1 = new Vector3(i, 0, min1);
                    vect2 = new Vector3(i, 0, max1);
                    builder.AddLine(vect1, vect2);
                }
                for (float i = min1; i <= max1; i += step2)
                {
                    vect1 = new Vector3(min0, 0, i);
                    vect2 = new Vector3(max0, 0, i);
                    builder.AddLine(vect1, vect2);
                }
            }
            else
            {
                for (float i = min0; i <= max0; i += step1)
                {
                    vect1 = new Vector3(i, min1, 0);
                    vect2 = new Vector3(i, max1, 0);
                    builder.AddLine(vect1, vect2);
                }
                for (float i = min1; i <= max1; i += step2)
                {
                    vect1 = new Vector3(min0, i, 0);
                    vect2 = new Vector3(max0, i, 0);
                    builder.AddLine(vect1, vect2);
                }
            }
                

            return builder;
        }
    }
}
