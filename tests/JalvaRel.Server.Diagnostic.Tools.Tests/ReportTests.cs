using System;
using System.Linq;
using JalvaRel.Invadb;
using JalvaRel.Server.Tests;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// Job 3, reports: the per-culture diagnostic report hands the expert kernel the device's values as they were at
    /// the report time, read from the server's database.
    /// </summary>
    public class ReportTests
    {
        static readonly DateTime At = new DateTime(2026, 3, 10, 12, 0, 0);

        static ServerDatabase Device(out TestSite site, out CommonObjects.Device device)
        {
            var db = new ServerDatabase();
            InvadbSchemeValidator.Validate(db.ConnectionString);
            site = new TestSite(db.ConnectionString);
            device = site.AddDevice(31, 3100, "TGA-7", null, 10, 11, 12);
            db.Execute("insert into dat_device (id_device, unique_number) values (31, 3100)");
            db.Execute("insert into dic_group (id_group) values (60)");
            db.Execute("insert into dic_group (id_group, id_parent) values (61, 60)");
            db.Execute("insert into dat_device_group (id_device, id_group) values (31, 60)");
            // The items' ids are the signals' ids (device id · 100 + address), as the object model takes them.
            db.Execute("insert into dat_item (id_item, id_group, addr) values (3110, 60, 10), (3111, 60, 11), (3112, 61, 12)");
            db.Execute("insert into dat_measures (id_item, savetime, value, state) values " +
                       "(3110, '2026-03-08 12:00', 1, 0), (3110, '2026-03-10 11:00', 2, 1), (3110, '2026-03-10 13:00', 9, 2), " +
                       "(3111, '2026-01-01 12:00', 5, 0), (3112, '2026-03-09 12:00', 3, 0)");
            db.Execute("insert into dat_measures_online (id_item, id_device, savetime, value, state) values (3111, 31, '2026-03-10 10:00', 6, 0)");
            return db;
        }

        [Fact]
        public void CultureReportTakesEachRegistersLastValueBeforeTheReportTime()
        {
            using (Device(out var site, out var device))
            {
                var data = DiagnosticReportProviderCulture.PrepareDataFlow(device, At, site);

                Assert.Equal(new long[] { 10, 11, 12 }, data.Keys.OrderBy(k => k));
                Assert.Equal(2, data[10].Value);
                Assert.Equal(1, data[10].State);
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
                var data = DiagnosticReportProviderCulture.PrepareDataFlow(device, At, site, true);

                Assert.True(data.ContainsKey(10));
                Assert.False(data.ContainsKey(12));
            }
        }
    }
}
