/*
 * Imports two offline GIS-DM measurements through F73PostProcessor and BaseItemProcessor and
 * checks the rows they leave in the database. Setup points both static SqlCommands connection
 * strings at the test database, creates the side tables, rebuilds the storage service and kernel,
 * and loads device 1 with its register. Import clears the device, runs the dataset post-processor
 * on a config and two blocks, then stores the register value with its own timestamp. The second
 * import is dated two days ahead and is rejected.
 */
using System;
using System.Linq;
using System.Text;
using JalvaRel.Data;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using JalvaRel.Server.ExpertKernelInterop;
using JalvaRel.Server.PostProcessors;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>Measurements of a portable device imported into the server database as the app's export window does it.</summary>
    public class OfflineImportTests
    {
        [Fact]
        public void MeasurementBlocksAndValuesLandInTheDatabaseAndFutureOnesAreRejected()
        {
            using (var db = new ServerDatabase())
            {
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, 'GIS-DM', 'portable', 1, 60, 3001, 0)");
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'portable', 'Current')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (1, 1)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 3, 'u_i16')");

                // Both SqlCommands classes hold the connection string statically, and the calls
                // below read it.
                SqlCommands.ConnectionString = db.ConnectionString;
                JalvaRel.Server.Diagnostic.SqlCommands.ConnectionString = db.ConnectionString;
                // A server's database: its start has made the side tables.
                MainMonitoringServer.CheckDbTables();
                // Current is cleared so that Init starts from no instance.
                DataStorageService.Current = null;
                DataStorageService.Init(() => new DataStorageMySql());
                ExpertKernelWrapper.Reinit();
                DataStorageService.Current.ResetAlarmList();
                var device = SqlCommands.GetSingleDevice(1, SqlCommands.RegisterQueryMode.NoValues);
                var items = new BaseItemProcessor();
                ServerVariables.Factory.Use7zip = true;
                ServerVariables.Factory.OptimizeDatasetSize = true;
                var f73 = new F73PostProcessor();

                void Import(DateTime time, double value)
                {
                    // Clearing first keeps values from the previous Import out of this one.
                    device.DropValues();
                    device.Savetime = time;
                    // ConfigCrc 70000 becomes the type of the config row that is read back below.
                    var result = new Function73ResultBlocks { Time = time, Config = Encoding.ASCII.GetBytes("CONFIG"), ConfigCrc = 70000 };
                    // The block types 0 and 2 return as the prefixes in "0:HEADER" and
                    // "2:SPECTRUM".
                    result.Blocks.Add(new F73Block(Encoding.ASCII.GetBytes("HEADER"), 0));
                    result.Blocks.Add(new F73Block(Encoding.ASCII.GetBytes("SPECTRUM"), 2));
                    f73.Execute(result, device);
                    var register = device.Registers.Single(r => r.Address == 3);
                    register.Value = value;
                    // The value is saved at this timestamp, which is the time the dat_measures
                    // lookup below filters on.
                    register.CustomTimestamp = time;
                    items.Execute(device, false);
                }

                var measured = new DateTime(2026, 2, 3, 4, 5, 6);
                Import(measured, 12.5);
                // Two days ahead is past the one-day limit.
                Import(DateTime.Now.AddDays(2), 99);

                // A GIS-DM dataset is kept as one LZMA row (type 3) holding its blocks.
                var packed = (byte[])db.Scalar("select value from dat_signals where type = 3");
                Assert.Equal(new[] { "0:HEADER", "2:SPECTRUM" }, BlockCompressor.GetBlocks(packed).Select(b => b.Type + ":" + Encoding.ASCII.GetString(b.Data)));
                Assert.Equal(measured, Convert.ToDateTime(db.Scalar("select savetime from dat_signals where type = 3")));
                Assert.Equal("CONFIG", Encoding.ASCII.GetString((byte[])db.Scalar("select value from dat_signals where type = 70000 limit 1")));
                Assert.Equal(12.5, Convert.ToDouble(db.Scalar($"select value from dat_measures where id_item = 1 and savetime = '{measured:yyyy-MM-dd HH:mm:ss}'")));
                // A measurement dated more than a day ahead: neither its dataset nor its value is taken.
                Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from dat_signals where type < 65535")));
                // Type < 65535 counts the dataset row of type 3 but not the config row of type
                // 70000, so 1 means the future dataset was not stored.
                Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from dat_measures")));
            }
        }
    }
}
