/*
 * Places gas samples on the Duval triangle through DuvaleDataItem.ToFinalPoint. The zone is found
 * by testing the point against each DuvaleArea polygon in turn, and the first match wins. A sample
 * with no gas must land in no zone.
 */
using System;
using System.Linq;
using JalvaRel.Server.Diagnostic.Charts;
using OxyPlot;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// The Duval triangle: a gas sample (ppm of CH4, C2H4, C2H2) is drawn at the point of its shares, inside
    /// the fault zone that IEC 60599 gives for those shares.
    /// </summary>
    public class DuvalTests
    {
        static string ZoneOf(double ch4, double c2h4, double c2h2)
        {
            var point = new DuvaleDataItem(DateTime.Now, ch4, c2h4, c2h2).ToFinalPoint();
            return DuvaleArea.GetAreas().FirstOrDefault(a => Inside(a.Points.Select(p => p.ToDataPoint()).ToArray(), point.X, point.Y))?.Name;
        }

        /// <summary>
        /// Ray casting: each edge that straddles y and crosses to the right of x flips inside, so
        /// an odd count means inside. The straddle test excludes horizontal edges, so the division
        /// never divides by zero.
        /// </summary>
        static bool Inside(DataPoint[] polygon, double x, double y)
        {
            var inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                if ((polygon[i].Y > y) != (polygon[j].Y > y) &&
                    x < (polygon[j].X - polygon[i].X) * (y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                    inside = !inside;
            return inside;
        }

        [Theory]
        [InlineData(99, 0.5, 0.5, "PD")]
        [InlineData(20, 10, 70, "D1")]
        [InlineData(20, 45, 35, "D2")]
        [InlineData(88, 10, 2, "T1")]
        [InlineData(30, 60, 10, "T3")]
        [InlineData(60, 30, 10, "DT")]
        public void GasSharesFallInTheirFaultZone(double ch4, double c2h4, double c2h2, string zone)
        {
            // Multiplying every gas by 7 keeps the shares, so the zone must not depend on the
            // total amount.
            Assert.Equal(zone, ZoneOf(ch4 * 7, c2h4 * 7, c2h2 * 7));
        }

        [Fact]
        public void SampleWithoutGasesIsInNoZone()
        {
            Assert.Null(ZoneOf(0, 0, 0));
        }
    }
}
