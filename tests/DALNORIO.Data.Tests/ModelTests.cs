/*
 * Exercises the data-model layer through four independent tests. An XML configuration is parsed
 * into a node tree, its index is rebuilt and queried with per-user role filtering, and a node is
 * inserted. A file-backed time log is appended to out of order, read back by time range and
 * trimmed by size. A bounded rolling average and FIR filter design are checked with worked
 * numbers. Each test builds its own input, so no state is shared between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DALNORIO.Data.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The tree is one chain, city c1 to substation s1 to equipment e1, and only e1 lists role
        /// ops. The second Dev node has no Id, and user guest holds only role none.
        /// </summary>
        private const string Config = @"<?xml version=""1.0""?>
<DALNORIOConfiguration>
  <Equipment>
    <Users><Users>
      <DALNORIOUser><Id>ops</Id><Roles><string>ops</string></Roles></DALNORIOUser>
      <DALNORIOUser><Id>guest</Id><Roles><string>none</string></Roles></DALNORIOUser>
    </Users></Users>
    <Nodes>
      <SNode><Id>c1</Id><Type>City</Type><Nodes>
        <SNode><Id>s1</Id><Type>Sub</Type><Nodes>
          <SNode><Id>e1</Id><Type>Eq</Type><Roles><string>ops</string></Roles><Nodes>
            <SNode><Id>d1</Id><Name>UHF 1</Name><Type>Dev</Type><Connection><Host>127.0.0.1</Host><Port>2000</Port></Connection></SNode>
            <SNode><Type>Dev</Type></SNode>
          </Nodes></SNode>
        </Nodes></SNode>
      </Nodes></SNode>
    </Nodes>
  </Equipment>
</DALNORIOConfiguration>";

        [Fact]
        public void Configuration_loads_rebuilds_its_index_and_answers_queries()
        {
            // RebuildIndex gets a callback that collects each problem instead of throwing, so one
            // bad node does not stop the load.
            var config = Encoding.UTF8.GetBytes(Config).ParseAs<DALNORIOConfiguration>();
            var eq = config.Equipment;
            var errors = new List<Exception>();
            eq.RebuildIndex(errors.Add);

            // The node without an id is reported and taken out of the tree.
            Assert.Single(errors);
            // Only d1 is left under e1 once the id-less node is reported and removed.
            Assert.Single(eq.IndexEq["e1"].Nodes);
            // QueryBy looks a node up by type and id; without a User no role filtering is applied.
            Assert.Equal(2000, eq.QueryBy(new SNodeQuery { Type = SNodeType.Dev, Id = "d1" }).Connection.Port);
            Assert.Equal("d1", eq.QueryBy(new SNodeQuery { Type = SNodeType.Eq, Id = "e1" }).Nodes.Single().Id);
            // For guest, e1 is dropped from the children of s1 because guest lacks role ops; for
            // ops, e1 stays.
            Assert.Empty(eq.QueryBy(new SNodeQuery { Type = SNodeType.Sub, Id = "s1", User = "guest" }).Nodes);
            Assert.Equal("e1", eq.QueryBy(new SNodeQuery { Type = SNodeType.Sub, Id = "s1", User = "ops" }).Nodes.Single().Id);
            // An unknown id gives null rather than an exception, and so does the device under e1
            // when guest asks for it.
            Assert.Null(eq.QueryBy(new SNodeQuery { Type = SNodeType.Dev, Id = "d9" }));
            Assert.Null(eq.QueryBy(new SNodeQuery { Type = SNodeType.Dev, Id = "d1", User = "guest" }));

            // For Insert, Id names the parent node (e1) and Data is the new child. A second insert
            // of the same d2 is expected to throw.
            eq.Update(new SNodeQuery { Action = QueryAction.Insert, Type = SNodeType.Dev, Id = "e1", Data = new SNode { Id = "d2", Type = SNodeType.Dev } });
            Assert.Throws<Exception>(() => eq.Update(new SNodeQuery { Action = QueryAction.Insert, Type = SNodeType.Dev, Id = "e1", Data = new SNode { Id = "d2", Type = SNodeType.Dev } }));
            // The index is rebuilt after the insert so that QueryBy sees d2, which follows d1 in
            // the children.
            eq.RebuildIndex(errors.Add);
            Assert.Equal(new[] { "d1", "d2" }, eq.QueryBy(new SNodeQuery { Type = SNodeType.Eq, Id = "e1" }).Nodes.Select(n => n.Id));
        }

        [Fact]
        public void ContinuousLog_selects_a_time_range_in_order_and_trims_the_oldest_rows()
        {
            // The temporary file is deleted in the finally block, even if an assertion fails.
            var path = Path.GetTempFileName();
            try
            {
                var t = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Local);
                var log = new ContinuousLog(path);
                // Rows are appended out of time order (b at +2 s, a at +0 s, c at +9 s), and then
                // a junk line is written straight to the file.
                log.Append(t.AddSeconds(2), new ContinuousLogEntryDALNORIO { Rssi = -60, SenderKey = "b" });
                log.Append(t, new ContinuousLogEntryDALNORIO { Rssi = -70, SenderKey = "a" });
                log.Append(t.AddSeconds(9), new ContinuousLogEntryDALNORIO { Rssi = -50, SenderKey = "c" });
                File.AppendAllText(path, "not a row\n");

                // The range [t, t+5 s] yields a, then b, sorted by time. Row c lies outside the
                // range, and the junk line is skipped without an error.
                var rows = log.Select<ContinuousLogEntryDALNORIO>(t, t.AddSeconds(5));
                Assert.Equal(new[] { "a", "b" }, rows.Select(r => r.Data.SenderKey));
                Assert.Equal(-70, rows[0].Data.Rssi);

                // With a 200-byte limit, 30 more rows must cause trimming. The file stays under
                // 500 bytes, the newest row k39 survives and the oldest row a is gone.
                log.MaxFileSize = 200;
                for (int i = 10; i < 40; i++)
                    log.Append(t.AddSeconds(i), new ContinuousLogEntryDALNORIO { SenderKey = "k" + i });
                Assert.True(new FileInfo(path).Length <= 2 * 200 + 100);
                var kept = log.Select<ContinuousLogEntryDALNORIO>(t, t.AddHours(1)).Select(r => r.Data.SenderKey).ToList();
                Assert.Equal("k39", kept.Last());
                Assert.DoesNotContain("a", kept);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RollingAverage_stops_growing_the_history_weight_at_the_count_limit()
        {
            // The expected values fit this trace, with the start value 10 weighted once:
            // (10+20)/2=15, then (15·2+20)/3≈16.67. The weight is then held at 3, so
            // (16.67·3+20)/4=17.5.
            var avg = new RollingAverage(3, 10);
            avg.AddOne(20);
            Assert.Equal(15, avg.Value, 6);
            avg.AddOne(20);
            avg.AddOne(20);
            Assert.Equal(17.5, avg.Value, 6);
            Assert.Equal(3, avg.Count);
        }

        [Fact]
        public async Task Fir_design_gives_the_taps_of_the_filter_type_and_refuses_bad_cutoffs()
        {
            // The 5 MHz low-pass design gives 43 taps that sum to 1 and are symmetric, so tap 0
            // equals tap 42.
            var low = await DALNORIOFirFilterTools.ComputeAsync(new DALNORIOFirFilterSettings { Type = DALNORIOFirFilterType.LowPass, CutoffHigh = 5000000 });
            Assert.Equal(43, low.Length);
            Assert.Equal(1.0, low.Sum(), 6);
            Assert.Equal(low[0], low[42], 12);
            // The high-pass taps sum to about 0, and the test pins the centre tap (index 21 of 43)
            // to 1 - 1/6.
            var high = await DALNORIOFirFilterTools.ComputeAsync(new DALNORIOFirFilterSettings { Type = DALNORIOFirFilterType.HighPass, CutoffLow = 5000000 });
            Assert.Equal(0.0, high.Sum(), 1);
            Assert.Equal(1 - 1 / 6.0, high[21], 6);

            // Item1 holds the integer taps, each expected to lie within ±16384.
            var integer = await DALNORIOFirFilterTools.ComputeIntegerAsync(new DALNORIOFirFilterSettings { Type = DALNORIOFirFilterType.LowPass, CutoffHigh = 5000000 });
            Assert.Equal(43, integer.Item1.Length);
            Assert.True(integer.Item1.Max(v => Math.Abs(v)) <= 16384);

            // Bad cutoffs give null rather than an exception. Here that is a 40 MHz high-pass, and
            // a band-pass whose low cutoff lies above its high one.
            Assert.Null(await DALNORIOFirFilterTools.ComputeAsync(new DALNORIOFirFilterSettings { Type = DALNORIOFirFilterType.HighPass, CutoffLow = 40000000 }));
            Assert.Null(await DALNORIOFirFilterTools.ComputeAsync(new DALNORIOFirFilterSettings { Type = DALNORIOFirFilterType.BandPass, CutoffLow = 9000000, CutoffHigh = 1000000 }));
        }
    }
}
