/*
 * Window that checks for a newer release and can download and start its installer. The constructor
 * disables the window and runs Check on a worker task. Check tries each update list address in
 * turn, looks up this product by its fixed id and key, and compares its version with the running
 * one. UI changes from worker threads go through Dispatcher.BeginInvoke, and finally blocks
 * re-enable the window. Install is offered only when a newer product was found, and the download
 * and install also run on a worker task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using JalvaRel.CommonControlos;
using UpdateInstaller;
using WPFSpark;

namespace Privilix.Portable
{
    /// <summary>
    /// Update window for privilix portable
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// The id and key together select this product's entry in the downloaded update list.
        /// </summary>
        public const string UPDATE_KEY = "JALVAREL";
        public const string UPDATE_ID = "51c66a10-9c1c-4a36-b7ee-25c71c05b36d";
        // The UpdateUri setting, when set, names the update list (e.g. one on this machine); else the maker's address.
        public static readonly string[] UPDATE_URI = string.IsNullOrEmpty(Properties.Settings.Default.UpdateUri) ? new string[]
        {
            "http://updates.example/privilix/productinfo.xml"            
        } : new[] { Properties.Settings.Default.UpdateUri };
        private readonly String _defaultMessage = Properties.Resources.UpdateDownloadFaulted;
        private readonly Updater _updater;

        private ProductInfo _product;
        /// <summary>
        /// Counts updater messages since the last successful list download; Check treats zero as a
        /// clean check.
        /// </summary>
        private int _errorcounter;

        public UpdateWindow()
        {
            this.InitializeComponent();
            this.IsEnabled = false;
            _updater = new Updater(true);
            _updater.Message += _updater_Message;
            // Check runs off the UI thread, so it may touch controls only through the Dispatcher.
            Task.Factory.StartNew(Check);
        }

        private void _updater_Message(object sender, UpdaterMessageEventArgs e)
        {
            // Every updater message is shown in the error box and counts as one error.
            this.SetError(e.Messaage, false);
        }


        private void SetError(String message, Boolean zeroErrorCounter = false)
        {
            try
            {
                if (zeroErrorCounter)
                { _errorcounter = 0; }
                else
                { _errorcounter++; }
                // The text is posted to the dispatcher because SetError is called from worker
                // threads, while the counter changes on the calling thread.
                this.Dispatcher.BeginInvoke(new Action<String>((String msg) => { this.errorbox.Text = msg; }), message);
            }
            catch { }
        }


        /// <summary>
        /// Tries the addresses in order and stops at the first one that downloads; it returns false
        /// when the array is empty or every download fails.
        /// </summary>
        public static Boolean DownloadXml(Updater updater, String[] uri, out UpdateInfo products)
        {
            products = null;
            for (int i = 0; i < uri.Length; i++)
            {
                if (updater.DownloadXml<UpdateInfo>(uri[i], out products))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static variant that needs no window: a fresh Updater does the same lookup, and the
        /// method returns true with the new version string only when the listed version is higher
        /// than the running one.
        /// </summary>
        public static Boolean Check(out String version)
        {
            version = null;

            UpdateInfo info;
            if (DownloadXml(new Updater(true), UPDATE_URI, out info))
            {
                var others = info.GetProduct(UPDATE_ID, UPDATE_KEY);
                if (others != null)
                {
                    if (ShortAppInfo.AppVersion.Parse(others.Version).IsHigher(CustomVersionInfo.Current.Version))
                    {
                        version = others.Version;
                        return true;
                    }
                }
            }
            return false;
        }

        private void Check()
        {
            try
            {
                UpdateInfo info;
                if (DownloadXml(_updater, UPDATE_URI, out info))
                {
                    // A successful download resets the counter, so messages raised by earlier
                    // failed addresses no longer count.
                    this.SetError(string.Empty, true);
                    this._product = info.GetProduct(UPDATE_ID, UPDATE_KEY);
                    if (this._product != null)
                    {
                        if (ShortAppInfo.AppVersion.Parse(this._product.Version).IsHigher(CustomVersionInfo.Current.Version))
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.install.Visibility = Visibility.Visible;
                                this.infoBox.Text = String.Format("{0} ({1})", Properties.Resources.Update_NewVersion,
                                 this._product.Version);
                            }));
                            // Returning skips the no-update message, but finally still hides the
                            // progress bar and re-enables the window.
                            return;
                        }
                    }
                }

                //Нет новой версии.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A zero count shows the up-to-date text in green with the running version;
                    // any counted updater message shows the failure text in red.
                    if (_errorcounter == 0)
                    {
                        this.infoBox.Foreground = System.Windows.Media.Brushes.Green;
                        this.infoBox.Text = String.Format("{0} ({1})", Properties.Resources.Update_No, CustomVersionInfo.Current.Version);
                    }
                    else
                    {
                        this.infoBox.Foreground = System.Windows.Media.Brushes.Red;
                        this.infoBox.Text = Properties.Resources.Update_Faultad;
                    }
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.progress.Visibility = Visibility.Collapsed;
                    this.IsEnabled = true;
                }));
            }
        }

        private void install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.IsEnabled = false;
                if (this._product == null) return;
                this.infoBox.Text = Properties.Resources.Update_Downloading;
                this.progress.Visibility = Visibility.Visible;
                // Download and install run on a worker task, and the window is re-enabled from its
                // finally block.
                Task.Factory.StartNew(this.InstallAsync);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InstallAsync()
        {
            try
            {
                if (this._product == null) return;
                // A null or empty file name from the download means nothing is installed.
                var fileName = _updater.DownloadProduct(this._product);
                if (!String.IsNullOrEmpty(fileName))
                {
                    _updater.StartInstallProduct(fileName, this._product, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action(() => { this.IsEnabled = true; }));
            }
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // The progress control is disposed on close, and any exception from that is
                // ignored.
                this.progress.Dispose();
            }
            catch
            { }
        }
    }
}
