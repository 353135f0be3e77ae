/*
 * Tests Function73Reader against an in-process device holding timed datasets of typed blocks,
 * seeded through PdDatasets.Add and read over TCP. Execute walks the datasets that a condition
 * selects and raises Result once per dataset, oldest first. It reports progress and returns a
 * state naming the newest dataset read. The tests cover time bounds, a dataset with a lost block
 * settled by the static ReadErrorHandler, and a lost line that is recovered through
 * ReconnectHandler or ended by IsAborted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using ModbusDevice;
using Xunit;

namespace JalvaRel.IO.Tests
{
    /// <summary>The device's datasets read by function 73 as Privilix Portable reads them into a folder.</summary>
    public class Function73ReaderTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 1, 2, 3, 4, 5);

        /// <summary>
        /// Pairs a block type with its ASCII bytes, so that results can be compared as text.
        /// </summary>
        private static Tuple<int, byte[]> Block(int type, string data)
        {
            return Tuple.Create(type, Encoding.ASCII.GetBytes(data));
        }

        private static void AddDataset(StandInDevice device, DateTime time, params Tuple<int, byte[]>[] blocks)
        {
            PdDatasets.Add(device, time, blocks);
        }

        private static ConnectionSettings Tcp(StandInDevice device)
        {
            return new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = device.Port };
        }

        /// <summary>
        /// Must subscribe before Execute runs, because Result is raised during the read; the list
        /// fills in the order the datasets are handed on.
        /// </summary>
        private static List<Function73ResultBlocks> Collect(Function73Reader reader)
        {
            var results = new List<Function73ResultBlocks>();
            reader.Result += (sender, e) => results.Add((Function73ResultBlocks)e.Result);
            return results;
        }

        [Fact]
        public void NewDatasetsAreHandedOnOldestFirst()
        {
            using (var device = new StandInDevice(0, false))
            {
                // The datasets are added out of time order, so the oldest-first order of the
                // results comes from the reader, not from the order of insertion.
                AddDataset(device, T0.AddMinutes(2), Block(0, "HEADER-2"), Block(1, "PULSES-2"));
                AddDataset(device, T0, Block(0, "HEADER-0"));
                AddDataset(device, T0.AddMinutes(1), Block(0, "HEADER-1"));
                var settings = Tcp(device);
                using (var master = settings.CreateModbusMaster())
                {
                    var reader = new Function73Reader();
                    var results = Collect(reader);
                    var progress = new List<double>();
                    reader.ProgressChanged += (sender, e) => progress.Add(e.Progress);

                    // From = T0 is exclusive: the dataset at T0 itself is not handed on, only the
                    // two after it.
                    var state = reader.Execute(1, new F73ExecutionCondition { Command73 = 4, ReadSignalCase = ReadSignalCase.From, From = T0 }, master);

                    Assert.Equal(new[] { T0.AddMinutes(1), T0.AddMinutes(2) }, results.Select(r => r.Time));
                    // Blocks keep their order and type inside a dataset, and each one carries its
                    // dataset's time as SaveTime.
                    Assert.Equal(new[] { "HEADER-2", "PULSES-2" }, results[1].Blocks.Select(b => Encoding.ASCII.GetString(b.Data)));
                    Assert.Equal(new[] { 0, 1 }, results[1].Blocks.Select(b => b.Type));
                    Assert.All(results[1].Blocks, b => Assert.Equal(T0.AddMinutes(2), b.SaveTime));
                    Assert.Same(master, results[0].Master);
                    // The returned state points at the newest dataset and at the last result
                    // raised.
                    Assert.True(state.GotResult && state.IsResultNew);
                    Assert.Equal(T0.AddMinutes(2), state.Time);
                    Assert.Same(results[1], state.BlockResult);
                    // Progress runs from 0 to 1 and never goes back.
                    Assert.Equal(0, progress.First());
                    Assert.Equal(1, progress.Last());
                    Assert.Equal(progress.OrderBy(p => p), progress);

                    var abort = false;
                    // The lower bound is exclusive and the upper one inclusive: with T0 and T0 + 1
                    // min, only T0 + 1 min comes back.
                    Assert.Equal(new[] { T0.AddMinutes(1) }, reader.ReadSignalHeaders(1, T0, master, ref abort, T0.AddMinutes(1)));
                    abort = true;
                    // With abort already set, no headers are read and the list comes back empty.
                    Assert.Empty(reader.ReadSignalHeaders(1, T0, master, ref abort, null));
                }
            }
        }

        [Fact]
        public void CorruptDatasetIsDeclaredEmptyOrLeftAsTheHandlerSays()
        {
            using (var device = new StandInDevice(0, false))
            {
                AddDataset(device, T0, Block(0, "HEADER-0"));
                AddDataset(device, T0.AddMinutes(1), Block(0, "HEADER-1"), Block(1, "PULSES-1"));
                AddDataset(device, T0.AddMinutes(2), Block(0, "HEADER-2"));
                // The device lost the second block of the middle dataset.
                device.Resources.TryRemove(Tuple.Create((ushort)4, (ushort)2, (ushort)1), out _);
                var settings = Tcp(device);
                // AllLost with no time bound selects all three datasets.
                var all = new F73ExecutionCondition { Command73 = 4, ReadSignalCase = ReadSignalCase.AllLost };
                var answers = new Queue<ErrorHandlerAction>();
                // ReadErrorHandler is static, so the finally resets it and it does not carry over
                // into other tests.
                try
                {
                    using (var master = settings.CreateModbusMaster())
                    {
                        // No handler (the server): the read fails.
                        Function73Reader.ReadErrorHandler = null;
                        // With no handler, a dataset with a lost block makes Execute throw
                        // InvalidDataException.
                        Assert.Throws<InvalidDataException>(() => new Function73Reader().Execute(1, all, master));

                        // Each call takes the next queued answer. Dequeue throws on an empty
                        // queue, so a call beyond the queued answers would fail the read.
                        Function73Reader.ReadErrorHandler = () => answers.Dequeue();

                        // Asked again, then declared empty: the read goes on past it.
                        answers.Enqueue(ErrorHandlerAction.Ask);
                        answers.Enqueue(ErrorHandlerAction.Continue);
                        var reader = new Function73Reader();
                        var results = Collect(reader);
                        var errors = new List<ReaderErrorEventArgs>();
                        reader.Error += (sender, e) => errors.Add(e);
                        var state = reader.Execute(1, all, master);
                        // The queue ends empty, which shows the handler was asked exactly twice,
                        // Ask then Continue; two Error events were raised along the way.
                        Assert.Empty(answers);
                        Assert.Equal(2, errors.Count);
                        // The corrupt middle dataset is still handed on, with no blocks, giving 1,
                        // 0 and 1 blocks, and the read goes on to the newest dataset.
                        Assert.Equal(new[] { 1, 0, 1 }, results.Select(r => r.Blocks.Count));
                        Assert.Equal(T0.AddMinutes(2), state.Time);

                        // Cancel: the read stops before it; the datasets before it are handed on.
                        answers.Enqueue(ErrorHandlerAction.Cancel);
                        reader = new Function73Reader();
                        results = Collect(reader);
                        // Cancel ends the read at the corrupt dataset: only the T0 dataset is
                        // handed on and the state's time stays at T0.
                        state = reader.Execute(1, all, master);
                        Assert.Equal(new[] { T0 }, results.Select(r => r.Time));
                        Assert.Equal(T0, state.Time);
                    }
                }
                finally
                {
                    Function73Reader.ReadErrorHandler = null;
                }
            }
        }

        [Fact]
        public void ReadThatLosesTheLineReconnectsAndAnAbortedOneStops()
        {
            // The device is not in a using block because the test disposes it part way through.
            // The reader is set to retry without end and to reconnect through a new master built
            // from the settings.
            var device = new StandInDevice(0, false);
            AddDataset(device, T0, Block(0, "HEADER-0"));
            var settings = Tcp(device);
            var reader = new Function73Reader { InfiniteRetries = true, ReconnectHandler = settings.CreateModbusMaster };
            var results = Collect(reader);
            var errors = 0;
            reader.Error += (sender, e) => errors++;
            var master = settings.CreateModbusMaster();
            // The line is gone before the read starts.
            master.Dispose();

            // The disposed master fails and one Error is raised; the reader then reconnects
            // through ReconnectHandler and reads the dataset.
            var state = reader.Execute(1, new F73ExecutionCondition { Command73 = 4, ReadSignalCase = ReadSignalCase.AllLost }, master);
            Assert.Equal(1, errors);
            Assert.Equal(new[] { "HEADER-0" }, results.SelectMany(r => r.Blocks).Select(b => Encoding.ASCII.GetString(b.Data)));
            // The result carries the reconnected master, not the disposed one.
            Assert.NotSame(master, results[0].Master);
            Assert.Equal(T0, state.Time);

            // The device is gone for good: the reader keeps trying until it is aborted.
            master = settings.CreateModbusMaster();
            device.Dispose();
            // Handlers run in subscription order, so errors is incremented before this check runs.
            // The counter stood at 1; the next failures bring it to 2 and then to 3, where
            // IsAborted is set and Execute returns.
            reader.Error += (sender, e) => reader.IsAborted = errors >= 3;
            state = reader.Execute(1, new F73ExecutionCondition { Command73 = 4, ReadSignalCase = ReadSignalCase.AllLost }, master);
            // An aborted read returns a state without a result.
            Assert.False(state.GotResult);
            Assert.Equal(3, errors);
        }
    }
}
