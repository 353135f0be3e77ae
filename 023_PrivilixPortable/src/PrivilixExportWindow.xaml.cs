using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Server.DB;
using JalvaRel.IO.F73;
using JalvaRel.IO.Core;
using JalvaRel.Server.PostProcessors;
using JalvaRel.Server.Diagnostic;
using Privilix.Portable.DataModel;
using Privilix.Portable.Export;
using Privilix.Portable.Properties;
using JalvaRel.IO;
using System.Windows.Media.Media3D;
using JalvaRel.Server.ExpertKernelInterop;

namespace Privilix.Portable
{
    /// <summary>
    /// Окно экспорта архива Инва в базу данных MySQL
    /// </summary>
    public partial class PrivilixExportWindow : Window
    {
        #region Fields
        private readonly string _connectionString;
        private readonly DeviceFolder _folder;
        private readonly List<PrivilixDevice> _privilixDevices = new List<PrivilixDevice>();
        #endregion
        #region Creation
        public PrivilixExportWindow(string connectionString, DeviceFolder folder)
        {
            _connectionString = connectionString;
            _folder = folder;
            InitializeComponent();
        }
        #endregion
        #region Properties
        /// <summary>
        /// Значение, показывающее что надо прервать экспорт.
        /// </summary>
        public bool Aborted { get; set; }
        #endregion
        #region Functions
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            indicator.IsBusy = true;
            Task.Factory.StartNew(LoadDevices);
        }

