/*
 * Checks that ProcessManager runs items sharing a key (the text before '/') one at a time, while
 * items with different keys run at the same time. The list callback adds three items once, two on
 * line A and one on B. The Execution handler counts the runs per line and overall, keeps each run
 * open for 400 ms, and records the highest counts seen.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using JalvaRel.Server.ProcessManagement;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class LineGroupingTests
    {
        [Fact]
        public void DevicesOnOneLineRunInTurnAndLinesInParallel()
        {
            var running = new ConcurrentDictionary<string, int>();
            int lineAMax = 0, totalMax = 0, total = 0, done = 0;
            using (var manager = new ProcessManager<string>(d => d.Split('/')[0], list =>
            {
                // The list is filled only while it is empty, so later calls do not add duplicates.
                if (list.Count == 0)
                {
                    foreach (var device in new[] { "A/1", "A/2", "B/1" })
                        list.Add(new ProcessManagerProcessInfo<string>(TimeSpan.FromHours(1), device));
                }
            }, 100))
            {
                manager.Execution += (sender, e) =>
                {
                    var line = e.Process.Arguments.Split('/')[0];
                    var onLine = running.AddOrUpdate(line, 1, (k, v) => v + 1);
                    var all = Interlocked.Increment(ref total);
                    if (line == "A")
                        InterlockedMax(ref lineAMax, onLine);
                    InterlockedMax(ref totalMax, all);
                    // Holding each run open lets concurrent runs overlap; without the pause the
                    // maxima could stay at 1 whatever the manager does.
                    Thread.Sleep(400);
                    running.AddOrUpdate(line, 0, (k, v) => v - 1);
                    Interlocked.Decrement(ref total);
                    Interlocked.Increment(ref done);
                };
                manager.Start();
                var deadline = DateTime.Now.AddSeconds(20);
                while (Volatile.Read(ref done) < 3 && DateTime.Now < deadline)
                    Thread.Sleep(50);
            }

            Assert.Equal(3, done);
            Assert.Equal(1, lineAMax);
            // 2 is A/1 or A/2 alongside B/1; 3 would mean both A items ran at once.
            Assert.Equal(2, totalMax);
        }

        /// <summary>
        /// The loop stops once the target is at least value. Example: the target is 1 and value is
        /// 2, and the exchange sets 2 unless another thread changed the target first. If that
        /// thread wrote 3, the re-read gives 3 ≥ 2 and the loop ends.
        /// </summary>
        static void InterlockedMax(ref int target, int value)
        {
            int current;
            while ((current = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, current) != current)
            {
            }
        }
    }
}
