/*
 * Tests what each report provider loads from a test database and a TestSite adapter. Most tests
 * build a device through the Device helper or the Site helper and add rows or adapter entries.
 * They then call LoadReport, or PrepareDataFlow, and check the parts, alarms or values that come
 * back. Static state ties the steps together: each TestSite becomes the current data source, and
 * the SqlCommands connection strings point at the test database. The dynamic-report test also
 * reinitializes the expert kernel before and after its run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalvaRel.CommonObjects;
using JalvaRel.Invadb;
using JalvaRel.Reporting;
using JalvaRel.PdExpert;
using JalvaRel.Server.ExpertKernelInterop;
using JalvaRel.Server.Tests;
using Jalvarel.Expert.Kernel;
using netExtensionLib.Xml;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// Reports: what each report provider loads for the report viewer from the server's database and the
    /// site's data source (the per-culture diagnostic report hands the expert kernel the device's values as they
    /// were at the report time). Writing the rows into a document takes WPF brushes.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// The report time; the Device helper's measurement rows lie before and after it.
        /// </summary>
        static readonly DateTime At = new DateTime(2026, 3, 10, 12, 0, 0);

        /// <summary>
        /// Builds device 31 (unique number 3100) with signals 3110, 3111 and 3112 at registers 10,
        /// 11 and 12. Register 10 has values 1 (two days before At), 2 with state 1 (an hour
        /// before) and 9 with state 2 (an hour after). Register 11 has only a row over 30 days old
        /// plus an online value of 6. Register 12 has value 3 a day before. The caller owns the
        /// returned database and must dispose it.
        /// </summary>
        static ServerDatabase Device(out TestSite site, out Device device)
        {
            var db = new ServerDatabase();
            InvadbSchemeValidator.Validate(db.ConnectionString);
            site = new TestSite(db.ConnectionString);
            device = site.AddDevice(31, 3100, "TGA-7", null, 10, 11, 12);
            db.Execute("insert into dat_device (id_device, unique_number) values (31, 3100)");
            db.Execute("insert into dic_group (id_group) values (60)");
            // Group 61 is a child of group 60, the only group bound to the device, and holds
            // register 12's item.
            db.Execute("insert into dic_group (id_group, id_parent) values (61, 60)");
            db.Execute("insert into dat_device_group (id_device, id_group) values (31, 60)");
            // The items' ids are the signals' ids (device id · 100 + address), as the object model takes them.
            db.Execute("insert into dat_item (id_item, id_group, addr) values (3110, 60, 10), (3111, 60, 11), (3112, 61, 12)");
            db.Execute("insert into dat_measures (id_item, savetime, value, state) values " +
                       "(3110, '2026-03-08 12:00', 1, 0), (3110, '2026-03-10 11:00', 2, 1), (3110, '2026-03-10 13:00', 9, 2), " +
                       "(3111, '2026-01-01 12:00', 5, 0), (3112, '2026-03-09 12:00', 3, 0)");
            // Register 11's online (current) value, which PrepareDataFlow falls back on when the
            // history window has nothing for it.
            db.Execute("insert into dat_measures_online (id_item, id_device, savetime, value, state) values (3111, 31, '2026-03-10 10:00', 6, 0)");
            return db;
        }

        /// <summary>A site on a fresh server database with device id (unique number id·100) holding registers 1 and 2.</summary>
        static ServerDatabase Site(long id, out TestSite site)
        {
            // For id 51 the signals are 5101 and 5102 at registers 1 and 2, and the device's
            // unique number is 5100.
            var db = new ServerDatabase();
            site = new TestSite(db.ConnectionString);
            site.AddDevice(id, id * 100, "TGA-7", null, 1, 2).IsActive = true;
            SqlCommands.ConnectionString = db.ConnectionString;
            return db;
        }

        [Fact]
        public void CultureReportTakesEachRegistersLastValueBeforeTheReportTime()
        {
            using (Device(out var site, out var device))
            {
                // The returned map is keyed by register address.
                var data = DiagnosticReportProviderCulture.PrepareDataFlow(device, At, site);

                Assert.Equal(new long[] { 10, 11, 12 }, data.Keys.OrderBy(k => k));
                // Register 10's last row before At is value 2 with state 1; the older 1 loses to
                // it, and the 9 saved an hour after At is past the report time.
                Assert.Equal(2, data[10].Value);
                Assert.Equal(1, data[10].State);
                // Register 12's row is read even though its item sits in child group 61.
                Assert.Equal(3, data[12].Value);
                // Nothing of register 11 in the 30 days before: its current value fills in.
                Assert.Equal(6, data[11].Value);
            }
        }

        [Fact]
        public void AlarmsOnlyDropTheRegistersInNormalState()
        {
            using (Device(out var site, out var device))
            {
                // The final true argument keeps only registers not in normal state: register 10
                // (state 1) stays and register 12 (state 0) goes.
                var data = DiagnosticReportProviderCulture.PrepareDataFlow(device, At, site, true);

                Assert.True(data.ContainsKey(10));
                Assert.False(data.ContainsKey(12));
            }
        }

        [Fact]
        public void AlarmsOnlyTakeNoCurrentAlarmFromTheOnlineTable()
        {
            using (var db = Device(out var site, out var device))
            {
                // Register 11 is in alarm now, with nothing in the 30 days before the report time.
                db.Execute("update dat_measures_online set state = 2 where id_item = 3111");

                var data = DiagnosticReportProviderCulture.PrepareDataFlow(device, At, site, true);

                // An alarm state that only appears in the online table doesn't bring register 11
                // into the alarm-only map.
                Assert.False(data.ContainsKey(11));
            }
        }

        [Fact]
        public void DiagnosticReportHasAPartPerDeviceAndRuleOfTheChosenObjectsAndTheAlarmsOverSetpoints()
        {
            using (var db = Site(51, out var site))
            {
                // Results 1 and 2 are on object 1 with rule keys 5 and 6; result 3 is on object 9,
                // outside the filter below, so it should yield no part.
                db.Execute("insert into diag_result (id_result, id_object, device_unique_key, expert_key, state, savetime) values " +
                           "(1, 1, 5100, 5, 2, '2026-03-10 12:00'), (2, 1, 5100, 6, 0, '2026-03-10 12:00'), (3, 9, 5100, 5, 1, '2026-03-10 12:00')");
                // Result 1's elements are saved out of order (out_order 1 'Check', then 0 'PD
                // high'); ordering by Order puts 'PD high' first.
                db.Execute("insert into diag_result_report (id_result, out_order, s_text, element_type) values " +
                           "(1, 1, 'Check', 1), (1, 0, 'PD high', 1), (2, 0, 'Normal', 1), (3, 0, 'Elsewhere', 1)");
                // Setpoint type 2 at 40 with a current value of 45 in state 2 makes the one alarm,
                // with 40 as its threshold.
                site.Setpoints.Add(new Setpoint { DeviceId = 51, SignalId = 5101, Type = 2, Value = 40 });
                site.Values.Add(new ExtendedValue { DeviceId = 51, SignalId = 5101, Address = 1, Value = 45, State = 2 });
                var description = new ReportDescriprion();
                description.ObjectFilter.Add(new ReportFilter { IdParent = 1 });

                var report = (Report)new DiagnosticReportProvider().LoadReport(description);

                Assert.Equal(new[] { 5, 6 }, report.Parts.Select(p => p.RuleKey).OrderBy(k => k));
                var part = report.Parts.Single(p => p.RuleKey == 5);
                // Result 1's state 2 shows as Severity.Alarm.
                Assert.Equal(Severity.Alarm, part.Severity);
                Assert.Equal(new[] { "PD high", "Check" }, part.Elements.OrderBy(e => e.Order).Select(e => e.Text));
                var alarm = report.Alarms.Single();
                Assert.Equal(new[] { 5101, 45, 40.0 }, new[] { alarm.SignalId, alarm.Value, alarm.Threshold });
            }
        }

        [Fact]
        public void SavedReportHasAPartPerSavedMessageAndTheObjectsAlarmsAtTheStateTime()
        {
            using (Device(out var site, out var device))
            {
                // A type-1 setpoint at 1.5 on signal 3110 becomes the threshold for register 10's
                // state-1 value.
                site.Setpoints.Add(new Setpoint { DeviceId = 31, SignalId = 3110, Type = 1, Value = 1.5 });
                var saved = new SavedReport { Elements = new ReportElementCollection() };
                saved.Elements.Add(new ReportElement("PD high", ReportElementType.TEXT));
                // The message's owner id (1) becomes the part's object id, and the state's time
                // and state feed SaveTime and Severity.
                var state = new MessageState(new Message { OwnerId = 1 }) { Time = At, State = 2 };
                // The second MessageInfo, for device 3200, has no Info and no device on the site,
                // and it yields no part.
                var provider = new SavedReportProvider
                {
                    State = state,
                    MessageInfo = new List<MessageInfo> { new MessageInfo { DeviceKey = 3100, Info = saved.StringSerializeAs() }, new MessageInfo { DeviceKey = 3200 } },
                };

                var report = (Report)provider.LoadReport(null);

                var part = report.Parts.Single();
                // 3100L and 1L are boxed longs, so they compare equal to the part's long
                // properties.
                Assert.Equal(new object[] { 3100L, 1L, At, Severity.Alarm }, new object[] { part.DeviceKey, part.ObjectId, part.SaveTime, part.Severity });
                Assert.Equal("PD high", part.Elements.Single().Text);
                // Register 10 was in warning (2 at 11:00) at the state's time; its warning setpoint is the threshold.
                var alarm = report.Alarms.Single();
                Assert.Equal(new[] { 3110, 2, 1, 1.5 }, new[] { alarm.SignalId, alarm.Value, alarm.State, alarm.Threshold });
            }
        }

        [Fact]
        public void AlarmReportPairsTheActiveMessagesWithTheirSignalsAndCurrentValues()
        {
            using (var db = Site(61, out var site))
            {
                // Ties device 61's channel 0 to object 1, which shows as the pair's ObjectId and
                // as the one ChannelInfo entry.
                db.Execute("insert into dat_device_object_channel (id_device, id_object, channel) values (61, 1, 0)");
                site.Setpoints.Add(new Setpoint { DeviceId = 61, SignalId = 6101, Type = 2, Value = 40 });
                site.Setpoints.Add(new Setpoint { DeviceId = 61, SignalId = 6102, Type = 2, Value = 40 });
                var message = new Message { OwnerId = 6101 };
                // State 2 matches signal 6101's type-2 setpoint.
                message.AddState(new MessageState(message) { State = 2 });
                site.Messages.Add(message);
                // A disconnect alarm: a state for which its signal has no setpoint, so the Word export's threshold cell stays
                // empty (DocXExportDocumentcs.AddDataTable itself takes WPF types and does not load under Mono).
                var disconnect = new Message { OwnerId = 6102 };
                disconnect.AddState(new MessageState(disconnect) { State = 1 });
                site.Messages.Add(disconnect);
                site.Values.Add(new ExtendedValue { DeviceId = 61, SignalId = 6101, Address = 1, Value = 45, State = 2 });

                var report = (AlarmReport)new AlarmReportProvider().LoadReport(new ReportDescriprion());

                Assert.True(report.HasContent);
                var pair = report.Pairs.Single(p => p.Signal.Id == 6101);
                // The message's last value (45) is the adapter's current value for 6101.
                Assert.Equal(new object[] { 6101L, 1L, 45.0 }, new object[] { pair.Signal.Id, pair.ObjectId, pair.Message.LastState.Value });
                var unset = report.Pairs.Single(p => p.Signal.Id == 6102);
                // Signal 6102's message is in state 1, and neither setpoint on that signal (both
                // type 2) matches it.
                Assert.DoesNotContain(unset.Signal.Setpoints, s => s.CanUse && s.Type == unset.Message.CurrentState);
                Assert.Equal(1, report.ChannelInfo.Single().ObjectId);
            }
        }

        [Fact]
        public void AllValuesReportTakesTheValuesOfTheSignalsWithSetpointsAtTheChosenTime()
        {
            // No database here: the provider reads only what the adapter holds.
            var site = new TestSite();
            site.AddDevice(71, 7100, "TGA-7", null, 1, 2);
            site.Setpoints.Add(new Setpoint { DeviceId = 71, SignalId = 7101, Type = 2, Value = 40 });
            // Only signal 7101 has a setpoint, and its one value is stamped an hour after At;
            // signal 7102's value has no setpoint.
            site.Values.Add(new ExtendedValue { DeviceId = 71, SignalId = 7101, Address = 1, Value = 45, Time = At.AddHours(1) });
            site.Values.Add(new ExtendedValue { DeviceId = 71, SignalId = 7102, Address = 2, Value = 5, Time = At.AddHours(-1) });

            var now = (AllValuesReport)new AllValuesReportProvider().LoadReport(new ReportDescriprion());
            var then = (AllValuesReport)new AllValuesReportProvider().LoadReport(new ReportDescriprion { TimeToGenerate = At });

            // Without TimeToGenerate the current value 45 shows, and 7102 is left out for lack of
            // a setpoint.
            Assert.Equal(45, now.Values.Single().Value.Value);
            // At At, 7101's only value is still in the future, so nothing qualifies.
            Assert.Empty(then.Values);
        }

        [Fact]
        public void ThresholdReportListsTheUsableSetpointsOfEachSignalWithItsObject()
        {
            using (var db = Site(81, out var site))
            {
                // Signal 1: a fixed level and a register level not read yet; signal 2 has none.
                site.Setpoints.Add(new Setpoint { DeviceId = 81, SignalId = 8101, Type = 2, Value = 40 });
                // A register setpoint with no value read is not usable, so only the fixed level of
                // 40 is listed.
                site.Setpoints.Add(new Setpoint { DeviceId = 81, SignalId = 8101, Type = 1, IsRegister = true });

                var report = (ThresholdReport)new ThresholdReportProvider().LoadReport(new ReportDescriprion());

                var setpoint = report.Setpoints.Single();
                // Object id 1 is the TestSite's only object.
                Assert.Equal(new object[] { 1L, 8101L, 40.0 }, new object[] { setpoint.ObjectId, setpoint.Signal.Id, setpoint.Setpoint.Value });
            }
        }

        [Fact]
        public void DynamicReportDiagnosesEachDeviceOfItsSourceAtTheDevicesLastSaveTime()
        {
            // The finally block has to run after a failure too, or the kernel stays loaded against
            // a disposed database.
            try
            {
                using (var db = Device(out var site, out var device))
                {
                    // Matches the binding's DeviceType so that register 10 feeds the VALUE input.
                    device.Type = "TGA-7";
                    db.Execute("update dat_device set id_object = 1 where id_device = 31");
                    // The subsystem's code reports key TXT with the current VALUE of channel 0.
                    var subsystem = new Subsystem { Key = "GAS", ExternalId = 5, Group = "G", ProcessorType = typeof(DynamicSubsystemProcessor).FullName,
                        ProcessorSettings = DefaultSubsystemCode.GetCodeTemplate() + "output.Report(\"TXT\", null, ElementType.TEXT, input.CurrentValue(\"VALUE\", 0).Value);" };
                    var values = new DataBindingSet { Type = DataBindingType.InternalDeviceSignal, Value = "VALUE" };
                    values.Items.Add(new DataBinding { DeviceType = "TGA-7", Channel = 0, Signal = 10, MaxChannelCount = 1 });
                    subsystem.Bindings.Items.Add(values);
                    // The TXT expression formats the reported value, so a value of 2 reads "Gas
                    // 2".
                    var text = new ReportExpressionSet { Key = "TXT" };
                    text.Items.Add(new ReportExpression { Value = "Gas {0}" });
                    subsystem.Expressions.Items.Add(text);
                    var collection = new SubsystemCollection();
                    collection.Subsystems.Add(subsystem);
                    site.SetStoredData(new StoredData { Key = "SUBSYSTEMSETTINGS", Name = "s", Data = collection.ToByteArray() });
                    site.SetStoredData(new StoredData { Key = "PDEXPERTSETTINGS", Name = "p", Data = new PdExpertSettings().SaveBinary() });
                    // Binds device 3100 on object 1 to rule 5, the subsystem's ExternalId.
                    db.Execute("insert into diag_stand_alone_expert_bindings (device_unique_key, id_object, id_rule_external) values (3100, 1, 5)");
                    // Both SqlCommands classes get the connection string, as the provider and the
                    // kernel read through either one.
                    JalvaRel.Server.DB.SqlCommands.ConnectionString = SqlCommands.ConnectionString = db.ConnectionString;
                    // Reinit comes after the stored data is written so the kernel loads these
                    // subsystems.
                    ExpertKernelWrapper.Reinit();
                    var source = new Report();
                    // Two parts for the same device and object; the report should diagnose once,
                    // at the later save time At.
                    source.Parts.Add(new ReportPart { DeviceKey = 3100, ObjectId = 1, SaveTime = At.AddDays(-1) });
                    source.Parts.Add(new ReportPart { DeviceKey = 3100, ObjectId = 1, SaveTime = At });

                    var culture = new DynamicReportProvider().GetReportProviderForCulture(CultureInfo.InvariantCulture, CultureInfo.InvariantCulture, source);
                    // PrepareReport runs before LoadReport.
                    culture.PrepareReport(null);
                    var report = (Report)culture.LoadReport(null);

                    // Register 10 at the later save time (2 at 11:00), not at the earlier one (1).
                    Assert.True(report.IsDynamic);
                    Assert.Equal("Gas 2", report.Parts.Single().Elements.Single(e => e.Type == ReportElementType.TEXT).Text);
                }
            }
            finally
            {
                // The database is gone: the kernel unloads, so later tests in this process run without it.
                ExpertKernelWrapper.Reinit();
            }
        }
    }
}
