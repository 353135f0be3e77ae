using Privilix.Portable.Calibration;
using Privilix.Portable.CustomTools;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Privilix.Portable
{
    /// <summary>
    /// The part of MainWindow that the other five parts call: the device tree
    /// load from the working directory, the plug-in load, the tree selection and ShowMeasureAsync that
    /// show a measurement in the content area, copy/cut/paste of folders, and the reading of the
    /// measurements of a range from the device.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The languages of the language menu (each restarts the program in that culture).
        /// </summary>
        private static readonly string[] languages = { "en", "ru", "zh", "zh-Hant" };

        /// <summary>
        /// Entry names and the archive description of a ZIP archive are written and read in UTF-8, so
        /// Cyrillic and Chinese folder names survive the round trip.
        /// </summary>
        private static readonly Encoding ARCHIVE_ENCODING = Encoding.UTF8;

        /// <summary>
        /// Set while an online or VLF window runs: the USB check and the battery poll then keep off the
        /// device.
        /// </summary>
        public bool IsOnlineWindowOpened { get; set; }

        /// <summary>
        /// One directory pair of MoveDirectory's walk.
        /// </summary>
        private sealed class Folders
        {
            public Folders(string source, string target)
            {
                Source = source;
                Target = target;
            }

            public string Source { get; private set; }

            public string Target { get; private set; }
        }

        /// <summary>
        /// Runs on a worker at start: the plug-in registries load once on first use, so touching them
        /// here loads the browsers, tools, calibration modules and converters of the program folder
        /// before the first click needs them.
        /// </summary>
        private void LoadPlugins()
        {
            try
            {
                DeviceBrowserManager.Items.Count();
                CustomToolsProcessor.Factory.Items.Count();
                CalibrationManager.Load();
                CustomConverteerPluginManager.Load();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a worker (ResetDeviceTree): builds the device tree from the working directory. The
        /// devices come from deviceinfo.xml beside the program, less the types switched off
        /// (disableddevices.txt); each reads its connection.xml and its folder tree from its directory
        /// below the working directory. The header cache and the folder joins follow the working
        /// directory. The finished list replaces the tree on the UI thread.
        /// </summary>
        private void LoadChildrenAsync()
        {
            try
            {
                var workingDirectory = Settings.Default.WorkingDirectory;
                Directory.CreateDirectory(workingDirectory);
                FileCacheManager.Factory.Directory = workingDirectory;
                FolderJoinManager.Rollback();
                var disabled = DeviceEnabledManager.GetDisabledDevices();
                var devices = InitDeviceList().Items.Where(d => !disabled.Contains(d.DeviceType)).ToArray();
                foreach (var device in devices)
                {
                    device.Dispatcher = Dispatcher;
                    device.CreateChildren();
                }
                Dispatcher.Invoke(new Action(() =>
                {
                    _devices.Items.Clear();
                    foreach (var device in devices)
                    {
                        _devices.Items.Add(device);
                    }
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action<Exception>(exc =>
                {
                    MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), ex);
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action(() => { simpleIndicator.IsBusy = false; }));
            }
        }

        /// <summary>
        /// A measurement picked in the tree is shown; a folder shows the trend of its measurements (or,
        /// for a browser that displays folders as a group, the folder itself).
        /// Ignored while a folder is being moved up or down (the tree then reselects on its own).
        /// </summary>
        private async void deviceTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                if (!_canHandleTreeSelectedEvent)
                {
                    return;
                }
                if (e.NewValue is MeasureInfo measure)
                {
                    await ShowMeasureAsync(measure);
                }
                else if (e.NewValue is DeviceFolder folder)
                {
                    var last = await Task.Run(() => folder.GetMeasureForTrend());
                    // A browser that shows a folder's measurements as a group (3I) shows it now.
                    if (last != null && DeviceBrowserManager.SupportsAction(folder.ParentDevice.Type, DeviceAction.MeasureGroupDisplay))
                    {
                        await ShowMeasureAsync(last, false, true, false, folder, false);
                    }
                    else
                    {
                        ShowTrend(folder, last);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A measurement whose tree item appears loads its type and note (MeasureInfo.IsVisible).
        /// </summary>
        private void deviceTreeItem_Loaded(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is MeasureInfo measure)
            {
                measure.IsVisible = Visibility.Visible;
            }
        }

        public Task ShowMeasureAsync(MeasureInfo measure)
        {
            return ShowMeasureAsync(measure, false, true, false, null, false);
        }

        /// <summary>
        /// Shows a measurement in the content area through the browser plug-in of its device type.
        /// add: the measurement joins the ones shown (SwitchControl.AddedItems) and is drawn into the view
        /// when the browser can add to it (IMeasurementAdd); join: the same for a measurement of the
        /// joined folder; change: when it is not added, the view changes to this measurement (the view
        /// is kept for the browser to refill when CanBeReplaced says so). callerFolder: the folder the
        /// measurement is shown for (the browser may show it as a group), whose attachment is previewed
        /// and whose trend is drawn; the measurement's own by default. A null measurement empties the
        /// view.
        /// </summary>
        public async Task ShowMeasureAsync(MeasureInfo measure, bool add, bool change, bool join, DeviceFolder callerFolder = null, bool forceRebind = false)
        {
            var folder = callerFolder ?? measure?.Parent;
            if (measure == null)
            {
                CloseContent();
                switchControl.FileToPreview = folder?.GetAttachmentPath();
                return;
            }
            var browser = DeviceBrowserManager.GetPlugin(measure.Parent.ParentDevice.Type);
            if (browser == null)
            {
                return;
            }
            simpleIndicator.IsBusy = true;
            try
            {
                if (measure.HeaderParameters == null)
                {
                    measure.HeaderParameters = await Task.Run(() => measure.LoadHeaderParameters());
                }
                MSTagManager.Current.SetMeasure(measure);
                var host = switchControl.Host;
                var adder = browser as IMeasurementAdd;
                if ((add || join) && adder != null && host.Content != null && adder.CanAddTo != null
                    && adder.CanAddTo.IsInstanceOfType(host.Content) && adder.CanAddMeasureType(measure.Type))
                {
                    adder.AddMeasurement(host, measure, false, join, null);
                    switchControl.SetShown(measure, true);
                }
                else if (change)
                {
                    var last = switchControl.Last;
                    if (host.Content != null && !browser.CanBeReplaced(last, measure, last?.Parent, folder, host.Content))
                    {
                        Plugins.BaseParamFeedbackPDAdd.DisposeContent(host);
                    }
                    if (browser is IChannelSwitchBrowser switcher)
                    {
                        // The channels to show of this measurement: those shown before when it has them all.
                        await switcher.SwitchInfo.SetEnabledChannels(measure, browser);
                    }
                    var runtime = browser as IRuntimeBrowser;
                    if (measure.Attribute == MeasureAttribute.Runtime && runtime != null)
                    {
                        // ShowRuntime loads the recording on the calling thread and reaches the view
                        // through its dispatcher.
                        await Task.Run(() => runtime.ShowRuntime(host, measure));
                    }
                    else
                    {
                        var data = await Task.Run(() =>
                        {
                            lock (_lockMeasure)
                            {
                                return DeviceMeasurement.Load(measure);
                            }
                        });
                        if (data == null || !browser.Show(host, data, folder))
                        {
                            Plugins.BaseParamFeedbackPDAdd.DisposeContent(host);
                        }
                    }
                    switchControl.SetShown(measure, false);
                }
                else
                {
                    return;
                }
                switchControl.FileToPreview = folder.GetAttachmentPath();
                ShowTrend(folder, measure, forceRebind);
            }
            finally
            {
                simpleIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Empties the content area (the view, the shown measurements, the attachment preview).
        /// </summary>
        private void CloseContent()
        {
            switchControl.Clear();
            switchControl.FileToPreview = null;
            MSTagManager.Current.SetMeasure(null);
        }

        /// <summary>
        /// CloseContent, then frees what the view held (views of large measurements hold much memory).
        /// </summary>
        private void CloseContentAndGC()
        {
            CloseContent();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Puts the files on the clipboard as a file list (Explorer pastes them). Another program may
        /// hold the clipboard for a moment: up to ten tries, 100 ms apart.
        /// </summary>
        private async Task ClipboardSet(string[] files)
        {
            var list = new StringCollection();
            list.AddRange(files);
            for (int i = 0; ; i++)
            {
                try
                {
                    Clipboard.SetFileDropList(list);
                    return;
                }
                catch (COMException) when (i < 9)
                {
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// Marks the folder to be copied by the next Paste (a pending cut is dropped).
        /// </summary>
        private void Copy(DeviceFolder folder)
        {
            if (_cutFolder != null)
            {
                _cutFolder.Opacity = 1f;
                _cutFolder = null;
            }
            _copyFolder = folder;
        }

        /// <summary>
        /// Marks the folder to be moved by the next Paste; it is drawn faded until then.
        /// </summary>
        private void Cut(DeviceFolder folder)
        {
            if (_cutFolder != null)
            {
                _cutFolder.Opacity = 1f;
            }
            _copyFolder = null;
            _cutFolder = folder;
            folder.Opacity = 0.5f;
        }

        /// <summary>
        /// Copies or moves the folder marked by Copy or Cut into the target folder, under a free name,
        /// and shows it there. A folder is never pasted into itself or a folder below it. A moved folder
        /// leaves the header cache, and the view is closed when it showed a measurement that moved.
        /// </summary>
        private async void Paste(DeviceFolder target)
        {
            try
            {
                var source = _cutFolder ?? _copyFolder;
                if (source == null || target == null || source.GetAllFolders().Contains(target))
                {
                    return;
                }
                var move = source == _cutFolder;
                var name = DeviceFolder.GetUniqueFolderName(target.Children, source.Name);
                var from = source.GetFullPath();
                var to = Path.Combine(target.GetFullPath(), name);
                simpleIndicator.IsBusy = true;
                if (move)
                {
                    FileCacheManager.Factory.Delete(source.GetMeasures().ToArray());
                    await Task.Run(() => MoveDirectory(from, to));
                    if (source.ParentFolder == null)
                    {
                        source.ParentDevice.Children.Remove(source);
                    }
                    else
                    {
                        source.ParentFolder.Children.Remove(source);
                    }
                    _cutFolder = null;
                    if (!File.Exists(switchControl.LastFileName))
                    {
                        CloseContent();
                    }
                }
                else
                {
                    await Task.Run(() => CopyDirectory(from, to, true));
                }
                var folder = new DeviceFolder(target.ParentDevice, target) { Name = name };
                folder.CreateChildren();
                target.Children.Add(folder);
                target.AllChildren.Reset();
                target.IsExpanded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                simpleIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// After a single measurement in an online window: reads the newest measurement from the time
        /// on from the device into the folder (it then appears in the tree).
        /// </summary>
        public async Task ReadOne(DateTime time, DeviceFolder folder)
        {
            simpleIndicator.IsBusy = true;
            try
            {
                await Task.Run(() => folder.ReadOne(time, false));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                simpleIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// The same with the time and the folder in one array (state of a worker task).
        /// </summary>
        public Task ReadOne(object state)
        {
            var args = (object[])state;
            return ReadOne((DateTime)args[0], (DeviceFolder)args[1]);
        }

        /// <summary>
        /// Reads the measurements of the device into the folder behind the menu item (for a device, into
        /// each of its route folders) on a worker; the folders show the progress. When synchronizing,
        /// only what is newer than the folder's newest measurement is read, else all the device holds.
        /// </summary>
        private void LoadRange(object sender, bool synchronize)
        {
            var tag = (sender as FrameworkElement)?.Tag;
            var folders = tag is DeviceFolder folder
                ? new[] { folder }
                : (tag as PortableDevice)?.Children.Where(f => f.Attributes != null && f.Attributes.ContainsKey(FolderAttribute.ROUTE)).ToArray();
            if (folders == null || folders.Length == 0)
            {
                _synchronizeFlag = false;
                return;
            }
            Task.Run(() => LoadRangeAsync(folders, synchronize));
        }

        private void LoadRangeAsync(DeviceFolder[] folders, bool synchronize)
        {
            try
            {
                foreach (var folder in folders)
                {
                    var from = synchronize ? folder.GetMaxSaveTime() : new DateTime(2000, 1, 1);
                    folder.ReadRange(from, DateTime.Now.AddDays(1));
                }
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action<Exception>(exc =>
                {
                    MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), ex);
            }
            finally
            {
                _synchronizeFlag = false;
            }
        }
    }
}
