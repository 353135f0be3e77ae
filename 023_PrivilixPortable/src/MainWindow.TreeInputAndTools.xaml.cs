/*
 * Event handlers for the main window's device tree and its context menus. Touch navigation
 * compares the touch-down point with the touch-up point, and opens a measure only when the finger
 * has moved far enough. Most context-menu handlers take their target folder, measure or connection
 * from the sender's Tag, and show any failure in a message box. Folder sync and log download run
 * on background tasks. Those tasks set simpleIndicator busy and clear it through the Dispatcher in
 * a finally block. The modal online windows are bracketed by IsOnlineWindowOpened.
 */
using JalvaRel.Server.Diagnostic.Charts;
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Data;
using System.Windows.Xps.Packaging;
using System.Printing;
using JalvaRel.Reporting;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Windows.Controls;
using JalvaRel.IO;
using Privilix.Portable.DataModel;
using JalvaRel.Data.Processing;
using netExtensionLib.net4.Wpf;
using netExtensionLib.Xml;
using System.Windows.Media;
using System.Windows.Input;
using Privilix.Portable.Properties;
using JalvaRel.Data;
using Privilix.Portable.Calibration;

namespace Privilix.Portable
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the measure under the finger when a touch ends. It relies on _treeDownPoint having
        /// been stored by deviceTree_TouchDown for the same gesture. Every exception, including one
        /// from a hit test that finds nothing, is swallowed silently.
        /// </summary>
        private async void deviceTree_TouchUp(object sender, TouchEventArgs e)
        {
            try
            {
                var point = e.GetTouchPoint(this.deviceTree);

                // GetDistanceTo is measured from the stored touch-down point. A release whose
                // result is below 20 (for example 15) returns with no action. A result of 20 or
                // more (for example 25) goes on to the hit test.
                if (MainWindow.GetDistanceTo(point.Position, _treeDownPoint) < 20)
                {
                    return;
                }

                // The hit element is walked up to its enclosing TreeViewItem. Only items whose Tag
                // is a MeasureInfo lead to a measure being shown.
                var item = VisualTreeHelper.HitTest(deviceTree, point.Position)
                    .VisualHit.FindVisualParent<TreeViewItem>();

                if (item == null)
                {
                    return;
                }
                var myNewMeasure = item.Tag as MeasureInfo;

                if (myNewMeasure == null)
                {
                    return;
                }

                // If the measure is the same object switchControl.Last already holds, nothing is
                // reloaded.
                if (myNewMeasure == switchControl.Last)
                {
                    return;
                }
                await ShowMeasureAsync(myNewMeasure);
                // The event is marked handled only after ShowMeasureAsync completes without
                // throwing.
                e.Handled = true;
            }
            catch
            {
            }
        }

        private void deviceTree_TouchDown(object sender, TouchEventArgs e)
        {
            try
            {
                // The position is relative to deviceTree, which is the same reference used by
                // deviceTree_TouchUp, so the two points can be compared directly.
                _treeDownPoint = e.GetTouchPoint(this.deviceTree).Position;
            }
            catch
            {
            }
        }

        #region FolderFunctions

        /// <summary>
        /// Сбросить сортировку папки
        /// </summary>
        private void sortByName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = ((FrameworkElement)sender).Tag as DeviceFolder;
                // A non-folder Tag or a folder with no children returns without touching its sort
                // state.
                if (folder == null || folder.Children.Count == 0)
                {
                    return;
                }

                folder.DropSorting();
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Сортировать измерения внутри папки по времени
        /// </summary>
        private void sortByDay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = ((FrameworkElement)sender).Tag as DeviceFolder;
                // The guard is the same as in sortByName_Click: an empty folder is never sorted.
                if (folder == null || folder.Children.Count == 0)
                {
                    return;
                }

                folder.SortInternals();
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Подсветка папки
        /// </summary>
        private void highlightFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = ((FrameworkElement)sender).Tag as DeviceFolder;
                if (folder == null)
                {
                    return;
                }

                this.HighlightFolder(folder);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Подсветка измерения
        /// </summary>
        private void highlightMeasure_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var measure = ((FrameworkElement)sender).Tag as MeasureInfo;
                if (measure == null)
                {
                    return;
                }

                this.HighlightMeasure(measure);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Показать окно подсветки измерения
        /// </summary>
        private void HighlightMeasure(MeasureInfo measure)
        {
            MeasureInfo[] selectedMeasures;
            if (measure.IsAdded)
            {
                // An added measure brings in every measure of the same parent folder that also has
                // IsAdded set. For example, if 3 of 5 measures in a folder are added, all 3 are
                // passed to the dialog together.
                selectedMeasures = measure.Parent.Measures.Where(m => m.IsAdded).ToArray();
            }
            else
            {
                // A measure that is not added is highlighted on its own.
                selectedMeasures = new[] { measure };
            }

            // A null folder argument tells the dialog to work on the measure array.
            // HighlightFolder passes the opposite combination.
            var window = new HighLightWindow(null, selectedMeasures);
            window.Owner = this;
            // ResetHighLight runs only when the dialog returns true. Closing it any other way
            // leaves existing highlights unchanged.
            if (window.ShowDialog() == true)
            {
                this.ResetHighLight();
            }
        }

        /// <summary>
        /// Показать окно подсветки папки
        /// </summary>
        private void HighlightFolder(DeviceFolder folder)
        {
            var window = new HighLightWindow(folder, null);
            window.Owner = this;
            if (window.ShowDialog() == true)
            {
                this.ResetHighLight();
            }
        }

        /// <summary>
        /// Сбросить подсветку
        /// </summary>
        private void ResetHighLight()
        {
            // Two passes over every folder of every device in _devices. This one nulls the folder
            // highlights, and the next pass nulls the highlight of each measure in those folders.
            // GetAllFolders is called again for the second pass.
            foreach (var item in _devices.Items.SelectMany(i => i.GetAllFolders()))
            {
                item.Highlight = null;
            }

            foreach (
                var item in
                    _devices.Items.SelectMany(i => i.GetAllFolders()).SelectMany(f => f.Measures))
            {
                item.Highlight = null;
            }
        }

        #endregion

        #region CalibrationMenu

        /// <summary>
        /// Проведение калибровки
        /// </summary>
        private void calibration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's Tag must be an IDeviceConnection. Any other Tag ends the handler
                // quietly.
                var connection = ((FrameworkElement)sender).Tag as IDeviceConnection;
                if (connection == null)
                {
                    return;
                }

                // A device type with no calibration module yields null, and no window opens.
                var calibration = CalibrationManager.GetCalibrationModule(connection.DeviceType);
                if (calibration == null)
                {
                    return;
                }

                // OneByOne mode gets the dedicated window. Every other mode value falls through to
                // the general CalibrationWindow. Both windows are modal and owned by the main
                // window.
                if (calibration.Settings.Mode == CalibrationMode.OneByOne)
                {
                    var window = new CalibrationWindowOneByOne(connection, calibration);
                    window.Owner = this;
                    window.ShowDialog();
                }
                else
                {
                    var window = new CalibrationWindow(connection, calibration);
                    window.Owner = this;
                    window.ShowDialog();
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region FolderSorting

        /// <summary>
        /// Ctrl+Up and Ctrl+Down move the selected folder's sort position. Up passes true to
        /// SetSortOrder and Down passes false. Arrow keys without Ctrl, or with a measure selected,
        /// are left unhandled so the tree's normal navigation still works.
        /// </summary>
        private void deviceTree_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                var key = e.Key;
                switch (key)
                {
                    case System.Windows.Input.Key.Up:
                        {
                            var selectedFolder = deviceTree.SelectedItem as DeviceFolder;
                            if (selectedFolder != null)
                            {
                                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                                {
                                    try
                                    {
                                        // _canHandleTreeSelectedEvent is lowered only for the
                                        // duration of SetSortOrder. The finally block restores it
                                        // even when reordering throws, so the flag cannot stay
                                        // false.
                                        _canHandleTreeSelectedEvent = false;
                                        this.SetSortOrder(selectedFolder, true);
                                    }
                                    finally
                                    {
                                        _canHandleTreeSelectedEvent = true;
                                    }

                                    e.Handled = true;
                                    // Focus is queued at ApplicationIdle, so it runs after the
                                    // dispatcher has processed the higher-priority work queued by
                                    // the reorder. The tree then regains keyboard focus for
                                    // repeated Ctrl+arrow presses.
                                    this.Dispatcher.BeginInvoke(new Action(this.FocusTree), DispatcherPriority.ApplicationIdle);
                                }
                            }
                        }
                        break;
                    case System.Windows.Input.Key.Down:
                        {
                            var selectedFolder = deviceTree.SelectedItem as DeviceFolder;
                            if (selectedFolder != null)
                            {
                                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                                {
                                    try
                                    {
                                        // Mirrors the Up branch, with false as the direction
                                        // argument.
                                        _canHandleTreeSelectedEvent = false;
                                        this.SetSortOrder(selectedFolder, false);
                                    }
                                    finally
                                    {
                                        _canHandleTreeSelectedEvent = true;
                                    }

                                    e.Handled = true;
                                    this.Dispatcher.BeginInvoke(new Action(this.FocusTree), DispatcherPriority.ApplicationIdle);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FocusTree()
        {
            try
            {
                // Any exception from focusing is swallowed, because this runs later from the
                // dispatcher queue with no caller to report to.
                deviceTree.Focus();
            }
            catch
            {
            }
        }
        #endregion

        #region Device

        /// <summary>
        /// Синхронизовать папки с устройством
        /// </summary>
        private void syncFolders_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var connection = ((FrameworkElement)sender).Tag as IDeviceConnection;
                if (connection == null)
                {
                    return;
                }

                // Sync is offered only when the device type's plugin implements IDeviceManager and
                // reports SyncFolders support. Otherwise the click does nothing.
                var manager = DeviceBrowserManager.GetPlugin(connection.DeviceType) as IDeviceManager;
                if (manager == null)
                {
                    return;
                }

                if (!manager.SupportsDeviceManagerFunction(DeviceManagerFunction.SyncFolders))
                {
                    return;
                }

                var message = Properties.Resources.SyncFolderStructureQuestion;
                // The default button is No. Cancel aborts. Yes and No both start the sync, and the
                // answer becomes the bool passed to SyncFolderStructure: true for Yes, false for
                // No.
                var result = MessageBox.Show(message, this.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }

                // The connection and the answer travel as one Tuple state object, because
                // StartNew's state overload takes a single Object. The busy indicator is set right
                // after the task is queued, and SyncFoldersAsync clears it.
                Task.Factory.StartNew(this.SyncFoldersAsync, new Tuple<IDeviceConnection, bool>(connection, result == MessageBoxResult.Yes));
                simpleIndicator.IsBusy = true;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task. Every UI update goes through Dispatcher.BeginInvoke because
        /// this thread cannot touch WPF controls.
        /// </summary>
        private void SyncFoldersAsync(Object state)
        {
            try
            {
                var parameters = state as Tuple<IDeviceConnection, bool>;
                if (parameters == null)
                {
                    return;
                }

                // The plugin lookup and the SyncFolders capability check are repeated because only
                // the connection and the answer arrive in the state object.
                var manager = DeviceBrowserManager.GetPlugin(parameters.Item1.DeviceType) as IDeviceManager;
                if (manager == null)
                {
                    return;
                }

                if (!manager.SupportsDeviceManagerFunction(DeviceManagerFunction.SyncFolders))
                {
                    return;
                }

                // The window's Dispatcher is handed to the manager along with the connection and
                // the Yes/No answer.
                manager.SyncFolderStructure(parameters.Item1, parameters.Item2, this.Dispatcher);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var message = Properties.Resources.Done;
                    MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }));
            }
            catch (Exception error)
            {
                // The exception is passed as the delegate argument, so the UI thread shows the
                // message of the exception caught here.
                this.Dispatcher.BeginInvoke(new Action<Exception>((Exception e) =>
                {
                    MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }), error);
            }
            finally
            {
                // This also runs after the early returns above, so the busy indicator is cleared
                // on every path out of the method.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    simpleIndicator.IsBusy = false;
                }));
            }
        }

        #endregion

        private async void switchControl_ChannelsSelected(object sender, ChannelSelectionEventArgs e)
        {
            try
            {
                // When the TrendVisible setting is off, channel selection changes are ignored here
                // and the trend is not updated.
                if (Settings.Default.TrendVisible)
                {
                    await this.trend.SetSelectedChannels(e.EnabledChannels);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Parse config

        private void parseConfig_measure_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var measure = ((FrameworkElement)sender).Tag as MeasureInfo;
                if (measure == null)
                {
                    return;
                }

                // The parser is chosen from the plugin of the measure's parent folder's device. A
                // plugin that does not implement IConfigParser ends the handler quietly.
                var parser = DeviceBrowserManager.GetPlugin(measure.Parent.ParentDevice.Type) as IConfigParser;
                if (parser == null)
                {
                    return;
                }

                var message = Properties.Resources.AreYouSure;
                // OK/Cancel confirmation. Only Cancel stops the parse. Closing the box by other
                // means returns Cancel for an OKCancel box.
                var result = MessageBox.Show(message, this.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }

                // The folder and the measure are both passed, with no measurement data.
                // CloseContent runs only after the parse returns, so a parse that throws skips it
                // and goes to the error box.
                parser.ParseConfig(measure.Parent, measure, null);
                this.CloseContent();
                message = Properties.Resources.Done;
                MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void parseConfig_folder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = ((FrameworkElement)sender).Tag as DeviceFolder;
                if (folder == null)
                {
                    return;
                }

                var parser = DeviceBrowserManager.GetPlugin(folder.ParentDevice.Type) as IConfigParser;
                if (parser == null)
                {
                    return;
                }

                var message = Properties.Resources.ParseConfigQuestion;
                // Three choices. Yes takes the configuration from ConfigWindow, No uses the
                // folder's last stored configuration, and Cancel aborts.
                var result = MessageBox.Show(message, this.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (result == MessageBoxResult.Yes)
                {
                    var window = new ConfigWindow(folder, null);
                    // LoadNotShow is set on the window before ShowDialog. The result is read back
                    // from window.Config after the dialog closes.
                    window.LoadNotShow = true;
                    window.Owner = this;
                    window.ShowDialog();
                    if (window.Config != null)
                    {
                        var complexMeasureData = new DeviceMeasurement();
                        // The configuration is wrapped in a new DeviceMeasurement holding one
                        // block whose Type is Int32.MaxValue. That measurement is the third
                        // argument to ParseConfig, in place of a measure.
                        complexMeasureData.Blocks.Add(new DeviceMeasurement.Block { Type = Int32.MaxValue, Data = window.Config });

                        parser.ParseConfig(folder, null, complexMeasureData);
                    }
                    else
                    {
                        // A null Config ends the handler without parsing, closing content or
                        // showing Done.
                        return;
                    }
                }
                else
                {
                    // GetLastConfig is called with true. A null result returns silently, with no
                    // message.
                    var configInfo = folder.GetLastConfig(true);
                    if (configInfo == null)
                    {
                        return;
                    }

                    parser.ParseConfig(folder, configInfo, null);
                }

                // Both the Yes and No paths reach this point only after a successful parse.
                this.CloseContent();
                message = Properties.Resources.Done;
                MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region LoadLog

        private void loadLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The nested checks need a FrameworkElement sender, an IDeviceConnection Tag and
                // an IDeviceLogLoader plugin. Missing any one of them does nothing.
                var menu = sender as FrameworkElement;
                if (menu != null)
                {
                    var connection = menu.Tag as IDeviceConnection;
                    if (connection != null)
                    {
                        var loader = DeviceBrowserManager.GetPlugin(connection.DeviceType) as IDeviceLogLoader;
                        if (loader != null)
                        {
                            // The busy indicator is raised before the task starts. LoadLogAsync
                            // lowers it in its finally block.
                            simpleIndicator.IsBusy = true;
                            Task.Factory.StartNew(this.LoadLogAsync, new Tuple<IDeviceLogLoader, IDeviceConnection>(loader, connection));
                        }
                    }
                }

            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task. It checks the device, loads the log text and hands the text
        /// to SyncLogs on the UI thread.
        /// </summary>
        private void LoadLogAsync(Object state)
        {
            try
            {
                var parameters = state as Tuple<IDeviceLogLoader, IDeviceConnection>;
                if (parameters != null)
                {
                    // A device type that SettingsManager rejects shows a warning.
                    // Dispatcher.Invoke is synchronous, so this task waits until the warning is
                    // dismissed before returning.
                    if (!SettingsManager.CanHandleDeviceType(parameters.Item2))
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Properties.Resources.WrongDevice, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        });
                        return;
                    }

                    var text = parameters.Item1.LoadTextLogs(parameters.Item2);
                    // Null or empty log text ends the task with no dialog and no message. Only the
                    // busy indicator is cleared.
                    if (String.IsNullOrEmpty(text))
                    {
                        return;
                    }

                    // Saving needs a SaveFileDialog, which must be shown on the UI thread, so the
                    // text is queued to SyncLogs there.
                    this.Dispatcher.BeginInvoke(new Action<String>(SyncLogs), text);
                }

            }
            catch (Exception error)
            {
                this.Dispatcher.BeginInvoke(new Action<Exception>((Exception e) =>
                {
                    MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), error);
            }
            finally
            {
                // Runs on every exit, including the wrong-device and empty-text returns.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    simpleIndicator.IsBusy = false;
                }));
            }
        }

        private void SyncLogs(String text)
        {
            try
            {
                // The dialog offers only .txt files, and .txt is added when the user types a name
                // without an extension.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = ".txt",
                    Filter = "TXT (.txt)|*.txt"
                };

                if (dialog.ShowDialog() == true)
                {
                    // File.WriteAllText replaces any existing file of that name. Cancelling the
                    // dialog writes nothing.
                    File.WriteAllText(dialog.FileName, text);
                }

            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region OnlineMenu

        private async Task SaveLocationSettings(PDSensorPack pack, string folderPath)
        {
            try
            {
                // The settings file always has the same fixed name inside the given folder, so
                // each save replaces the previous one.
                var savePath = Path.Combine(folderPath, "3d-location-settings.3dls");
                // Serialization runs on the thread pool. Any failure is swallowed, so the caller
                // gets no error signal.
                await Task.Run(() => pack.FileSerializeAs(savePath));
            }
            catch
            { }
            
        }

        /// <summary>
        /// Запуск онлайн 3D локации
        /// </summary>
        private async void locationOnline3d_Click(object sender, RoutedEventArgs e)
        {
            
            try
            {
                var menu = sender as FrameworkElement;

                if (menu == null)
                    return;

                // Here the Tag is a DeviceFolder, not an IDeviceConnection. The folder's full path
                // decides where the sensor pack is loaded from and saved to.
                var connection = menu.Tag as DeviceFolder;
                if (connection == null)
                {
                    return;
                }

                // The busy indicator stays on while the pack loads and during the whole modal 3D
                // window, and the finally block lowers it once the window closes or an error
                // occurs.
                simpleIndicator.IsBusy = true;
                var filePath = Path.Combine(connection.GetFullPath(), "3d-location-settings.3dls");
                var pack = await TOA3DWindow.LoadSensorPack(filePath);
                // The save callback calls SaveLocationSettings with the same folder path, so edits
                // go back to the file the pack was loaded from.
                var window = new TOA3DWindow(null, pack,
                    (s) => SaveLocationSettings(s, connection.GetFullPath()),new BaseLocationDataProvider(connection));
                window.Owner = this;
                window.ShowDialog();
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                simpleIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Запуск функции OnlineTest          
        /// </summary>
        private void onlineTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var connection = ((FrameworkElement)sender).Tag as IDeviceConnection;

                if (connection != null)
                {
                    // The device's plugin decides the window. Support for the VLFPDOnline action
                    // opens VLFWindow, and anything else opens OnlineTestWindow.
                    var manager = DeviceBrowserManager.GetPlugin(connection.DeviceType);
                    if (manager.SupportsAction(DeviceAction.VLFPDOnline))
                    {
                        // IsOnlineWindowOpened is true only while the modal window is open. The
                        // finally block clears it on every path, including when the Tag is not a
                        // connection.
                        IsOnlineWindowOpened = true;
                        var window = new VLFWindow(connection,null);
                        window.Owner = this;
                        window.ShowDialog();
                    }
                    else
                    {
                        IsOnlineWindowOpened = true;
                        var window = new OnlineTestWindow(connection, null);
                        window.Owner = this;
                        window.ShowDialog();
                    }
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsOnlineWindowOpened = false;
            }
        }

        /// <summary>
        /// Ручной запуск локации по файлу
        /// </summary>
        private void manual3dLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Model (*.xml,*.3dts)|*.xml;*.3dts",
                };

                if (dialog.ShowDialog() == true)
                {
                    var window = new TR60WindowManual(dialog.FileName);
                    window.Owner = this;
                    window.ShowDialog();
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void vlfPd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var connection = ((FrameworkElement)sender).Tag as IDeviceConnection;

                if (connection != null)
                {
                    IsOnlineWindowOpened = true;
                    // Opens VLFWindow directly, without the SupportsAction check that
                    // onlineTest_Click performs.
                    var window = new VLFWindow(connection,null);
                    window.Owner = this;
                    window.ShowDialog();
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared in finally, as in onlineTest_Click, so the flag is reset after the
                // window closes or if opening it throws.
                IsOnlineWindowOpened = false;
            }
        }

        #endregion
    }
}
