/*
 * Runs a settings dialog that edits `Settings.Default` in memory, then saves those edits or
 * reloads the stored values when it closes. The constructor first makes sure the recent-directory
 * list exists and is seeded. It then records the starting working directory and fills the device
 * grid from `MainWindow.InitDeviceList`, marking each device whose type `DeviceEnabledManager`
 * reports as disabled. While the window is open, a change of `WorkingDirectory` refills that grid
 * through a `PropertyChanged` handler, which `Window_Closing` detaches. Done adds the working
 * directory to the recent list, writes the disabled device types and saves; Cancel or Escape
 * reload the stored settings instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Privilix.Portable.DataModel;
using JalvaRel.IO;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for AppSettingsWindow.xaml
    /// </summary>
    public partial class AppSettingsWindow
    {
        /// <summary>
        /// Device list from the caller; here it is only handed on to `PDEWindow`.
        /// </summary>
        private DeviceList _devices;
        /// <summary>
        /// Holds the devices whose `IsUserAllowed` flags the grid edits; it is null when
        /// `MainWindow.InitDeviceList` returned null, and then `SetDisabledDevices` writes nothing.
        /// </summary>
        private DeviceList _userAllowedDevices;

        public AppSettingsWindow(DeviceList devices)
        {
            // Static and touching only settings, so it can run before `InitializeComponent`; the
            // `Directories` collection therefore already exists when the controls are created.
            InitDirectoryList();
            InitializeComponent();
            // Exposes the working directory as it was before any edit made in this dialog.
            OldWorkingDirectory = Settings.Default.WorkingDirectory;
            _devices = devices;
            InitDeviceList();
            // `Settings.Default` is a static instance that would keep this window referenced, so
            // `Window_Closing` removes this handler.
            Settings.Default.PropertyChanged += Default_PropertyChanged;
        }

        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a working-directory change rebuilds the device grid; other setting changes are
            // ignored.
            if (e.PropertyName == "WorkingDirectory")
            {
                this.InitDeviceList();
            }
        }

        private void InitDeviceList()
        {
            // Any failure while loading is swallowed, leaving the grid showing whatever it showed
            // before.
            try
            {
                _userAllowedDevices = MainWindow.InitDeviceList();
                if (_userAllowedDevices == null)
                {
                    return;
                }
            
                IEnumerable<string> denabled = DeviceEnabledManager.GetDisabledDevices();
                // The join yields each device whose `DeviceType` equals a disabled type string; a
                // type listed twice yields the device twice, which only sets the flag to false
                // again.
                foreach (PortableDevice d in from a in _userAllowedDevices.Items
                                                                      join b in denabled 
                                                                      on a.DeviceType equals b
                                                                      select a)
                {
                   d.IsUserAllowed = false;
                }
                // Clearing first makes the grid re-read the items even when the same collection
                // object is assigned again.
                deviceList.ItemsSource = null;
                deviceList.ItemsSource = _userAllowedDevices.Items;
            }
            catch
            {}   
        }

        private void SetDisabledDevices()
        {
            if (_userAllowedDevices != null)
            {
                // Sends the `DeviceType` of every device whose `IsUserAllowed` is false.
                DeviceEnabledManager.SetDisabledDevices(
                    from PortableDevice i in _userAllowedDevices.Items 
                    where i.IsUserAllowed == false 
                    select i.DeviceType);
            }
        }

        public string OldWorkingDirectory { get; private set; }

        private static void InitDirectoryList()
        {
            // Creates an empty collection so later `Contains` and `Add` calls have a target.
            if (Settings.Default.Directories == null)
            {
                Settings.Default.Directories = new System.Collections.Specialized.StringCollection();
            }
            // Seeds the recent list with the current working directory only when the list is empty
            // and a directory is set.
            if (Settings.Default.Directories.Count == 0 && !string.IsNullOrEmpty(Settings.Default.WorkingDirectory))
            {
                Settings.Default.Directories.Add(Settings.Default.WorkingDirectory);
            }
        }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure in any step shows the message and leaves the dialog open with its
                // edits still in memory; it closes with true only after saving succeeds.
                AddDirectoty(Settings.Default.WorkingDirectory);
                SetDisabledDevices();
                Settings.Default.Save();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds a path only if it is not already listed, so an existing entry keeps its place, then
        /// trims from the front to at most 10 entries. For example, with 10 entries a new path
        /// makes 11, and `RemoveAt(0)` drops the oldest once. It does nothing when `Directories` is
        /// null.
        /// </summary>
        private static void AddDirectoty(string directory)
        {
            if (Settings.Default.Directories != null && !Settings.Default.Directories.Contains(directory))
            {
                Settings.Default.Directories.Add(directory);
                while (Settings.Default.Directories.Count > 10)
                {
                    Settings.Default.Directories.RemoveAt(0);
                }
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Rollback();
        }

        private void Rollback()
        {
            try
            {
                // `Reload` replaces the in-memory values with the last saved ones, undoing every
                // edit made in this dialog, including working-directory and recent-list changes.
                Settings.Default.Reload();
                DialogResult = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }             
        }

        private void restoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // After confirmation, resets and saves both the diagnostic tools settings and the
                // application settings, each saved immediately.
                if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) 
                   == MessageBoxResult.Yes)
                {
                    JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.Reset();
                    JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.Save();
                    Settings.Default.Reset();
                    Settings.Default.Save();
                    DialogResult = true;  
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void select_working_directory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    // The folder browser opens at the current working directory.
                    folderBrowserDialog.SelectedPath = Settings.Default.WorkingDirectory;
                    if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The path enters the recent list before `WorkingDirectory` is set; that
                        // assignment raises `PropertyChanged`, which refills the device grid.
                        AddDirectoty(folderBrowserDialog.SelectedPath);
                        Settings.Default.WorkingDirectory = folderBrowserDialog.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Rollback();
            }
        }

        private void restoreViewerDefaults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resets only the diagnostic tools settings and closes with false, so unsaved
                // application setting edits are not saved on this path.
                JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.Reset();
                JalvaRel.Server.Diagnostic.Tools.Properties.Settings.Default.Save();
                DialogResult = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void pdexpertSettings_Click(object sender, RoutedEventArgs e)
        {            
            try
            {
                PDEWindow w = new PDEWindow(this._devices) { Owner = this };
                if (w.ShowDialog() == true)
                {
                    // Values are copied only when `PDEWindow` was confirmed; `CustomFile` is taken
                    // only when custom rules are on, otherwise the previous file setting stays.
                    Settings.Default.OverridePDES = w.OverrideRules;
                    Settings.Default.PDESCustom = w.CustomRules;
                    
                    if(Settings.Default.PDESCustom)
                    {
                        Settings.Default.PDESCustomFile = w.CustomFile;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Reads the working directory from settings rather than from the event; an empty
                // value is skipped, and a missing directory only warns without blocking.
                if(String.IsNullOrEmpty(Settings.Default.WorkingDirectory))
                {
                    return;
                }
                if (!System.IO.Directory.Exists(Settings.Default.WorkingDirectory))
                {
                    MessageBox.Show(string.Format("{0} ({1}).",Properties.Resources.DirectoryNotExists, 
                                   Settings.Default.WorkingDirectory),Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Settings.Default.PropertyChanged -= Default_PropertyChanged;
        }
    }    
}
