/*
 * Handles the main window's device tree commands: keyboard shortcuts, in-place folder renaming,
 * folder join and split, device clear and config save, database import and export, routes, PD
 * location and plugin tools. Most handlers read their target from the sender's Tag or from
 * deviceTree.SelectedItem, act on it, and report any exception in a message box titled with the
 * window title. Renaming keeps shared state in _nameBeforeRename across StartEditingFolder,
 * EndEditing and RestoreName. Joining keeps _joinFolder0 and _joinFolder1 across two separate
 * calls. Slow device or update work runs on pool threads, and UI changes are posted back through
 * the Dispatcher.
 */
using CustomControls;
using Privilix.Portable.CustomTools;
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins;
using Privilix.Portable.Properties;
using Microsoft.Win32;
using Modbus.Device;
using netExtensionLib.Collections;
using netExtensionLib.net4;
using netExtensionLib.net4.Wpf;
using OxyPlot.Axes;
using OxyPlot.Series;
using PrpsDX;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Serialization;
using JalvaRel.IO;
using JalvaRel.IO.JS;
using JalvaRel.Server.Diagnostic.Tools;
using System.Media;
using JalvaRel.Data;
using TR60;
using System.Management;
using DRUsbNet;
using Microsoft.Win32.SafeHandles;
using MySql.Data.MySqlClient;
using netExtensionLib.Xml;
using System.Windows.Shell;
using System.Data;
using System.Windows.Markup;
using netExtensionLib;
using System.Windows.Resources;

