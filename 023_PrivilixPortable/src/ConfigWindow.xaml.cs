/*
 * Hosts an external settings dialog for a device configuration and closes itself once that work
 * ends. On load it snapshots this process's top-level windows and finds its own handle. It then
 * reads a configuration on a worker thread, either from the device through `SettingsManager` or
 * from a stored measurement's first block whose type exceeds `ushort.MaxValue`.
 * `SettingsManager.ShowExternalSettings` runs on the UI thread while a parallel task polls for the
 * window absent from the snapshot, then retitles, activates and re-owns it. Results 1 or 8 make
 * another worker write the configuration back and refresh the folder's stored config; every path
 * ends in `Abort`.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using JalvaRel.IO;
using Privilix.Portable.DataModel;
using netExtensionLib.Window;

namespace Privilix.Portable
{
    public partial class ConfigWindow
    {
        private delegate Window WindowInvoker();

        /// <summary>
        /// Win32 index that `SetWindowLongPtr` uses to set a window's owner.
        /// </summary>
        private const int GWL_HWNDPARENT = -8;

        private readonly IDeviceConnection _device;
        private readonly MeasureInfo _measure;
        /// <summary>
        /// Lets `Abort`, which is called from the UI thread, workers and the Escape key, close the
        /// window only once.
        /// </summary>
        private bool _isAborted;
        /// <summary>
        /// Window handle-to-title snapshot taken at load; a window missing from it is taken to be
        /// the external dialog.
        /// </summary>
        private IDictionary<IntPtr, string> _windows;
        /// <summary>
        /// Layout is [0] Top, [1] Left, [2] Height, [3] Width, the order in which the static
        /// `SetupExternalWindow` reads a location array.
        /// </summary>
        private readonly double[] _location = new double[4];
        /// <summary>
        /// This window's own handle, found by title in `Window_Loaded`; it stays zero if no title
        /// matches.
        /// </summary>
        private IntPtr _wPtr = IntPtr.Zero;

        public ConfigWindow(IDeviceConnection device, MeasureInfo measure)
        {
            this._measure = measure;
            this._device = device;
            InitializeComponent();            
            // `SetSettingsDir` reads `_device`, so it must run after the field is assigned.
            SetSettingsDir();
        }

        private void SetSettingsDir()
        {
            try
            {
                // Without a root, `SetupDirectory` is left unchanged.
                if (string.IsNullOrEmpty(JalvaRel.Configuration.Plugins.BaseIHMPlugin.SetupDirectoryRoot))
                {
                    return;
                }
                // Defaults to the root, then narrows to root, device name, UI language two-letter
                // code when that directory exists.
                JalvaRel.Configuration.Plugins.BaseIHMPlugin.SetupDirectory =
                    JalvaRel.Configuration.Plugins.BaseIHMPlugin.SetupDirectoryRoot;

                PortableDevice device = null;
                PortableDevice pd = this._device as PortableDevice;
                if(pd != null)
                {
                  device = pd;
                }
                else
                {
                  // A `DeviceFolder` resolves to its parent device. If the device is neither type,
                  // the name is null, `Path.Combine` throws, and the catch leaves `SetupDirectory`
                  // at the root.
                  DeviceFolder df = this._device as DeviceFolder;
                  device = df?.ParentDevice;
                }

                string drp = System.IO.Path.Combine(JalvaRel.Configuration.Plugins.BaseIHMPlugin.SetupDirectoryRoot,
                                                    device?.Name, System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
                if (Directory.Exists(drp))
                {
                    JalvaRel.Configuration.Plugins.BaseIHMPlugin.SetupDirectory = drp;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recorded only on moves, so the stored size is whatever it was at the last move.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            this._location[0] = Top;
            this._location[1] = Left;
            this._location[2] = Height;
            this._location[3] = Width;
        }

        private void abort_Click(object sender, RoutedEventArgs e)
        {
            this.Abort();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Abort();
            }
        }
    
        public void Abort()
        {
            if (!_isAborted)
            {
                _isAborted = true;
                // Callers include worker threads, so `Close` is marshalled onto the UI thread.
                Dispatcher.Invoke(new Action(Close));
            }
        }

        /// <summary>
        /// Returns the first handle in `data` that is absent from `windows`, in `data`'s key order,
        /// or zero when there is none.
        /// </summary>
        private static IntPtr FindConfigWindow(IDictionary<IntPtr, string> data, IDictionary<IntPtr, string> windows)
        {
            IEnumerable<IntPtr> result = data.Keys.Except(windows.Keys);
            if (result.Any())
            {
                return result.First();
            }
            return IntPtr.Zero;
        }

        private void SetupExternalWindow()
        {
          SetupExternalWindow(this, this._wPtr, null, this._device, this._windows);
        }

        /// <summary>
        /// Takes an explicit location and startup snapshot; the instance overload passes a null
        /// location, so the external window is not moved.
        /// </summary>
        public static void SetupExternalWindow(Window mainWindow, IntPtr wPtr, double[] location,
                                               IDeviceConnection selectedDevice, IDictionary<IntPtr, string> startupWindows)
        {
          try
          {
            IntPtr wExtPtr = IntPtr.Zero;
            // Polls up to 128 times with 5 ms sleeps (about 640 ms plus listing time); on timeout
            // the external window is left untouched.
            for (int i = 0; i < 128; ++i)
            {
              var wins = Win32WindowTools.List_Windows_By_PID(System.Diagnostics.Process.GetCurrentProcess().Id, false);
              // If `Window_Loaded` failed to take the snapshot, `startupWindows` is null, `Except`
              // throws, and the outer catch skips all setup.
              wExtPtr = ConfigWindow.FindConfigWindow(wins, startupWindows);
              if (wExtPtr != IntPtr.Zero)
              {
                break;
              }
              System.Threading.Thread.Sleep(5);
            }

            if (wExtPtr == IntPtr.Zero) // Timeout
            {
              return;
            }

            HwndObject window = new HwndObject(wExtPtr);
            
            if (location != null)
            {
              // Centres on the given rectangle. For example, Top 100, Left 200, Height 300, Width
              // 400 gives a centre of (400, 250); a 200×100 window then gets x 300, y 200.
              double left = location[1] + location[3] / 2;
              double top = location[0] + location[2] / 2;
              int x = (int)left - (window.Size.Width / 2);
              int y = (int)top - (window.Size.Height / 2);
              // Clamps to zero only when all four values are non-negative, so a negative Top or
              // Left keeps negative coordinates.
              if (location.All(i => i >= 0))
              {
                x = Math.Max(0, x);
                y = Math.Max(0, y);
              }
              window.Location = new System.Drawing.Point(x, y);
            }
            
            PortableDevice device = selectedDevice as PortableDevice;
            if (device == null)
            {
                DeviceFolder folder = selectedDevice as DeviceFolder;
                device = folder?.ParentDevice;
            }
            if (device != null)
            {
                HwndInterface.SetHwndTitle(window.Hwnd, string.Format("{0} ({1})", window.Title, device.Name));
            }
            HwndInterface.ActivateWindow(window.Hwnd);
            // Makes the external window owned by `wPtr`; with `wPtr` zero it gets no owner.
            Win32WindowTools.SetWindowLongPtr(new System.Runtime.InteropServices.HandleRef(mainWindow, wExtPtr), GWL_HWNDPARENT, wPtr);
          }
          catch
          {
          }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {            
                // Taken before the external dialog exists; the first window whose title equals
                // this window's `Title` is taken as its own handle.
                this._windows = Win32WindowTools.List_Windows_By_PID(System.Diagnostics.Process.GetCurrentProcess().Id, false);
                foreach (var w in this._windows)
                {
                    if (w.Value == Title)
                    {
                        this._wPtr = w.Key;
                        break;
                    }
                }                
            }
            catch{}
            finally
            {
                // Inside `finally`, so loading starts even when the snapshot failed.
                Task.Factory.StartNew(LoadAsync);
            }
        }

        public bool LoadNotShow { get; set; }
        
        public byte[] Config { get; set; }

        private void LoadAsync()
        {
            try
            {
                // A null measure means the live device configuration is read; otherwise the stored
                // measurement is used.
                if (this._measure == null)
                {
                    string typeOverride;
                    var config = SettingsManager.ReadConfig(this._device, out typeOverride);
                    if (config == null || config.Length == 0)
                    {
                        Abort();
                        return;
                    }

                    // Fetch-only mode: `Config` is set before closing so the caller can read it
                    // afterwards.
                    if (this.LoadNotShow)
                    {
                        this.Config = config;
                        Abort();
                        return;
                    }
                    
                    // The watcher starts first so it is already polling while the UI thread runs
                    // `ShowExpernalWindow`, which this `Invoke` waits for.
                    Task.Factory.StartNew(SetupExternalWindow);
                    Dispatcher.Invoke(ShowExpernalWindow, config, typeOverride);

                }
                else
                {
                    DeviceMeasurement bm = DeviceMeasurement.Load(this._measure);
                    // Picks the first block whose type is above 65535.
                    DeviceMeasurement.Block block = bm.Blocks.FirstOrDefault(b => b.Type > ushort.MaxValue);
                    if (block != null)
                    {
                        Task.Factory.StartNew(SetupExternalWindow);
                        Dispatcher.Invoke(ShowExpernalWindow, block.GetData(), string.Empty);
                    }
                    else
                    {
                        Abort();
                    }
                }
                
            }
            catch (Exception ex)
            {                
                // The message is queued on the UI thread without waiting, and the window is closed
                // straight away.
                Dispatcher.BeginInvoke((Action<Exception>)((Exception err) => MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error)), ex);
                Abort();
            }
        }

        private void ShowExpernalWindow(byte[] config, string typeOverride)
        {
            try
            {
                if (config != null)
                {
                    int setupResult = SettingsManager.ShowExternalSettings(this._device, config, this, typeOverride);
                    // Only result codes 1 and 8 lead to a write; any other result closes without
                    // writing. The same array that was shown is handed to the writer.
                    if (setupResult == 1 || setupResult == 8)
                    {
                        Task.Factory.StartNew(WriteConfigAsync, config);
                    }
                    else
                    {
                        Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                Abort();
            }            
        }

        /// <summary>
        /// Returns the data block of the folder's last stored configuration, or null when any step
        /// finds nothing or throws.
        /// </summary>
        private static byte[] GetlastConfig(DeviceFolder folder)
        {
            try
            {
                MeasureInfo mi = folder.GetLastConfig(false);
                if(mi == null)
                {
                    return null;
                }
                DeviceMeasurement dm = DeviceMeasurement.Load(mi);
                if(dm == null)
                {
                    return null;
                }
                DeviceMeasurement.Block block = dm.Blocks.FirstOrDefault(b => b.Type > ushort.MaxValue);
                if(block == null)
                {
                    return null;
                }
                return block.GetData();
            }
            catch
            {
                return null;
            }
        }

        private void WriteConfigAsync(object state)
        {
            // The argument comes as an object because it is passed through
            // `Task.Factory.StartNew(Action<object>, object)`.
            byte[] data = state as byte[];
            if (data == null)
            {
                return;
            }
            try
            {
              SettingsManager.WriteConfig(this._device, data);

                DeviceFolder folder = this._device as DeviceFolder;
                if (folder != null)
                {
                  byte[] lastConfig = ConfigWindow.GetlastConfig(folder);
                    // Re-reads the folder configuration only when none was stored or the written
                    // data differs from it.
                    if (lastConfig == null || !DeviceFolder.ConfigEquals(data, lastConfig))
                    {
                        folder.ReadConfig();
                    }
                }

                this.Dispatcher.Invoke(new Action(this.Abort));
            }
            catch (Exception ex)
            {
                // `Invoke` waits until the message box is dismissed, then the window closes.
                Dispatcher.Invoke((Action<Exception>)((Exception err) => MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error)), ex);
                this.Abort();
            }
        }
    }
}
