using Privilix.Portable.DataModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Privilix.Portable
{
    /// <summary>
    /// The content area of the main window. It hosts the view that a browser plug-in shows for a
    /// measurement, keeps the measurements shown together (Last and the ones added to it), previews the
    /// attachment of the folder, and offers the buttons that switch channels, show the measurement of the
    /// joined folder (FOLDERJOIN) and start PD location.
    /// </summary>
    public partial class SwitchControl : UserControl
    {
        private readonly List<MeasureInfo> _addedItems = new List<MeasureInfo>();
        private string _fileToPreview;

        public SwitchControl()
        {
            InitializeComponent();
            Current = this;
        }

        /// <summary>
        /// The control of the main window (the tag manager reaches the shown measurements through it).
        /// </summary>
        public static SwitchControl Current { get; private set; }

        /// <summary>
        /// The area a browser's Show draws into.
        /// </summary>
        public ContentControl Host
        {
            get { return host; }
        }

        /// <summary>
        /// Every measurement shown now: Last first, then the added ones.
        /// </summary>
        public List<MeasureInfo> AddedItems
        {
            get { return _addedItems; }
        }

        /// <summary>
        /// The measurement shown last on its own (not added to another).
        /// </summary>
        public MeasureInfo Last { get; private set; }

        public string LastFileName { get; private set; }

        /// <summary>
        /// A file shown beside the content: an image is drawn, any other file is offered as a link.
        /// </summary>
        public string FileToPreview
        {
            get { return _fileToPreview; }
            set
            {
                _fileToPreview = value;
                ShowPreview();
            }
        }

        public event JoinEventHandler Join;

        public event ChannelSelectionEventHandler ChannelsSelected;

        public event EventHandler LocationNeeded;

        /// <summary>
        /// Records a measurement the host now shows: one shown on its own starts a new set, an added one
        /// joins the set of Last.
        /// </summary>
        public void SetShown(MeasureInfo measure, bool added)
        {
            if (!added)
            {
                foreach (var item in _addedItems)
                {
                    item.IsAdded = false;
                }
                _addedItems.Clear();
                Last = measure;
                LastFileName = measure?.FileName;
            }
            if (measure != null && !_addedItems.Contains(measure))
            {
                _addedItems.Add(measure);
            }
            foreach (var item in _addedItems)
            {
                item.IsAdded = true;
            }
            UpdateButtonsVisible();
        }

        /// <summary>
        /// Empties the host (disposing its view) and forgets the shown measurements.
        /// </summary>
        public void Clear()
        {
            Plugins.BaseParamFeedbackPDAdd.DisposeContent(host);
            SetShown(null, false);
        }

        /// <summary>
        /// Lets the browser of Last switch the channels it shows by the mode (or to the selection), then
        /// reports the channels it shows now (not the selection: it keeps only those the measurement has).
        /// Returns false when the browser cannot switch channels or they did not change.
        /// </summary>
        public bool SelectChannels(ChannelSelectionMode mode, uint[] selection)
        {
            var browser = GetBrowser() as IChannelSwitchBrowser;
            if (browser == null || !browser.SwitchChannel(host, mode, selection))
            {
                return false;
            }
            ChannelsSelected?.Invoke(this, new ChannelSelectionEventArgs(browser.SwitchInfo.GetEnabledChannels()));
            return true;
        }

        public void UpdateButtonsVisible()
        {
            var browser = GetBrowser();
            channelButtons.Visibility = ToVisibility(browser is IChannelSwitchBrowser);
            joinButton.Visibility = changeButton.Visibility = ToVisibility(FindJoined() != null);
            locationButton.Visibility = ToVisibility(browser != null && browser.SupportsAction(DeviceAction.CPDLocation));
            buttons.Visibility = ToVisibility(channelButtons.Visibility == Visibility.Visible
                || joinButton.Visibility == Visibility.Visible || locationButton.Visibility == Visibility.Visible);
        }

        private static Visibility ToVisibility(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private IDeviceMeasureBrowser GetBrowser()
        {
            var device = Last?.Parent?.ParentDevice;
            return device == null ? null : DeviceBrowserManager.GetPlugin(device.Type);
        }

        /// <summary>
        /// The measurement of the joined folder nearest in time to Last: the other folder of the same
        /// device that carries the FOLDERJOIN name of Last's folder (or of a folder above it).
        /// </summary>
        private MeasureInfo FindJoined()
        {
            var joined = Last?.Parent?.GetJoinedFolder();
            if (joined == null)
            {
                return null;
            }
            var time = Last.Time;
            return joined.GetMeasures()
                .OrderBy(m => Math.Abs((m.Time - time).Ticks)).FirstOrDefault();
        }

        private void channel_Click(object sender, RoutedEventArgs e)
        {
            var mode = (ChannelSelectionMode)Enum.Parse(typeof(ChannelSelectionMode), (string)((FrameworkElement)sender).Tag);
            SelectChannels(mode, null);
        }

        private void join_Click(object sender, RoutedEventArgs e)
        {
            RaiseJoin(JoinEventArgs.JoinAction.Join);
        }

        private void change_Click(object sender, RoutedEventArgs e)
        {
            RaiseJoin(JoinEventArgs.JoinAction.Change);
        }

        private void RaiseJoin(JoinEventArgs.JoinAction action)
        {
            var joined = FindJoined();
            if (joined != null)
            {
                Join?.Invoke(this, new JoinEventArgs(action, Last, joined));
            }
        }

        private void location_Click(object sender, RoutedEventArgs e)
        {
            LocationNeeded?.Invoke(this, EventArgs.Empty);
        }

        private void ShowPreview()
        {
            previewImage.Source = null;
            previewFile.Text = null;
            var file = _fileToPreview;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                previewPanel.Visibility = Visibility.Collapsed;
                return;
            }
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png":
                case ".bmp":
                case ".jpg":
                case ".jpeg":
                    // Loaded at once, so the file stays free to be replaced or deleted.
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(file, UriKind.Absolute);
                    image.EndInit();
                    previewImage.Source = image;
                    break;
                default:
                    previewFile.Text = Path.GetFileName(file);
                    break;
            }
            previewPanel.Visibility = Visibility.Visible;
        }

        private void previewFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (File.Exists(_fileToPreview))
                {
                    Process.Start(_fileToPreview);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this)?.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