namespace Privilix.Portable
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Central keyboard dispatcher for the window; async void because Enter and Delete await
        /// measure work, and every exception from any branch ends in one error box rather than
        /// escaping the event.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Escape:
                        {
                            // Escape cancels the current edit and any pending copy or cut.
                            // Renaming is rolled back only when a rename is in progress and a
                            // start path was recorded.
                            DeviceFolder deviceFolder = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder != null && deviceFolder.IsEditing && !string.IsNullOrEmpty(_nameBeforeRename))
                            {
                                // _nameBeforeRename holds the full folder path, so
                                // DirectoryInfo.Name gives its last segment; for example
                                // "C:\Data\DevA\Site1" gives "Site1".
                                DirectoryInfo directoryInfo = new DirectoryInfo(_nameBeforeRename);
                                deviceFolder.Name = directoryInfo.Name;
                                // Called after the old name is put back, so committing the edit
                                // renames the folder to its original name.
                                EndEditingFolder();
                            }
                            // Undo the dimmed look given to a cut folder and drop it, so a later
                            // paste has nothing to move.
                            if (_cutFolder != null)
                            {
                                _cutFolder.Opacity = 1f;
                                _cutFolder = null;
                            }
                            _copyFolder = null;
                            break;
                        }
                    case Key.Enter:
                        {
                            // Enter opens the selected measure; on anything else it commits any
                            // folder that is being renamed.
                            if (deviceTree.SelectedItem is MeasureInfo i)
                            {
                                await ShowMeasureAsync(i, false, true, false, null, false);
                            }
                            else
                            {
                                EndEditingFolder();
                            }
                            break;
                        }
                    case Key.Delete:
                        // Only one of these casts can succeed for a given selection, so one of the
                        // two calls always gets null.
                        DeleteFolder(deviceTree.SelectedItem as DeviceFolder);
                        await DeleteMeasure(deviceTree.SelectedItem as MeasureInfo);
                        break;
                    case Key.F1:
                        MenuItemAbout_Click(null, null);
                        break;
                    // F3 opens folder setup, F4 highlights the selected folder or measure, and F5
                    // sets a folder id; each does nothing when the selection has another type.
                    case Key.F3:
                        {
                            DeviceFolder deviceFolder2 = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder2 != null)
                            {
                                SetupFolder(deviceFolder2, false);
                            }
                            break;
                        }
                    case Key.F4:
                        {
                            DeviceFolder deviceFolder3 = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder3 != null)
                            {
                                HighlightFolder(deviceFolder3);
                            }
                            else
                            {
                                MeasureInfo measureInfo = deviceTree.SelectedItem as MeasureInfo;
                                if (measureInfo != null)
                                {
                                    HighlightMeasure(measureInfo);
                                }
                            }
                            break;
                        }
                    case Key.F5:
                        {
                            DeviceFolder deviceFolder5 = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder5 != null)
                            {
                                SetFolderId(deviceFolder5);
                            }
                            break;
                        }
                    case Key.Space:
                        // Opens the console only with the left Shift and left Ctrl keys; the
                        // right-hand modifiers do not count here.
                        if (Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftCtrl))
                        {
                            ShowConsole(deviceTree.SelectedItem as IDeviceConnection);
                        }
                        break;
                    case Key.C:
                        {
                            // Plain C without Ctrl is ignored, so typing in a rename box does not
                            // copy.
                            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                            {
                                break;
                            }
                            DeviceFolder deviceFolder6 = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder6 != null)
                            {
                                // A folder is both marked for an internal paste and placed on the
                                // clipboard as its full path.
                                Copy(deviceFolder6);
                                string str = deviceFolder6.GetFullPath();
                                await ClipboardSet(new string[1] { str });
                            }
                            else
                            {
                                MeasureInfo measureInfo2 = deviceTree.SelectedItem as MeasureInfo;
                                if (measureInfo2 != null)
                                {
                                    // A measure is copied as file names: the items added to
                                    // switchControl plus the selected one, with duplicates
                                    // removed; for example, added {A, B} with B selected gives the
                                    // names of A and B.
                                    string[] array = switchControl.AddedItems.Union(new MeasureInfo[1] { measureInfo2 }).Select((MeasureInfo i) => i.FileName).Distinct().ToArray();
                                    if (array.Length != 0)
                                    {
                                        await ClipboardSet(array);
                                    }
                                }
                            }
                            break;
                        }
                    case Key.V:
                        {
                            DeviceFolder deviceFolder4 = deviceTree.SelectedItem as DeviceFolder;
                            // Ctrl+V pastes into the selected folder and Ctrl+X marks it for
                            // cutting; both require a folder to be selected and either Ctrl key to
                            // be held.
                            if (deviceFolder4 != null && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                            {
                                Paste(deviceFolder4);
                            }
                            break;
                        }
                    case Key.X:
                        {
                            DeviceFolder deviceFolder7 = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder7 != null && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                            {
                                Cut(deviceFolder7);
                            }
                            break;
                        }
                    case Key.D:
                    case Key.F:
                        if (Keyboard.IsKeyDown(Key.F) && Keyboard.IsKeyDown(Key.D) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                        {
                            BaseParamFeedbackPDAdd.FakeData = !BaseParamFeedbackPDAdd.FakeData;
                            MessageBox.Show($"Locked: {BaseParamFeedbackPDAdd.FakeData}", Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        break;
                    case Key.J:
                        {
                            DeviceFolder deviceFolder8 = deviceTree.SelectedItem as DeviceFolder;
                            if (deviceFolder8 == null)
                            {
                                break;
                            }
                            // Ctrl+Alt+J removes a folder join, while Ctrl+J without Alt adds the
                            // folder to a pending join; J without Ctrl does nothing.
                            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)))
                            {
                                UnjoinFolder(deviceFolder8);
                            }
                            else if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && !Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt))
                            {
                                JoinFolder(deviceFolder8);
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Builds the tree first, then checks for updates on a pool thread so window start-up does
        /// not wait for the check.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ResetDeviceTree();
            Task.Factory.StartNew(CheckForUpdates);
        }

        /// <summary>
        /// Runs off the UI thread. When the check finds a newer version, the label is updated
        /// through the Dispatcher. All errors are swallowed, so a failed check never shows anything
        /// to the user.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                string latestVersion;
                if (UpdateWindow.Check(out latestVersion))
                {
                    // The version string is passed as the delegate argument so the UI thread
                    // receives the value read on this thread.
                    base.Dispatcher.BeginInvoke(delegate (string v)
                    {
                        try
                        {
                            updateLabel.Content = string.Format("{0} ({1})", Properties.Resources.Update_NewVersion, v);
                            updateLabel.Visibility = Visibility.Visible;
                        }
                        catch
                        {
                        }
                    }, latestVersion);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Commits one in-place rename. The editing flag is cleared before Rename is called with
        /// the full path recorded when editing began, and the parent list is refreshed afterwards
        /// so the new name is sorted into place.
        /// </summary>
        private void EndEditing(DeviceFolder folder)
        {
            if (folder != null)
            {
                try
                {
                    folder.IsEditing = false;
                    folder.Rename(_nameBeforeRename);
                    // Queued rather than called directly, so the re-sort runs after this handler
                    // and its binding updates have finished.
                    base.Dispatcher.BeginInvoke(new Action<DeviceFolder>(ResetParentChildren), folder);
                }
                catch (Exception ex)
                {
                    // If the rename fails, the displayed name goes back to the last segment of the
                    // original path before the error is shown.
                    RestoreName(folder);
                    MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Nested folders refresh through their parent's AllChildren; a top-level folder has no
        /// parent folder, so the device's Children list is sorted instead. Errors are ignored
        /// because this is only display work.
        /// </summary>
        private static void ResetParentChildren(DeviceFolder folder)
        {
            try
            {
                if (folder.ParentFolder != null)
                {
                    folder.ParentFolder.AllChildren.Reset();
                }
                else
                {
                    CollectionExtension.SortCollection(folder.ParentDevice.Children);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Commits every folder across all devices that is being edited. Lost focus, a mouse click
        /// on the tree, Enter, and starting another edit all lead here.
        /// </summary>
        private void EndEditingFolder()
        {
            try
            {
                // ToArray runs the query before any folder's IsEditing is cleared, so the loop
                // does not change the sequence it is walking.
                DeviceFolder[] array = (from f in _devices.Items.SelectMany((PortableDevice g) => g.GetAllFolders())
                                        where f.IsEditing
                                        select f).ToArray();
                foreach (DeviceFolder folder in array)
                {
                    EndEditing(folder);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enter in a name box commits only the folder bound to that box through its Tag, not every
        /// folder being edited.
        /// </summary>
        private void groupNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                EndEditing((sender as FrameworkElement).Tag as DeviceFolder);
            }
        }

        private void groupNameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            EndEditingFolder();
        }

        private void deviceTree_MouseDown(object sender, MouseButtonEventArgs e)
        {
            EndEditingFolder();
        }

        /// <summary>
        /// The command parameter wins; when it is not a folder, the tree selection is used, and
        /// nothing happens when neither is a folder.
        /// </summary>
        private void RenameCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                DeviceFolder deviceFolder = e.Parameter as DeviceFolder;
                if (deviceFolder == null)
                {
                    deviceFolder = (deviceTree.SelectedItem as DeviceFolder);
                }
                if (deviceFolder != null)
                {
                    StartEditingFolder(deviceFolder);
                }
            }
            catch
            {
            }
        }

        private void renameFolder_Click(object sender, RoutedEventArgs e)
        {
            StartEditingFolder((sender as FrameworkElement).Tag as DeviceFolder);
        }

        /// <summary>
        /// Puts back only the last path segment of _nameBeforeRename; errors such as an empty or
        /// invalid path are ignored and leave the name unchanged.
        /// </summary>
        private void RestoreName(DeviceFolder folder)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(_nameBeforeRename);
                folder.Name = directoryInfo.Name;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enters in-place rename for one folder. Other edits are committed first so only one
        /// folder is in edit at a time, and the current full path is recorded for rollback or
        /// rename.
        /// </summary>
        private void StartEditingFolder(DeviceFolder folder)
        {
            try
            {
                EndEditingFolder();
                if (folder != null)
                {
                    _nameBeforeRename = folder.GetFullPath();
                    // EndEditingFolder has just cleared the flag on every folder it found in edit,
                    // so this toggle normally turns editing on for this folder.
                    folder.IsEditing = !folder.IsEditing;
                    // Finds the tree item generated for this folder and then the TextBox in its
                    // template; the flow stops quietly when either one is not found.
                    TreeViewItem childByContent = TreeViewExtender.GetChildByContent<TreeViewItem>(deviceTree, folder);
                    if (!(childByContent == null))
                    {
                        TextBox box = childByContent.FindVisualChild<TextBox>();
                        if (!(box == null))
                        {
                            // Posted to the Dispatcher so selection and focus are set after the
                            // editing template has taken effect; the whole current name is
                            // selected so typing replaces it.
                            base.Dispatcher.BeginInvoke(delegate (TextBox control)
                            {
                                try
                                {
                                    control.SelectionStart = 0;
                                    control.SelectionLength = box.Text.Length;
                                    control.Focus();
                                }
                                catch
                                {
                                }
                            }, box);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Asks for confirmation, then sends the clear command on a pool thread while the window is
        /// disabled. The finally block re-enables the window even when the user answers No or the
        /// send fails.
        /// </summary>
        private async void clearDevice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object tag = (sender as FrameworkElement).Tag;
                if (tag is IDeviceConnection device && MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    IsEnabled = false;
                    await Task.Run(delegate
                    {
                        ClearAsync(device);
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens a Modbus master from the device connection, sends the ASCII text "CLEAR;" with the
        /// user string function to the device's Modbus address, and disposes the master afterwards.
        /// Runs synchronously despite its name.
        /// </summary>
        private void ClearAsync(IDeviceConnection device)
        {
            using (ModbusMaster modbusMaster = device.ValdConnection.CreateModbusMaster())
            {
        modbusMaster.UserStrFunctionCode(device.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes("CLEAR;"));
            }
        }

        private void saveDeviceConfig_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag is passed as the task state, so the work runs on a pool thread and
            // needs no closure.
            Task.Factory.StartNew(SaveConfigAsync, (sender as FrameworkElement).Tag);
        }

        /// <summary>
        /// Acts only when the state is a DeviceFolder; any other Tag is ignored. It reads the
        /// folder's configuration and reports completion or the error in a message box.
        /// </summary>
        private void SaveConfigAsync(object state)
        {
            try
            {
                if (state is DeviceFolder deviceFolder)
                {
                    deviceFolder.ReadConfig();
                    MessageBox.Show(Properties.Resources.Done, Properties.Resources.Done, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void collapseAll_Click(object sender, RoutedEventArgs e)
        {
            CollapseAll();
        }

        /// <summary>
        /// Collapses every expanded folder first and then every device, so the whole tree closes
        /// rather than only the top level.
        /// </summary>
        private void CollapseAll()
        {
            try
            {
                DeviceFolder[] array = _devices.Items.SelectMany((PortableDevice d) => d.GetAllFolders()).Where((DeviceFolder f) => f.IsExpanded).ToArray();
                foreach (DeviceFolder deviceFolder in array)
                {
                    deviceFolder.IsExpanded = false;
                }
                foreach (PortableDevice item in _devices.Items)
                {
                    item.IsExpanded = false;
                }
            }
            catch (Exception ex2)
            {
                MessageBox.Show(ex2.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void openDrms_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only .drms files are offered. The chosen file is deserialized as SaveData, and
                // PD settings are configured before the viewer window opens.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.DefaultExt = ".drms";
                openFileDialog.Filter = "Drms (.drms)|*.drms";
                OpenFileDialog openFileDialog2 = openFileDialog;
                if (openFileDialog2.ShowDialog().GetValueOrDefault())
                {
                    SaveData saveData = openFileDialog2.FileName.FileDeserializeAs<SaveData>();
                    PdSettingsManager.Configure();
                    new SaveDataWindow(saveData).ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void refreshAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The expansion state is saved before the tree is rebuilt, and the open content is
                // then closed.
                TreeExpandFactory.Save(_devices, null);
                ResetDeviceTree();
                CloseContent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void importFromPrivilix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The database dialog comes first; the accepted connection string is saved to user
                // settings before the import window uses it, so it is kept even if the import is
                // cancelled.
                ConnectionDatabase connectionDatabase = new ConnectionDatabase();
                connectionDatabase.Owner = this;
                connectionDatabase.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ConnectionDatabase connectionDatabase2 = connectionDatabase;
                if (connectionDatabase2.ShowDialog().GetValueOrDefault())
                {
                    Settings.Default.MySqlConnection = connectionDatabase2.ConnectionString;
                    Settings.Default.Save();
                    // The Tag of the clicked element, a device or a folder, tells the import
                    // window where to import. The tree and trend are refreshed only when the
                    // import dialog returns true.
                    PrivilixImportWindow privilixImportWindow = new PrivilixImportWindow(connectionDatabase2.ConnectionString, (sender as FrameworkElement).Tag);
                    privilixImportWindow.Owner = this;
                    PrivilixImportWindow privilixImportWindow2 = privilixImportWindow;
                    if (privilixImportWindow2.ShowDialog().GetValueOrDefault())
                    {
                        ResetDeviceTree();
                        ShowTrend(null, null, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void exportToPrivilix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The connection string is handled the same way as for import; the export window
                // gets the folder from the Tag, which may be null if the Tag has another type.
                DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
                ConnectionDatabase connectionDatabase = new ConnectionDatabase();
                connectionDatabase.Owner = this;
                connectionDatabase.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ConnectionDatabase connectionDatabase2 = connectionDatabase;
                if (connectionDatabase2.ShowDialog().GetValueOrDefault())
                {
                    Settings.Default.MySqlConnection = connectionDatabase2.ConnectionString;
                    Settings.Default.Save();
                    PrivilixExportWindow privilixExportWindow = new PrivilixExportWindow(connectionDatabase2.ConnectionString, folder);
                    privilixExportWindow.Owner = this;
                    privilixExportWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                    MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Shared by the day, week and month split menu items. A null folder or a No answer does
        /// nothing, and the folder itself divides its measures by the given mode.
        /// </summary>
        private void Split(SplitMode mode, DeviceFolder folder)
        {
            try
            {
                if (folder != null && MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    folder.Split(mode);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void splitDay_Click(object sender, RoutedEventArgs e)
        {
            Split(SplitMode.Day, (sender as FrameworkElement).Tag as DeviceFolder);
        }

        private void splitWeek_Click(object sender, RoutedEventArgs e)
        {
            Split(SplitMode.Week, (sender as FrameworkElement).Tag as DeviceFolder);
        }

        private void splitMonth_Click(object sender, RoutedEventArgs e)
        {
            Split(SplitMode.Month, (sender as FrameworkElement).Tag as DeviceFolder);
        }

        /// <summary>
        /// Merges a folder's measures after confirmation; a Tag that is not a folder does nothing.
        /// </summary>
        private void joinMeasures_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceFolder deviceFolder = (sender as FrameworkElement).Tag as DeviceFolder;
                if (deviceFolder != null && MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    deviceFolder.Join();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void checkForUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateWindow updateWindow = new UpdateWindow();
                updateWindow.Owner = this;
                updateWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The Tag may be a device or a folder, and the cast that does not match leaves its
        /// variable null, so the route window receives one of the two.
        /// </summary>
        private void route_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object tag = (sender as FrameworkElement).Tag;
                PortableDevice device = tag as PortableDevice;
                DeviceFolder deviceFolder = tag as DeviceFolder;
                // Folders carrying a ROUTE or ROUTE POINT attribute are refused with a warning
                // before any window opens.
                if (deviceFolder != null && deviceFolder.Attributes != null && (deviceFolder.Attributes.ContainsKey("ROUTE") || deviceFolder.Attributes.ContainsKey("ROUTE POINT")))
                {
                    MessageBox.Show(Properties.Resources.Route_InternalRouteIssue, Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                RouteWindow window = new RouteWindow(device, deviceFolder);
                window.Owner = this;
                if (window.ShowDialog().GetValueOrDefault())
                {
                    // Only an accepted route dialog sets the synchronize flag and reloads the
                    // range.
                    _synchronizeFlag = true;
                    LoadRange(sender, _synchronizeFlag);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Opens the PD location window for one measure and passes all devices and switchControl's
        /// added measures with it; a null measure does nothing.
        /// </summary>
        public void StartPdLocation(MeasureInfo measure)
        {
            try
            {
                if (measure != null)
                {
                    PdLocationWindow pdLocationWindow = new PdLocationWindow(_devices, measure, switchControl.AddedItems);
                    pdLocationWindow.Owner = this;
                    pdLocationWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void pdLocation_Click(object sender, RoutedEventArgs e)
        {
            StartPdLocation((sender as FrameworkElement).Tag as MeasureInfo);
        }

        /// <summary>
        /// The switch control's request uses its Last measure as the location target.
        /// </summary>
        private void switchControl_LocationNeeded(object sender, EventArgs e)
        {
            StartPdLocation((sender as SwitchControl).Last);
        }

        /// <summary>
        /// Runs a plugin tool. The Tag pairs the tool with its target, and the target's
        /// DeviceTypeOwner decides which Execute method is called with a cast target. Other owner
        /// values and non-matching Tags do nothing.
        /// </summary>
        internal void ClickCustomTools(object sender, RoutedEventArgs e)
        {
            try
            {
                Tuple<ICustomTools, IDeviceType> tuple = (sender as FrameworkElement).Tag as Tuple<ICustomTools, IDeviceType>;
                if (tuple != null)
                {
                    CustomToolsExecutionContext context = new CustomToolsExecutionContext(this);
                    switch (tuple.Item2.DeviceTypeOwner)
                    {
                        case DeviceTypeOwner.PortableDevice:
                            tuple.Item1.ExecuteDevice(tuple.Item2 as PortableDevice, context);
                            break;
                        case DeviceTypeOwner.DeviceFolder:
                            tuple.Item1.ExecuteFolder(tuple.Item2 as DeviceFolder, context);
                            break;
                        case DeviceTypeOwner.MeasureInfo:
                            tuple.Item1.ExecuteMeasure(tuple.Item2 as MeasureInfo, context);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void folderJoinReset_Click(object sender, RoutedEventArgs e)
        {
            DeviceFolder folder = (sender as FrameworkElement).Tag as DeviceFolder;
            UnjoinFolder(folder);
        }

        /// <summary>
        /// Removes the FOLDERJOIN attribute and saves it, after a confirmation that stops only on
        /// No. Folders without that attribute are left alone without a prompt, and the switch
        /// control buttons are then refreshed.
        /// </summary>
        private void UnjoinFolder(DeviceFolder folder)
        {
            try
            {
                if (folder != null && folder.Attributes != null && folder.Attributes.ContainsKey("FOLDERJOIN") && MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.No)
                {
                    folder.Attributes.Remove("FOLDERJOIN");
                    folder.SaveAttributes();
                    switchControl.UpdateButtonsVisible();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// A null placement shows nothing. Closing and reopening forces the popup to show and call
        /// the placement callback again even if it is already open, and a sound draws attention to
        /// it.
        /// </summary>
        public void ShowInfoPopup(string text, FrameworkElement placement)
        {
            if (!(placement == null))
            {
                _popupPlacement = placement;
                infoPopup.CustomPopupPlacementCallback = GetPopupPlacement;
                infoPopupText.Text = text;
                infoPopup.IsOpen = false;
                infoPopup.IsOpen = true;
                SystemSounds.Exclamation.Play();
            }
        }

        /// <summary>
        /// Places the popup just above the target element. Its top-left corner is mapped into
        /// window coordinates and moved up by the popup's height, so a target at y=200 with a
        /// 40-high popup gives y=160.
        /// </summary>
        private CustomPopupPlacement[] GetPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            if (_popupPlacement == null)
            {
                return new CustomPopupPlacement[0];
            }
            Point point = _popupPlacement.TransformToAncestor(this).Transform(new Point(0.0, 0.0));
            point.Y -= popupSize.Height;
            return new CustomPopupPlacement[1]
            {
                new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal)
            };
        }

        private void folderJoin_Click(object sender, RoutedEventArgs e)
        {
            JoinFolder((sender as FrameworkElement).Tag as DeviceFolder);
        }

        /// <summary>
        /// Two-step join. The first folder is stored in _joinFolder0, and a popup asks for the
        /// second; picking the same folder again only shows the popup again. The next different
        /// folder becomes _joinFolder1, the join window opens, and both fields are cleared.
        /// </summary>
        private void JoinFolder(DeviceFolder folder)
        {
            try
            {
                if (folder == null)
                {
                    return;
                }
                if (_joinFolder0 == null || _joinFolder0 == folder)
                {
                    _joinFolder0 = folder;
                    TreeViewItem childByContent = TreeViewExtender.GetChildByContent<TreeViewItem>(deviceTree, _joinFolder0);
                    ShowInfoPopup(Properties.Resources.FolderJoinSelect, childByContent);
                    return;
                }
                if (_joinFolder1 == null)
                {
                    _joinFolder1 = folder;
                }
                if (_joinFolder0 != null && _joinFolder1 != null)
                {
                    if (_joinFolder0 != _joinFolder1)
                    {
                        new FolderJoinWindow(_joinFolder0, _joinFolder1)
                        {
                            Owner = this
                        }.ShowDialog();
                    }
                    // Clearing both fields ends the pending join, so the next call starts a new
                    // one; the switch control then updates its buttons for any changed join state.
                    _joinFolder0 = null;
                    _joinFolder1 = null;
                    switchControl.UpdateButtonsVisible();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
