using System;
using System.Data.SqlServerCe;
using System.IO;
using Privilix.Portable;
using System.Configuration;
using Privilix.Portable.DataModel;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The start's reading of the working directory that runs without WPF: the device types left out of
    /// the device tree, and the header cache the tree load opens there.
    /// </summary>
    public class WorkingDirectoryTests : IDisposable
    {
        /// <summary>
        /// The program's settings (its internal Properties.Settings, reached as the settings base class).
        /// </summary>
        internal static readonly ApplicationSettingsBase Settings = (ApplicationSettingsBase)typeof(DeviceEnabledManager).Assembly
            .GetType("Privilix.Portable.Properties.Settings").GetProperty("Default").GetValue(null);

        private readonly string _directory = Path.Combine(Path.GetTempPath(), "privilix-" + Guid.NewGuid().ToString("N"));
        private readonly object _oldDirectory = Settings["WorkingDirectory"];
        private readonly object _oldDisabled = Settings["DisabledDevices"];

        public WorkingDirectoryTests()
        {
            Directory.CreateDirectory(_directory);
            Settings["WorkingDirectory"] = _directory;
        }

        public void Dispose()
        {
            Settings["WorkingDirectory"] = _oldDirectory;
            Settings["DisabledDevices"] = _oldDisabled;
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void DisabledDeviceTypesComeFromTheWorkingDirectoryBeforeTheSettings()
        {
            Settings["DisabledDevices"] = "MDR";
            Assert.Equal(new[] { "MDR" }, DeviceEnabledManager.GetDisabledDevices());

            File.WriteAllText(Path.Combine(_directory, "disableddevices.txt"), "GIS-DM; CDR;;");
            Assert.Equal(new[] { "GIS-DM", "CDR" }, DeviceEnabledManager.GetDisabledDevices());

            // An empty list is written as an empty file, which then hides the settings value.
            DeviceEnabledManager.SetDisabledDevices(new string[0]);
            Assert.Empty(DeviceEnabledManager.GetDisabledDevices());
        }

        [Fact]
        public void HeaderCacheIsMadeInTheWorkingDirectoryAndReusedThere()
        {
            var cache = new FileCacheManager { Directory = _directory };
            var file = Path.Combine(_directory, "index.sdf");
            var connectionString = string.Format("DataSource=\"{0}\" ;Max Database Size=4091", file);
            Assert.True(cache.IsInitialized);
            Assert.True(File.Exists(file));
            using (var connection = new SqlCeConnection(connectionString))
            using (var insert = new SqlCeCommand("INSERT INTO [header] ([filename], [data], [archived], [time], [lastaccess]) VALUES ('a.ms', X'00', 0, '2020-01-01', '2099-01-01')", connection))
            {
                connection.Open();
                insert.ExecuteNonQuery();
            }

            // A second start opens the same file, so what the cache held stays.
            var again = new FileCacheManager { Directory = _directory };
            Assert.True(again.IsInitialized);
            using (var connection = new SqlCeConnection(connectionString))
            using (var count = new SqlCeCommand("SELECT COUNT(*) FROM [header]", connection))
            {
                connection.Open();
                using (var reader = count.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(1L, Convert.ToInt64(reader.GetValue(0)));
                }
            }

            // A working directory that does not exist gets no cache.
            new FileCacheManager { Directory = Path.Combine(_directory, "missing") };
            Assert.False(File.Exists(Path.Combine(_directory, "missing", "index.sdf")));
        }
    }
}
