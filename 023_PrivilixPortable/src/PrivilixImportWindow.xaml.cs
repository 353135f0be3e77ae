/*
 * Imports stored measurements for one device from a MySQL database into a portable device's
 * directory or into a device folder. When the window loads, a background task lists the database
 * devices whose type matches the target device and binds them to deviceList. A click on a device
 * reads the optional date range into _from and _to and counts the matching signal rows into _max.
 * Import then runs on a worker task: it reads the rows one day at a time and writes one
 * measurement file per timestamp into per-month subfolders. It finishes by saving the device's
 * channel names. UI updates from worker threads always go through Dispatcher.BeginInvoke.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using netExtensionLib.Sql;
using netExtensionLib.Xml;

using CustomControls.WPF.Theme.Silver;

namespace Privilix.Portable
{
    /// <summary>
    /// Логика взаимодействия для PrivilixImportWindow.xaml
    /// </summary>
    public partial class PrivilixImportWindow
    {
        /// <summary>
        /// Exactly one of _device and _folder is set by the constructor, depending on what the
        /// caller passed as sender; _folder also decides where Import writes.
        /// </summary>
        private readonly string _connectionString;
        private readonly PortableDevice _device;
        private readonly DeviceFolder _folder;
        /// <summary>
        /// Filled once by LoadDevices on a worker thread and then used as the list's ItemsSource.
        /// </summary>
        private readonly List<PrivilixDevice> _privilixDevices = new List<PrivilixDevice>();

        /// <summary>
        /// sender is expected to be a PortableDevice or a DeviceFolder. The option to create a
        /// subfolder only makes sense for a folder target, so it is hidden otherwise.
        /// </summary>
        public PrivilixImportWindow(string connectionString, object sender)
        {
            _device = sender as PortableDevice;
            _folder = sender as DeviceFolder;
            _connectionString = connectionString;
            InitializeComponent();
            if (_folder == null)
                createfolder.Visibility = Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            indicator.IsBusy = true;
            // The query runs off the UI thread, and the busy indicator stays on until LoadDevices'
            // finally block clears it.
            System.Threading.Tasks.Task.Factory.StartNew(LoadDevices);
        }

        #region Работа с базой данных

        private void LoadDevices()
        {
            try
            {
                var list = new List<PrivilixDevice>();
                // A folder target takes its device from ParentDevice. The device's Type filters
                // the query, and its Image is reused for every row.
                var device = _device ?? _folder.ParentDevice;
                using (var conn = new MySqlConnection(_connectionString))
                {
                    conn.Open();
                    // The row name is built as object name, a slash, then device name. The type
                    // parameter keeps the list to database devices of the same kind as the target.
                    using (var cmd = new MySqlCommand("SELECT  dat_device.*, dic_object.s_name AS o_name  FROM dat_device  INNER JOIN dic_object ON dat_device.id_object = dic_object.id_object  WHERE dat_device.s_type = @type", conn))
                    {
                        cmd.Parameters.AddWithValue("@type", device.Type);
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                                list.Add(new PrivilixDevice
                                {
                                    Device = device,
                                    Image = device.Image,
                                    Id = dr.GetUInt32("id_device"),
                                    Type = device.Type,
                                    Name = $@"{dr.GetString("o_name")}/{dr.GetString("s_name")}",
                                });
                        }
                    }
                }
                // The list is completed before it is published, so the UI thread never sees a
                // half-filled collection.
                _privilixDevices.AddRange(list);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_privilixDevices.Count == 0)
                        emptyBlock.Visibility = Visibility.Visible;
                    deviceList.ItemsSource = _privilixDevices;
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs whether the load succeeded or threw, so the busy indicator is always
                // cleared.
                Dispatcher.BeginInvoke(new Action(() => indicator.IsBusy = false));
            }
        }

        /// <summary>
        /// The first alternative replaces any run of invalid characters followed by trailing dots
        /// at the end with a single underscore. The second replaces each run of invalid characters
        /// with one underscore. For example "a&lt;&gt;b" becomes "a_b" and "x.." becomes "x_"; the
        /// time text in folder names loses its colons the same way.
        /// </summary>
        private static string MakeValidFileName(string name)
        {
            var invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            var invalidReStr = $@"([{invalidChars}]*\.+$)|([{invalidChars}]+)";
            return Regex.Replace(name, invalidReStr, "_");
        }

        /// <summary>
        /// _from and _to are both set or both null and are written only by SetTime. _max holds the
        /// row count from import_Click and bounds Import's main loop.
        /// </summary>
        DateTime? _from;
        DateTime? _to;
        int _max;

        /// <summary>
        /// Without the range option both bounds are null, which the queries treat as no date
        /// filter.
        /// </summary>
        void SetTime()
        {
            if (userange.IsChecked == true)
            {
                _from = rangeSelector.Start;
                _to = rangeSelector.End;
            }
            else
            {
                _from = null;
                _to = null;
            }
        }

        void import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked element's Tag carries the PrivilixDevice of its list row; a click
                // without one does nothing.
                var item = (sender as FrameworkElement).Tag as PrivilixDevice;
                if (item == null) return;
                SetTime();
                using (var connection = new MySqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var cmd = new MySqlCommand("select count(*) from dat_signals where (id_device=@device) and (savetime>@min) and (savetime<@max)", connection))
                    {
                        // With no range, the bounds run from the start of 2000 to a year past now,
                        // which works as an open range.
                        if (_from == null || _to == null)
                        {
                            cmd.Parameters.AddWithValue("@min", new DateTime(2000, 1, 1));
                            cmd.Parameters.AddWithValue("@max", DateTime.Now.AddDays(365));
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@min", _from.Value);
                            cmd.Parameters.AddWithValue("@max", _to.Value);
                        }

                        cmd.Parameters.AddWithValue("@device", item.Id);
                        progress.Value = 0;
                        // The row count becomes both _max and the progress maximum, so progress
                        // reaches the end once every counted row has been written.
                        _max = Convert.ToInt32(cmd.ExecuteScalar());
                        progress.Maximum = _max;
                    }
                }

                // With zero matching rows no import starts and the user only gets a warning.
                if (progress.Maximum > 0)
                {
                    indicator.IsBusy = true;
                    System.Threading.Tasks.Task.Factory.StartNew(Import, item);
                }
                else
                    MessageBox.Show(Properties.Resources.NoMeasuresInDb, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on a worker task with the PrivilixDevice as state; it relies on _from, _to and _max
        /// set by import_Click just before it starts.
        /// </summary>
        void Import(object state)
        {
            try
            {
                var device = state as PrivilixDevice;
                if (device == null) return;
                var blocksCompacted = false;
                // For these device types, signal rows of type 3 hold several compressed blocks
                // that must be split apart when read.
                switch (device.Type)
                {
                    case "GIS-DM":
                    case "CDR":
                    case "PDAnalyzer":
                    case "MDR":
                        blocksCompacted = true;
                        break;
                }

                var lastTime = new DateTime(2000, 1, 1);
                // default(DateTime) equals DateTime.MinValue, so the first batch with rows enters
                // the month setup below.
                var currentMonth = new DateTime();
                var nextMonth = DateTime.MinValue;
                var current = 0;
                // The default target is a new folder named after the device and the current time.
                // It is placed under the folder or under the device's directory.
                var path = Path.Combine(_folder == null ? _device.ActualDirectory : _folder.GetFullPath(),
                    MakeValidFileName($"{device.Name} ({DateTime.Now})"));
                // When importing into a folder with ImportCreate off, files go straight into that
                // folder and no new subfolder is made.
                if (_folder != null && !Settings.Default.ImportCreate)
                    path = _folder.GetFullPath();
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                var subPath = path;
                using (var connection = new MySqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var cmd = new MySqlCommand("select MIN(savetime) from dat_signals  where (id_device=@device) and (savetime>@min) and (savetime<@max)", connection))
                    {
                        if (_from == null || _to == null)
                        {
                            cmd.Parameters.AddWithValue("@min", new DateTime(2000, 1, 1));
                            cmd.Parameters.AddWithValue("@max", DateTime.Now.AddDays(365));
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@min", _from.Value);
                            cmd.Parameters.AddWithValue("@max", _to.Value);
                        }
                        cmd.Parameters.AddWithValue("@device", device.Id);
                        lastTime = Convert.ToDateTime(cmd.ExecuteScalar());
                        // The earliest timestamp is cut to midnight, so a first row at 14:30 makes
                        // the first window start at 00:00 that day.
                        lastTime = new DateTime(lastTime.Year, lastTime.Month, lastTime.Day);
                        // If the range starts later than that midnight, the first window starts at
                        // the range start instead.
                        if (_from != null && _to != null && lastTime < _from.Value)
                            lastTime = _from.Value;
                    }
                }

                // Each pass reads the window (lastTime, lastTime + 1 day]. current counts the rows
                // written and grows toward _max.
                while (current <= _max)
                {
                    DataTable dt = null;
                    DateTime start = lastTime, end = lastTime.AddDays(1);
                    // There are up to 64 passes. A failing query is retried, and a failure on the
                    // last pass goes to the outer catch. Each
                    // successful pass moves start past the newest row read, so a repeat pass adds
                    // only newer rows, and the first empty pass ends the loop.
                    for (var r = 0; r < 64; r++)
                    {
                        try
                        {
                            using (var connection = new MySqlConnection(_connectionString))
                            {
                                connection.Open();
                                // Ordering by savetime and id_signal keeps rows of one timestamp
                                // together and in a fixed order within a batch.
                                using (var cmd = new MySqlCommand("select * from dat_signals where (id_device=@device) and (savetime>@min) and (savetime<=@max) order by savetime,id_signal", connection))
                                {
                                    cmd.CommandTimeout = 300;
                                    cmd.Parameters.AddWithValue("@device", device.Id);
                                    cmd.Parameters.AddWithValue("@min", start);
                                    cmd.Parameters.AddWithValue("@max", end);
                                    using (var d = new DataTable())
                                    {
                                        d.Load(cmd);
                                        var countR = d.Rows.Count;
                                        foreach (DataRow row in d.Rows)
                                        {
                                            var t = row.GetCellAs<DateTime>("savetime");
                                            // Moving start to the newest timestamp read means a
                                            // repeat pass asks only for rows after it.
                                            if (t > start) start = t;
                                        }

                                        // The first batch becomes dt. Rows of later passes are
                                        // copied into it, so each copied batch can be disposed at
                                        // once.
                                        if (dt == null)
                                            dt = d;
                                        else
                                            foreach (DataRow row in d.Rows)
                                                dt.Rows.Add(row.ItemArray);
                                        if (!ReferenceEquals(d, dt)) d.Dispose();
                                        if (countR == 0) break;
                                    }
                                }
                            }
                        }
                        catch when (r < 63)
                        {
                        }
                    }

                    // An empty day moves the window on by one day. The import ends only when no
                    // rows at all remain after that day; this check has no upper bound.
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        using (var connection = new MySqlConnection(_connectionString))
                        {
                            connection.Open();
                            lastTime = lastTime.AddDays(1);
                            using (var cmd = new MySqlCommand("select count(*) from dat_signals  where (id_device=@device) and (savetime>@min)", connection))
                            {
                                cmd.Parameters.AddWithValue("@device", device.Id);
                                cmd.Parameters.AddWithValue("@min", lastTime);
                                if (Convert.ToUInt32(cmd.ExecuteScalar()) == 0) break;
                            }
                        }
                        continue;
                    }

                    try
                    {
                        // The first batch fixes the first month from its earliest timestamp and
                        // creates that month's subfolder.
                        if (currentMonth == DateTime.MinValue && dt.Rows.Count > 0)
                        {
                            currentMonth = dt.Rows.Cast<DataRow>().Min(r => Convert.ToDateTime(r["savetime"]));
                            currentMonth = new DateTime(currentMonth.Year, currentMonth.Month, 1);
                            nextMonth = currentMonth.AddMonths(1);
                            subPath = Path.Combine(path,
                                MakeValidFileName($"{currentMonth.ToShortDateString()} - {nextMonth.Subtract(TimeSpan.FromDays(1)).ToShortDateString()}"));
                            if (!Directory.Exists(subPath))
                                Directory.CreateDirectory(subPath);
                        }

                        // All rows sharing one savetime form one measurement file. A group whose rows
                        // fail is skipped and the rest continue; a file that cannot be written (a
                        // full disk) ends the import with its error instead of being counted as done.
                        foreach (var grp in dt.Rows.Cast<DataRow>().GroupBy(r => Convert.ToDateTime(r["savetime"])))
                        {
                            try
                            {
                                // Passing _to ends the measurement loop. The channel-name step
                                // still runs.
                                if (_to != null && grp.Key > _to)
                                {
                                    current = _max + 1;
                                    break;
                                }

                                // The first timestamp at or past nextMonth switches to a new month
                                // and creates that month's subfolder, so files are sorted by
                                // month.
                                if (grp.Key >= nextMonth)
                                {
                                    currentMonth = grp.Key;
                                    currentMonth = new DateTime(currentMonth.Year, currentMonth.Month, 1);
                                    nextMonth = currentMonth.AddMonths(1);
                                    subPath =
                                        Path.Combine(path, MakeValidFileName(
                                                         $"{currentMonth.ToShortDateString()} - {nextMonth.Subtract(TimeSpan.FromDays(1)).ToShortDateString()}"));
                                    if (!Directory.Exists(subPath))
                                        Directory.CreateDirectory(subPath);
                                }

                                if (grp.Key > lastTime) lastTime = grp.Key;
                                var g = new DeviceMeasurement
                                {
                                    DeviceType = device.Type,
                                };

                                g.Time = grp.Key;
                                foreach (var item in grp)
                                {
                                    // Type-3 rows of block-compacted devices are split into blocks
                                    // that carry their own type and archived flag. Every other row
                                    // becomes one block typed by its type column and archived when
                                    // that column is above zero.
                                    var type = Convert.ToInt32(item["type"]);
                                    if (type == 3 && blocksCompacted)
                                    {
                                        foreach (var block in JalvaRel.Data.BlockCompressor.GetBlocks(item["value"] as byte[]))
                                            g.Blocks.Add(new DeviceMeasurement.Block
                                            {
                                                Data = block.Data,
                                                IsArchived = block.IsArchived,
                                                Type = block.Type
                                            });
                                    }
                                    else
                                        g.Blocks.Add(new DeviceMeasurement.Block
                                        {
                                            Data = item["value"] as byte[],
                                            IsArchived = Convert.ToInt32(item["archived"]) > 0,
                                            Type = type
                                        });
                                }
                                g.Repack();
                                // The file name comes from the measurement itself, so each
                                // timestamp group goes to its own file in the month's subfolder.
                                var fileName = Path.Combine(subPath, g.GetFileName());
                                g.FileSerializeAs(fileName);
                            }
                            catch (Exception ex) when (!(ex is IOException || ex.InnerException is IOException))
                            {
                            }
                        }
                        // The newest timestamp in the batch becomes lastTime, so the next window
                        // starts right after the rows just written.
                        lastTime = dt.Rows.Cast<DataRow>().Select(r => Convert.ToDateTime(r["savetime"])).Max();
                        // Progress counts every row of the batch, including rows of groups that
                        // were skipped.
                        current += dt.Rows.Count;
                        SetProgress(current);
                    }
                    finally
                    {
                        // dt is always non-null here because the empty case has already continued
                        // or broken out of the loop.
                        dt.Dispose();
                    }
                }

                #region Каналы

                // Channel names come from the root groups linked to the device, keyed by the
                // channel index stored on the group.
                var names = new ChannelNameCollection();
                using (var connection = new MySqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var cmd =
                        new MySqlCommand(
                            " SELECT  dic_group.s_name,  dic_group.channel FROM dat_device_group " +
                            "INNER JOIN dic_group  ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group)  " +
                            "WHERE dic_group.channel IS NOT NULL AND dat_device_group.id_device = @id_device",
                            connection))
                    {
                        cmd.Parameters.AddWithValue("@id_device", device.Id);
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                var index = dr.GetUInt32("channel");
                                // When several groups share a channel index, the first name read
                                // wins and later ones are skipped.
                                if (names.Items.Any(i => i.Index == index)) continue;
                                names.Items.Add(new ChannelName
                                {
                                    Name = dr.GetString("s_name"),
                                    Index = index,
                                });
                            }
                        }
                    }
                }

                // A device with no named channels writes no attributes at all.
                if (names.Items.Count > 0)
                {
                    // When importing straight into a folder, the names become attributes of that
                    // folder. Otherwise they are written to attributes.xml in the target path.
                    if (_folder != null && !Settings.Default.ImportCreate)
                    {
                        _folder.AddAttribute("CHANNELNAME", names.StringSerializeAs());
                        _folder.SaveAttributes();
                    }
                    else
                    {
                        // The names go into attributes.xml at the top of the new import folder,
                        // next to the monthly subfolders.
                        var coll = new FolderAttributeCollection();
                        coll.Set("CHANNELNAME", names.StringSerializeAs());
                        var fileName = Path.Combine(path, "attributes.xml");
                        coll.FileSerializeAs(fileName);
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success or error alike, so the window always closes with a true
                // result once an import has started.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    progress.Value = 0;
                    indicator.IsBusy = false;
                    DialogResult = true;
                }));
            }
        }

        void SetProgress(double value)
        {
            // Progress updates are queued to the UI thread because SetProgress is called from the
            // import task.
            Dispatcher.BeginInvoke(new Action<double>(v => progress.Value = v), value);
        }

        #endregion

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Saves the application settings, including ImportCreate, on close; a failed save
                // is ignored so closing never fails.
                Settings.Default.Save();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One database device offered for import. Id is the id_device used by every signal and channel
    /// query, and Type selects the block handling in Import.
    /// </summary>
    internal sealed class PrivilixDevice
    {
        public PortableDevice Device { get; set; }

        public uint Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Image { get; set; }
    }
}
