/*
 * Shows a device's battery gauge and GPS indicator, driven by a DeviceComplexInfo value. Assigning
 * Info runs ItemsSourceChanged. If neither GPS nor battery applies, it hides the whole control.
 * Otherwise it updates the battery section, then the GPS section, and each section hides itself
 * when unsupported. A double-click on the GPS icon opens a modal satellite window for Device, but
 * only when CanGetSateliteInfo is set.
 */
using Privilix.Portable.Battery;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Privilix.Portable
{
    /// <summary>
    /// Логика взаимодействия для BatteryControl.xaml
    /// </summary>
    public partial class BatteryControl : UserControl
    {
        public BatteryControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A plain field, not a dependency property, so changing it triggers no refresh; it only
        /// gates the double-click handler.
        /// </summary>
        private bool _canGetSateliteInfo;

        public bool CanGetSateliteInfo
        {
            get { return _canGetSateliteInfo; }
            set { _canGetSateliteInfo = value; }
        }

        public static readonly DependencyProperty DeviceProperty = DependencyProperty.Register(
            "Device",
             typeof(PortableDevice),
            typeof(BatteryControl),
            new FrameworkPropertyMetadata(null));

        public PortableDevice Device
        {
            get { return (PortableDevice)GetValue(DeviceProperty); }
            set { SetValue(DeviceProperty, value); }
        }

        /// <summary>
        /// The default instance claims battery support, but the change callback runs only when a
        /// new value is set, not for this default.
        /// </summary>
        public static readonly DependencyProperty InfoProperty = DependencyProperty.Register(
        "Info",
         typeof(DeviceComplexInfo),
        typeof(BatteryControl),
        new FrameworkPropertyMetadata(new DeviceComplexInfo { IsSupportingBaterry = true }, new PropertyChangedCallback(ItemsSourceChanged)));

        public DeviceComplexInfo Info
        {
            get { return (DeviceComplexInfo)GetValue(InfoProperty); }
            set { SetValue(InfoProperty, value); }
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BatteryControl)?.ItemsSourceChanged();
        }

        /// <summary>
        /// Being public, it can be run directly, for example after fields of the same Info instance
        /// change, since the callback fires only when a different value is assigned. Any exception
        /// is swallowed and the previous display stays.
        /// </summary>
        public void ItemsSourceChanged()
        {
            try
            {
                if (!Info.ShowGps && !Info.IsSupportingBaterry)
                {
                    Visibility = Visibility.Collapsed;
                    return;
                }
                if (Visibility != Visibility.Visible)
                {
                    Visibility = Visibility.Visible;
                }
                SetBatteryInfo();
                SetGpsInfo();
            }
            catch { }
        }

        /// <summary>
        /// Custom teal green used for charge levels above 25.
        /// </summary>
        readonly Color GREEN = Color.FromRgb(17, 136, 112);

        /// <summary>
        /// There are three GPS states: enabled shows the lit icon, supported but disabled shows the
        /// off icon, and unsupported collapses the section even when ShowGps is true.
        /// </summary>
        private void SetGpsInfo()
        {
            if (!Info.ShowGps)
            {
                gpsSelection.Visibility = Visibility.Collapsed;
                return;
            }
            else if (gpsSelection.Visibility != Visibility.Visible)
            {
                gpsSelection.Visibility = Visibility.Visible;
            }

            if (Info.IsGPSEnabled)
            {
                gpsImage.Source = GetImage("/Images/gps64.png");
                gpsImage.ToolTip = Properties.Resources.GPSConnected;
            }
            else if (Info.IsGPSSupported)
            {
                gpsImage.Source = GetImage("/Images/gps64_off.png");
                gpsImage.ToolTip = Properties.Resources.GPSDisconnected;
            }
            else if (gpsSelection.Visibility != Visibility.Collapsed)
            {
                gpsSelection.Visibility = Visibility.Collapsed;
            }
        }

        private BitmapImage GetImage(string resource)
        {
            return new BitmapImage(new Uri(resource, UriKind.Relative));
        }

        private void SetBatteryInfo()
        {

            if (!Info.IsSupportingBaterry)
            {
                batterySelection.Visibility = Visibility.Collapsed;
                return;
            }
            else if (batterySelection.Visibility != Visibility.Visible)
            {
                batterySelection.Visibility = Visibility.Visible;
            }

            // The reading is capped at 100 and forced to 100 when charged, so a raw 120 becomes
            // 100.
            int value = Info.Value;

            if (value > 100) value = 100;

            if (Info.IsCharged)
            {
                value = 100;
            }

            text.Text = value.ToString();

            // While charging, the gauge spins indeterminately and the charging image replaces the
            // number. Once charged, it stops spinning and fills to 100. In every other case the
            // number is shown and the gauge fills to the value.
            if (Info.IsCharging || Info.IsCharged)
            {
                if (!sprocket.IsIndeterminate && !Info.IsCharged)
                {
                    sprocket.IsIndeterminate = true;
                }
                else if (Info.IsCharged && sprocket.IsIndeterminate)
                {
                    sprocket.IsIndeterminate = false;
                }
                if (Info.IsCharged)
                {
                    sprocket.Value = value;
                }
                if (text.Visibility == Visibility.Visible)
                    text.Visibility = Visibility.Collapsed;
                if (image.Visibility == Visibility.Collapsed)
                    image.Visibility = Visibility.Visible;
            }
            else
            {
                if (image.Visibility == Visibility.Visible)
                    image.Visibility = Visibility.Collapsed;

                if (text.Visibility == Visibility.Collapsed)
                    text.Visibility = Visibility.Visible;

                if (sprocket.IsIndeterminate)
                {
                    sprocket.IsIndeterminate = false;
                }
                sprocket.Value = value;
            }

            // An error turns the ticks red. Otherwise values up to 25 turn orange and higher ones
            // the custom green, so 20 is orange and 26 is green.
            if (Info.IsError)
            {
                sprocket.TickColor = Colors.Red;
            }
            else if (value <= 25 && sprocket.TickColor != Colors.Gold)
            {
                sprocket.TickColor = Colors.Orange;
            }
            else if (value > 25 && sprocket.TickColor != GREEN)
            {
                sprocket.TickColor = GREEN;
            }

            // The tooltip uses the raw Info.Value, not the clamped one, so a reading of 120 shows
            // 100 on the gauge but 120% here; an error adds a further sentence.
            string tooltip = string.Empty;

            if (Info.IsCharging)
            {
                tooltip += $"{Properties.Resources.BAT_IsCharging}.";
            }
            else
            {
                tooltip += $"{Properties.Resources.BAT_Charge} {Info.Value}%.";
            }

            if (Info.IsError)
            {
                tooltip += $" {Properties.Resources.BAT_Error}.";
            }

            batterySelection.ToolTip = tooltip;
        }

        /// <summary>
        /// Only a multi-click (ClickCount above 1) opens the window, and only when both
        /// CanGetSateliteInfo and ShowGps hold. The window is modal and owned by the hosting
        /// window, and errors appear in a message box titled after that window.
        /// </summary>
        private void gpsImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1 && CanGetSateliteInfo)
                {
                    if (Info.ShowGps)
                    {
                        var window = new SateliteWindow(Device);
                        window.Owner = Window.GetWindow(this);
                        window.ShowDialog();
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }


}
