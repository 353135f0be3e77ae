using System;
using System.Diagnostics;
using System.Threading;
using Jalvarel.Expert.Kernel;
using JalvaRel.Server.DB;
using JalvaRel.Server.ExpertKernelInterop;
using ModbusDevice;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class DiagnosticTests
    {
        /// <summary>
        /// Must match both s_type in dat_device and DeviceType in the binding for the subsystem to
        /// read this device.
        /// </summary>
        const string TYPE = "MODBUS TCP DEVICE";

        /// <summary>A subsystem whose channel state is the bound register above the setting ALARM (1000 by default).</summary>
        static Subsystem Sub(string key, uint externalId)
        {
            // The report text fills "key value {0}" with the current VALUE, so Sub("PD", 5) with
            // register 500 gives "PD value 500". With ALARM lowered to 100, a value of 500 yields
            // state 2 and a value of 50 yields state 0, as asserted below.
            var s = new Subsystem { Key = key, ExternalId = externalId, Group = "G", ProcessorType = typeof(DynamicSubsystemProcessor).FullName,
                ProcessorSettings = DefaultSubsystemCode.GetCodeTemplate() + "output.Report(\"TXT\", null, ElementType.TEXT, input.CurrentValue(\"VALUE\", 0).Value);" };
            var values = new DataBindingSet { Type = DataBindingType.InternalDeviceSignal, Value = "VALUE" };
            // Signal 1 lines up with dat_item addr 1 and with holding register 1 set in Diagnose.
            values.Items.Add(new DataBinding { DeviceType = TYPE, Channel = 0, Signal = 1, MaxChannelCount = 1 });
            s.Bindings.Items.Add(values);
            s.Settings.Items.Add(new SettingsItem { Key = "ALARM", Type = TypeCode.Double, Val = "1000" });
            var text = new ReportExpressionSet { Key = "TXT" };
            text.Items.Add(new ReportExpression { Value = key + " value {0}" });
            s.Expressions.Items.Add(text);
            return s;
        }

        [Fact]
        public void StartDiagnosesBoundSubsystemsAfterARead()
        {
            try
            {
                Diagnose();
            }
            finally
            {
                // The database is gone: the kernel unloads, so later tests in this process run without it.
                ExpertKernelWrapper.Reinit();
            }
        }

        static void Diagnose()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, TYPE))
            {
                // Set before Start so the first read already sees 500.
                device.DataStore.HoldingRegisters[1] = 500;
                // unique_number 1001 is the device_unique_key used by the bindings and by every
                // result query.
                db.Execute($"insert into dat_device (id_device, id_object, s_type, s_name, addr, rate, unique_number, online) values (1, 3, '{TYPE}', 'diagnosed', 1, 1, 1001, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{device.Port}')");
                db.Execute("insert into dat_device_object_channel (id_device, id_object, channel) values (1, 3, 0)");
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'monitoring', 'Monitoring')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 1, 'u_i16')");

                // Subsystem 5 is bound to the device and object, with ALARM lowered to 100 there; subsystem 6 is bound to nothing.
                var collection = new SubsystemCollection();
                collection.Subsystems.Add(Sub("PD", 5));
                collection.Subsystems.Add(Sub("UNBOUND", 6));
                using (var connection = new MySqlConnection(db.ConnectionString))
                {
                    connection.Open();
                    // A parameter carries the serialised collection as raw bytes under the
                    // SUBSYSTEMSETTINGS key.
                    var command = new MySqlCommand("insert into data_store (`key`, data) values ('SUBSYSTEMSETTINGS', @data)", connection);
                    command.Parameters.AddWithValue("@data", collection.ToByteArray());
                    command.ExecuteNonQuery();
                }
                // id_rule_external 5 matches the PD subsystem's ExternalId. The settings row for
                // binding 1 overrides ALARM for this binding only.
                db.Execute("insert into diag_stand_alone_expert_bindings (id, device_unique_key, id_object, id_rule_external) values (1, 1001, 3, 5)");
                db.Execute($"insert into diag_stand_alone_expert_bindings_settings (id_standalone, s_key, data_type, value) values (1, 'ALARM', {(int)TypeCode.Double}, '100')");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    // The kernel is loaded once a process; this test process may have loaded it from another database.
                    ExpertKernelWrapper.Reinit();
                    server.Start();
                    // Waits up to 40 seconds, since the device has to be read and diagnosed after
                    // Start.
                    var state = db.WaitFor("select state from diag_result_state where rule_key = 5 and device_unique_key = 1001 and id_object = 3 and channel = 0", TimeSpan.FromSeconds(40));
                    Assert.Equal(2, Convert.ToInt32(state));
                    var result = db.WaitFor("select id_result from diag_result where expert_key = 5 and device_unique_key = 1001 and id_object = 3 and state = 2", TimeSpan.FromSeconds(10));
                    Assert.NotNull(result);
                    Assert.Equal("PD value 500", db.Scalar($"select s_text from diag_result_report where id_result = {result} and s_text like 'PD%'"));
                    // Subsystem 6 has no binding row, so it never gets a state.
                    Assert.Null(db.Scalar("select state from diag_result_state where rule_key = 6"));

                    // A new value: the state, the result and its report are updated in place.
                    device.DataStore.HoldingRegisters[1] = 50;
                    Assert.NotNull(db.WaitFor("select 1 from diag_result_report where s_text = 'PD value 50'", TimeSpan.FromSeconds(20)));
                    Assert.Equal(0, Convert.ToInt32(db.Scalar("select state from diag_result_state where rule_key = 5")));
                    // Counts of one show the rows were updated rather than added.
                    Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from diag_result_state where rule_key = 5")));
                    Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from diag_result where expert_key = 5")));
                    Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from diag_result_report where s_text like 'PD%'")));
                }
            }
        }

        [Fact]
        public void ReportCultureFollowsANewNameAsSoonAsItIsAnnounced()
        {
            var variables = new ServerVariables { ForceReportCulture = "en-US" };
            Assert.Equal("en-US", variables.ReportCulture.Name);
            string seen = null;
            // The handler reads ReportCulture inside PropertyChanged, so the test fails if the
            // event fires before the culture is rebuilt.
            variables.PropertyChanged += (s, e) => seen = variables.ReportCulture?.Name;
            variables.ForceReportCulture = "de-DE";
            Assert.Equal("de-DE", seen);
        }
    }
}
