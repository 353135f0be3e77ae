/*
 * Loads a SubsystemCollection of dynamically compiled subsystems in which C depends on B and B on
 * A, and takes it through its stored byte form. It then gives the collection an in-memory adapter
 * and checks what Execute yields: execution order, the ordered report, merging of report groups,
 * state locks and their release, and subsystems whose code fails to compile. Further tests feed
 * the output to the alarm factor processors and check GetJump on a made-up history. The adapter's
 * Locks and History lists are read on each call, so a test can change them between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvarel.Expert.Kernel;
using Jalvarel.Expert.Kernel.AlarmFactor;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;
using JalvaRel.Reporting;
using Xunit;

namespace JalvaRel.Expert.Kernel.Tests
{
    public class KernelTests
    {
        /// <summary>
        /// Used both as the binding device type in Sub and as the caller's device type in Caller,
        /// so the bound signal matches the input flow.
        /// </summary>
        const string DEVICE = "DEV";

        /// <summary>Data adapter of the test: values and locks given in memory.</summary>
        class Adapter : ISubsysyemDataAdapter
        {
            /// <summary>
            /// GetStateLocks returns this same list for any device and channels, so a test can add
            /// or replace locks between Execute calls.
            /// </summary>
            public List<ExpertStateLock> Locks = new List<ExpertStateLock>();
            public void ClearCache() { }
            public FullPdInfo GetFullPdInfo(CallerInfo info, TimeSpan timespan) => null;
            public PdExpertSettings ForcedPdExpertSettings { get; set; }
            public PdExpertSettings GetPdExpertSettings(CallerInfo info) => null;
            public List<ISignalValue> GetCustomVariableHistory(uint k0, long k1, uint k2, string ks, DateTime from, DateTime to, bool throwError) => new List<ISignalValue>();
            public void SetCustomVariable(uint k0, long k1, uint k2, string ks, float value, DateTime time, DateTime timespan, bool singleValue) { }
            /// <summary>
            /// GetHistory returns a copy of the whole list and ignores the address and time range,
            /// so GetJump sees all the samples given.
            /// </summary>
            public List<ISignalValue> History = new List<ISignalValue>();
            public List<ISignalValue> GetHistory(ushort address, long deviceKey, DateTime from, DateTime to) => History.ToList();
            public ISignalValue GetLastValue(long deviceKey, int address) => null;
            public ISignalValue GetClosestValue(long deviceKey, int address, DateTime time) => null;
            public double GetHighestThreshold(long deviceKey, int address) => 0;
            public List<Tuple<int, double>> GetThresholds(long deviceKey, int address) => new List<Tuple<int, double>>();
            public List<GroupChanelSettings> GetGroupChannelSettings(long deviceUniqueKey) => new List<GroupChanelSettings>();
            /// <summary>
            /// Channel 0's name, with DeviceTitle, makes the "T1/Phase A" part of the lock and
            /// release lines.
            /// </summary>
            public IEnumerable<KeyValuePair<uint, string>> GetChannelNames(long deviceUniqueKey) => new[] { new KeyValuePair<uint, string>(0, "Phase A") };
            public string PRPDToBase64(PDDomain pulses, double w, double h, PRPDSettings settings) => null;
            public string LocationResultToBase64(MotorLocationResult result, double w, double h) => null;
            public List<ExpertStateLock> GetStateLocks(long deviceKey, IEnumerable<uint> channels) => Locks;
            public int GetEventCountBySubsystem(long deviceKey, int channel, int subsystemId, DateTime min, DateTime max, int? state) => 0;
            public string GetObjectSettings(CallerInfo info, string key) => null;
        }

        /// <summary>
        /// Serves as an input flow sample and, once cast, as a history value.
        /// </summary>
        class Sample : ISignalValueAddress
        {
            public uint Address { get; set; }
            public DateTime Time { get; set; }
            public double Value { get; set; }
            public int State { get; set; }
        }

        /// <summary>
        /// Each subsystem runs DynamicSubsystemProcessor on the given code and reads signal 100 of
        /// channel 0 through the "VALUE" set. Each dependsOn key adds a Subsystem binding, which
        /// decides the run order. The "TXT" expression "key {0}" is what CHAIN reports, giving
        /// lines such as "C ABC".
        /// </summary>
        static Subsystem Sub(string key, uint id, int order, string code, params string[] dependsOn)
        {
            var s = new Subsystem { Key = key, ExternalId = id, ReportOrder = order, Group = "G", ProcessorSettings = code,
                ProcessorType = typeof(DynamicSubsystemProcessor).FullName };
            var values = new DataBindingSet { Type = DataBindingType.InternalDeviceSignal, Value = "VALUE" };
            values.Items.Add(new DataBinding { DeviceType = DEVICE, Channel = 0, Signal = 100, MaxChannelCount = 1 });
            s.Bindings.Items.Add(values);
            foreach (var d in dependsOn)
                s.Bindings.Items.Add(new DataBindingSet { Type = DataBindingType.Subsystem, Value = d });
            var text = new ReportExpressionSet { Key = "TXT" };
            text.Items.Add(new ReportExpression { Value = key + " {0}" });
            s.Expressions.Items.Add(text);
            return s;
        }

        // Each subsystem appends its key to the chain of the one it depends on and reports it.
        const string CHAIN = "output.SetVariable(\"ORDER\", (input.Subsystem.Key == \"A\" ? \"\" : (string)input.GetVariable(input.Subsystem.Key == \"B\" ? \"A\" : \"B\", \"ORDER\")) + input.Subsystem.Key);" +
                             "output.Report(\"TXT\", null, ElementType.TEXT, output.Variables[\"ORDER\"]);";

        /// <summary>
        /// Builds A, B and C in the order C, B, A, plus any extra subsystems, and returns the
        /// collection ready to Execute.
        /// </summary>
        static SubsystemCollection Load(Adapter adapter, params Subsystem[] more)
        {
            var collection = new SubsystemCollection();
            // A alone has the default template before CHAIN, along with the "ALARM" setting of 5.
            // The tests read A's channel state as 2 for an input of 7, and its alarm factor is
            // then 0.5.
            var a = Sub("A", 7, 1, DefaultSubsystemCode.GetCodeTemplate() + CHAIN + "output.SetAlarmFactor(0, output.State == 2 ? 0.5 : 1);");
            a.Settings.Items.Add(new SettingsItem { Key = "ALARM", Type = TypeCode.Double, Val = "5" });
            // Each text becomes an expression set keyed by its first word. For example, "Measured
            // {0:yyyy-MM-dd}" is keyed "Measured", "{0}: {1} by {2}" is keyed "{0}:", and
            // "Released {0}" is keyed "Released".
            foreach (var text in new[] { "Transformer", "Measured {0:yyyy-MM-dd}", "OK", "Warning", "Alarm", "{0}: {1} by {2}", "locked alarm", "Released {0}" })
            {
                var set = new ReportExpressionSet { Key = text.Split(' ')[0] };
                set.Items.Add(new ReportExpression { Value = text });
                a.Expressions.Items.Add(set);
            }
            // The header holds expression keys, not texts. For example, StateLock "{0}:" selects
            // "{0}: {1} by {2}", which gives "T1/Phase A: locked alarm by user", and LockRelease
            // selects "Released {0}".
            a.GroupReportHeader = new GroupReportHeader { Title = "Transformer", MeasureTime = "Measured", Ok = "OK", Warning = "Warning", Alarm = "Alarm",
                StateLock = "{0}:", OkLock = "locked", WarningLock = "locked", AlarmLock = "locked", LockRelease = "Released" };
            // C has report order 0, so its line comes first in the report even though it runs
            // last.
            collection.Subsystems.Add(Sub("C", 2, 0, CHAIN + "output.SetAlarmFactor(0, 1);", "B"));
            collection.Subsystems.Add(Sub("B", 4, 2, CHAIN + "output.SetAlarmFactor(0, 0.9);", "A"));
            collection.Subsystems.Add(a);
            foreach (var m in more)
                collection.Subsystems.Add(m);

            // The configuration goes through its stored form.
            collection = SubsystemCollection.FromByteArray(collection.ToByteArray());
            collection.DataAdapter = adapter;
            collection.Initialize();
            return collection;
        }

        /// <summary>
        /// The enabled keys include D and E so that the extra subsystems of some tests run. The
        /// single sample sits at address 100, the signal that every subsystem binds.
        /// </summary>
        static CallerInfo Caller(double value) => new CallerInfo
        {
            DeviceType = DEVICE, DeviceUniqueKey = 11, ObjectId = 3, DeviceTitle = "T1", Time = new DateTime(2024, 5, 1),
            EnabledSubsysyemKeys = new[] { "A", "B", "C", "D", "E" },
            InputFlow = new List<ISignalValueAddress> { new Sample { Address = 100, Value = value, Time = new DateTime(2024, 5, 1) } }
        };

        [Fact]
        public void ExecuteRunsSubsystemsInDependencyOrderAndBuildsTheReport()
        {
            using (var collection = Load(new Adapter()))
            {
                // Every subsystem in the default load compiles, so each one gets a
                // DynamicSubsystemProcessor.
                Assert.All(collection.Subsystems, s => Assert.IsType<DynamicSubsystemProcessor>(s.Processor));
                var output = collection.Execute(Caller(7));

                // C depends on B, B on A: they run A, B, C although C comes first in the report order.
                Assert.Equal("ABC", output.Result["C"].Variables["ORDER"]);
                Assert.Equal(2, output.Result["A"].ChannelStates[0]);
                // The report begins with the header title, the formatted measure time and the
                // worst state text, then the subsystem lines in report order 0, 1, 2. Empty texts
                // are dropped before the comparison.
                Assert.Equal(new[] { "Transformer", "Measured 2024-05-01", "Alarm", "C ABC", "A A", "B AB" },
                    output.OrderedReport.Select(e => e.Text).Where(t => t != "").ToArray());
                Assert.Equal(SubsystemCollectionOutputType.Default, output.Type);
            }
        }

        [Fact]
        public void ReportGroupNamesDifferingInCaseAreGatheredOnce()
        {
            // D and E report groups "Pump" and "pump", and only one of them may appear, which
            // shows the group names are compared without case.
            using (var collection = Load(new Adapter(), Sub("D", 20, 5, "output.ReportString(\"Pump\", \"Pump\", ElementType.TEXT);"),
                Sub("E", 21, 6, "output.ReportString(\"pump\", \"pump\", ElementType.TEXT);")))
            {
                var output = collection.Execute(Caller(7));
                Assert.Single(output.OrderedReport, e => e.Text.Equals("pump", StringComparison.OrdinalIgnoreCase));
            }
        }

        [Fact]
        public void StateLocksRaiseTheStateAndAReleaseIsReported()
        {
            var adapter = new Adapter();
            using (var collection = Load(adapter))
            {
                // The lock is added after Load, which works because the adapter is read during
                // Execute. An input of 3 alone ends as "OK" in the second run, so the "Alarm" and
                // state 2 here come from the lock.
                adapter.Locks.Add(new ExpertStateLock(0, 11, 2) { Caller = "user" });
                var output = collection.Execute(Caller(3));
                Assert.Equal(SubsystemCollectionOutputType.UserLock, output.Type);
                Assert.Contains("T1/Phase A: locked alarm by user", output.OrderedReport.Select(e => e.Text));
                Assert.Contains("Alarm", output.OrderedReport.Select(e => e.Text));
                Assert.Equal(2, output.Result["A"].ChannelStates[0]);

                // A lock with 0 in the place of the earlier 2 turns the output into UserUnlock,
                // and the release line comes from the "Released {0}" expression.
                adapter.Locks[0] = new ExpertStateLock(0, 11, 0);
                output = collection.Execute(Caller(3));
                Assert.Equal(SubsystemCollectionOutputType.UserUnlock, output.Type);
                Assert.Contains("Released T1/Phase A", output.OrderedReport.Select(e => e.Text));
                Assert.Contains("OK", output.OrderedReport.Select(e => e.Text));
            }
        }

        [Fact]
        public void CodeThatDoesNotCompileLeavesItsSubsystemAndDependentsOut()
        {
            // D's code does not compile, so D gets no Processor, and E, which depends on D, is
            // left out with it. C depends only on B and still runs.
            using (var collection = Load(new Adapter(), Sub("D", 20, 5, "this is no C#"), Sub("E", 21, 6, CHAIN, "D")))
            {
                Assert.Null(collection.Subsystems.First(s => s.Key == "D").Processor);
                var output = collection.Execute(Caller(7));
                Assert.False(output.Result.ContainsKey("D"));
                Assert.False(output.Result.ContainsKey("E"));
                Assert.True(output.Result.ContainsKey("C"));
            }
        }

        [Fact]
        public void AlarmFactorProcessorsComputeTheHealthIndex()
        {
            using (var collection = Load(new Adapter()))
            {
                var output = collection.Execute(Caller(7));
                var context = new AlarmFactorContext(output.Caller.Time, 3, 11);
                AlarmFactorProcessorManager.Process(output, context);

                // OIL (subsystem 7) takes A's factor; PD combines type (2, C) and trend (4, B) alarms.
                Assert.Equal(0.5, context.AlarmFactors["OIL"].Factors[0], 6);
                // C (id 2) gives 1 and B (id 4) gives 0.9, so PD is 1 - 0.2 * 1 * 0.9 = 0.82.
                Assert.Equal(1 - 0.2 * 1 * 0.9, context.AlarmFactors["PD"].Factors[0], 6);
                Assert.Equal(2, context.EntryCount);

                // HVT weighs the lowest order 3, the next 2: (0.5 * 3 + 0.82 * 2) / 5.
                var sum = AlarmFactorProcessorManager.GetSumState(new List<AlarmFactorContext> { context }, 3, output.Caller.Time);
                // (0.5 * 3 + 0.82 * 2) / 5 = (1.5 + 1.64) / 5 = 0.628.
                Assert.Equal((0.5 * 3 + 0.82 * 2) / 5, sum.Single().AlarmFactors["HVT"].Factors[0], 6);
                // With no contexts, GetSumState returns null.
                Assert.Null(AlarmFactorProcessorManager.GetSumState(null, 3, output.Caller.Time));
            }
        }

        [Fact]
        public void JumpIsTheMonthlyGrowthOfARisingHistory()
        {
            var start = new DateTime(2024, 1, 1);
            // MInput is built by hand with an empty collection, so GetJump works from the adapter
            // history alone.
            var input = new MInput
            {
                CallerInformation = Caller(0),
                Subsystem = Sub("A", 7, 1, ""),
                DataAdapter = new Adapter(),
                SubsystemCollection = new SubsystemCollection(),
            };
            input.CallerInformation.Time = start.AddDays(40);
            // The caller time is moved to the last history day, and the input flow is cleared so
            // that no current sample takes part.
            input.CallerInformation.InputFlow = null;
            ((Adapter)input.DataAdapter).History = Enumerable.Range(0, 41).Select(d => (ISignalValue)new Sample { Time = start.AddDays(d), Value = 10 + d * 0.25 }).ToList();
            double jump = input.GetJump("VALUE", 0, TimeSpan.FromDays(40), false);
            Assert.InRange(jump, 55, 65);

            ((Adapter)input.DataAdapter).History = Enumerable.Range(0, 41).Select(d => (ISignalValue)new Sample { Time = start.AddDays(d), Value = 20 - d * 0.25 }).ToList();
            // A falling history gives a jump of 0, not a negative value.
            Assert.Equal(0, input.GetJump("VALUE", 0, TimeSpan.FromDays(40), false));
        }
    }
}