        /// <summary>
        /// Runs on a worker thread, so controls are touched only through the Dispatcher. Lists
        /// server devices whose type matches the folder's device. All entries share that local
        /// device and its image.
        /// </summary>
        private void LoadDevices()
        {
            try
            {
                var list = new List<PrivilixDevice>();
                var device = _folder.ParentDevice;
                using (var connection = new MySqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT  dat_device.*, dic_object.s_name AS o_name  FROM dat_device  INNER JOIN dic_object ON dat_device.id_object = dic_object.id_object  WHERE dat_device.s_type = @type", connection))
                    {
                        command.Parameters.AddWithValue("@type", device.Type);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new PrivilixDevice
                                {
                                    Device = device,
                                    Image = device.Image,
                                    Id = reader.GetUInt32("id_device"),
                                    Type = device.Type,
                                    Name = string.Format("{0}/{1}", reader.GetString("o_name"), reader.GetString("s_name"))
                                });
                            }
                        }
                    }
                }
                // The list is bound only once it is complete, so the UI never sees a partly filled
                // collection.
                _privilixDevices.AddRange(list);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_privilixDevices.Count == 0)
                        emptyBlock.Visibility = Visibility.Visible;
                    deviceList.ItemsSource = _privilixDevices;
                }));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    indicator.IsBusy = false;
                }));
            }
        }

        /// <summary>
        /// Callable from any thread; the value is passed as an argument rather than read later.
        /// </summary>
        private void SetProgress(double value)
        {
            Dispatcher.BeginInvoke(new Action<double>((v) =>
            {
                progress.Value = v;
            }), value);
        }

        private void export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag is bound to its list item, which identifies the target server
                // device.
                var privilixDevice = (sender as FrameworkElement).Tag as PrivilixDevice;
                if (privilixDevice == null)
                    return;

                progress.Value = 0;
                // Progress counts every measure, including ones skipped as already stored, so the
                // bar can reach this maximum.
                progress.Maximum = _folder.GetMeasures().Count();
                indicator.IsBusy = true;
                // Closing the window sets this flag, so it is reset before each export.
                Aborted = false;
                new Thread(ExportAsync)
                {
                    // A background thread does not keep the process alive after the window closes.
                    IsBackground = true
                }.Start(privilixDevice);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportAsync(object state)
        {
            try
            {
                var privilixDevice = state as PrivilixDevice;
                if (privilixDevice == null)
                    return;

                // Measurements whose time is already in dat_signals are skipped, so repeating an
                // export adds only new ones.
                var times = GetTime(privilixDevice);

                var handler = ExportHandlerCollection.GetHandler(_folder);
                // Without a handler nothing is exported, but the finally block still closes the
                // window.
                if (handler == null)
                    return;

                // Connection strings are set before storage and the expert kernel are initialised,
                // so both work against this database.
                JalvaRel.Server.DB.SqlCommands.ConnectionString = _connectionString;
                JalvaRel.Server.Diagnostic.SqlCommands.ConnectionString = _connectionString;
                DataStorageService.Current = null;
                DataStorageService.Init(() => new DataStorageMySql());
                ExpertKernelWrapper.Reinit();
                DataStorageService.Current.ResetAlarmList();
                JalvaRel.Server.Diagnostic.SqlCommands.ConnectionString = _connectionString;

                // Loaded once without values and reused for every measurement.
                var deviceInfo = JalvaRel.Server.DB.SqlCommands.GetSingleDevice(privilixDevice.Id, JalvaRel.Server.DB.SqlCommands.RegisterQueryMode.NoValues);
                var itemProcessorDefault = new BaseItemProcessor();
                ServerVariables.Factory.Use7zip = true;
                ServerVariables.Factory.OptimizeDatasetSize = true;
                var f73Convert = new F73PostProcessor();
                var progress = 0;
                Random rand = new Random();
                foreach (var item in _folder.GetMeasures().OrderBy(i => i.Time))
                {
                    try
                    {
                        // Counted before the abort and skip checks, so skipped measurements still
                        // advance the bar.
                        progress++;

                        // Checked once per measurement, so an abort lets the current one finish
                        // first.
                        if (Aborted)
                            break;

                        if (times.Contains(item.Time))
                            continue;

                        // Clears the previous measurement's values so none carry over.
                        deviceInfo.DropValues();
                        deviceInfo.Savetime = item.Time;
                        var measurement = DeviceMeasurement.Load(item);

                        Function73ResultBlocks result = new Function73ResultBlocks()
                        {
                            Time = item.Time
                        };

                        foreach (var block in measurement.Blocks)
                        {
                            // Blocks of type 65535 and above are treated as configuration; if
                            // several are present, the last one wins.
                            if (block.Type >= 65535)
                            {
                                result.Config = block.GetData();
                                // The upper bound of Next is exclusive, so the value lies from
                                // 65540 to 165539.
                                result.ConfigCrc = rand.Next(65540, 165540);
                            }
                            else
                                result.Blocks.Add(new F73Block(
                                    block.Data,
                                    block.Type,
                                    block.IsArchived));
                        }

                        f73Convert.Execute(result, deviceInfo);

                        var values = handler.GetValues(measurement);
                        if (values.Direct.Count > 0)
                            InsertDirect(deviceInfo, values.Direct, measurement.Time);

                        // Keys are cast to ushort, so a key above 65535 wraps; for example, 65537
                        // matches address 1. Registers without a value keep what the
                        // post-processor set.
                        foreach (var pair in deviceInfo.Registers.Join(values.Main, a => a.Address, b => (ushort)b.Key, (a, b) => (a, b)))
                        {
                            pair.Item1.Value = pair.Item2.Value;
                            pair.Item1.CustomTimestamp = result.Time;
                        }

                        itemProcessorDefault.Execute(deviceInfo, false);

                        try
                        {
                            // Diagnostic failures are ignored, so the measurement still counts as
                            // exported.
                            ExpertKernelWrapper.Factory.ProcessFlow(
                                deviceInfo.Registers.OfType<JalvaRel.Data.ISignalValueAddress>().ToList(),
                                deviceInfo, item.Time, true, true, itemProcessorDefault);
                        }
                        catch (Exception) { }
                    }
                    catch { continue; }
                    finally
                    {
                        SetProgress(progress);
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // DialogResult cannot be set once the window has closed, for example after
                    // closing aborted the export.
                    if (IsVisible)
                    {
                        indicator.IsBusy = false;
                        // Runs even after an error or an empty export.
                        DialogResult = true;
                    }
                }));
            }
        }

        private void InsertDirect(JalvaRel.Server.DB.DeviceInfo info, Dictionary<int, double> direct, DateTime time)
        {
            // One insert per matched register over a single connection. State is always -1, and
            // the value is narrowed to float.
            const string commandString = "INSERT INTO dat_measures (id_item, savetime, value, state) Values(@ID_ITEM, @DATE, @VALUE, @STATE)";
            try
            {
                var items = info.Registers.Join(direct, a => a.Address, b => (ushort)b.Key, (a, b) => (a, b));

                // No matching register means no connection is opened.
                if (!items.Any())
                    return;

                using (var connection = new MySqlConnection(_connectionString))
                {
                    connection.Open();
                    foreach (var item in items)
                    {
                        using (var command = new MySqlCommand(commandString, connection))
                        {
                            command.Parameters.AddWithValue("@ID_ITEM", item.Item1.Id);
                            command.Parameters.AddWithValue("@VALUE", Convert.ToSingle(item.Item2.Value));
                            command.Parameters.AddWithValue("@DATE", time);
                            command.Parameters.AddWithValue("@STATE", -1);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch { }
        }

        private List<DateTime> GetTime(PrivilixDevice privilixDevice)
        {
            var data = new List<DateTime>();
            try
            {
                using (var connection = new MySqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("select distinct savetime from dat_signals where id_device=@id_device", connection))
                    {
                        command.Parameters.AddWithValue("@id_device", privilixDevice.Id);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                data.Add(reader.GetDateTime(0));
                            }
                        }
                    }
                }
            }
            catch
            {
                // Returns the times read so far, possibly none, in which case every measurement is
                // exported.
                return data;
            }

            return data;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Aborted = true;
        }
        #endregion
    }
}
