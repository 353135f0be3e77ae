/*
 * Runs database decimation against a seeded archive and checks both the thinned rows and the
 * progress file it writes. Old datasets, history measures and a device are inserted, and the
 * server is started so its tables exist. DatabaseDecimation is then initialized, and its private
 * timer is shortened through reflection so a pass comes within milliseconds. The progress XML is
 * read back and deleted at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using JalvaRel.Server.DB;
using JalvaRel.Server.Decimation;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class DecimationTests
    {
        [Fact]
        public void DecimationThinsOldDatasetsAndRecordsProgress()
        {
            using (var db = new ServerDatabase())
            {
                // Keep 1 month (p0) intact, 2 datasets a day (p1): slots of 12 h.
                db.Execute("insert into event_settings (event_name, p0, p1) values ('archive_trim_event', 1, 2)");
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (1, 'MODBUS TCP DEVICE', 'old', 1, 1, 1001, 0)");
                // Values 1 to 8 label the rows: five old type-0 datasets, one old row of type
                // 65536, and two rows from a day ago that fall inside the intact month.
                db.Execute("insert into dat_signals (id_device, starttime, savetime, type, value) values " +
                           "(1, '2020-01-10 01:00', '2020-01-10 01:00', 0, x'01'), (1, '2020-01-10 02:00', '2020-01-10 02:00', 0, x'02'), " +
                           "(1, '2020-01-10 13:00', '2020-01-10 13:00', 0, x'03'), (1, '2020-01-10 14:00', '2020-01-10 14:00', 0, x'04'), " +
                           "(1, '2020-01-10 15:00', '2020-01-10 15:00', 0, x'05'), (1, '2020-01-10 14:00', '2020-01-10 14:00', 65536, x'06'), " +
                           "(1, now() - interval 1 day, now() - interval 1 day, 0, x'07'), (1, now() - interval 1 day + interval 1 hour, now() - interval 1 day + interval 1 hour, 0, x'08')");
                // As the server's console start: the server first (its start adds the side tables), then decimation.
                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                server.Start();
                db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'old', 'Monitoring')");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 1, 'u_i16')");
                db.Execute("insert into dat_measures_online (id_item, id_device, savetime, updatetime, value, state) values (1, 1, now(), now(), 1, 0)");
                // The sum of 2 checked below means only the 15:00 measure is left; the 13:00 one
                // goes with the dataset that was merged away.
                db.Execute("insert into dat_measures (id_item, savetime, value) values (1, '2020-01-10 13:00', 1), (1, '2020-01-10 15:00', 2)");

                // Decimation keeps its progress beside the entry assembly, the console start (run here without arguments:
                // it only prints its usage).
                if (Assembly.GetEntryAssembly() == null)
                    AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalvaRel.Server.Host.exe"));
                // The first pass comes on the (10 min) timer, here made short.
                DatabaseDecimation.Initialize(db.ConnectionString);
                // Default and Timer are non-public, so reflection is used to reach the instance
                // that Initialize created.
                var decimation = (DatabaseDecimation)typeof(DatabaseDecimation).GetProperty("Default", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The file name carries the database name, so each test database has its own
                // progress file.
                var progress = Path.Combine(DatabaseDecimation.GetBaseDir(), "decimation", $"decimation-info.{db.Name}.xml");
                try
                {
                    Assert.Equal(progress, decimation.InfoPath);
                    var timer = (System.Timers.Timer)typeof(DatabaseDecimation).GetProperty("Timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(decimation);
                    timer.Interval = 100;

                    var watch = Stopwatch.StartNew();
                    // Polls until at most five rows remain or 20 s pass. The extra 500 ms lets the
                    // pass finish writing its progress file.
                    while (watch.Elapsed < TimeSpan.FromSeconds(20) && Convert.ToInt64(db.Scalar("select count(*) from dat_signals")) > 5)
                        Thread.Sleep(100);
                    Thread.Sleep(500);

                    // Newest first: 15:00 keeps 14:00 and 13:00 merged into it; 02:00 (13 h on) keeps 01:00.
                    Assert.Equal("2,5,6,7,8", db.Scalar("select group_concat(conv(hex(value), 16, 10) order by value) from dat_signals"));
                    Assert.Equal(2.0, Convert.ToDouble(db.Scalar("select sum(value) from dat_measures")));
                    var device = XDocument.Load(progress).Root.Element("Devices").Element("DeviceDecimationInfo");
                    Assert.Equal("1001", device.Attribute("un").Value);
                    // The recorded time is the midnight after the thinned day, and un is the
                    // device's unique_number.
                    Assert.Equal(new DateTime(2020, 1, 11), DateTime.Parse(device.Attribute("time").Value));
                }
                finally
                {
                    decimation.Dispose();
                    File.Delete(progress);
                }
                }
            }
        }
    }
}
