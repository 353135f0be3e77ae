using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Acoustic PD source location of a device (ItemsSource, at least four sensors with location
    /// info): AcousticLocationTool solves the arrival-time equations on a worker thread, the
    /// progress bar follows it and the located points are drawn in the part's cube with the
    /// sensors.
    /// </summary>
    public partial class ACLocationControl : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(AcousticDevice), typeof(ACLocationControl), new FrameworkPropertyMetadata(null, ItemsSourceChanged));

        public ACLocationControl()
        {
            InitializeComponent();
        }

        public AcousticDevice ItemsSource
        {
            get { return (AcousticDevice)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static async void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ACLocationControl)d;
            var device = e.NewValue as AcousticDevice;
            if (device == null || !device.HasLocationInfo)
                return;
            try
            {
                var tool = new AcousticLocationTool();
                tool.Progress += control.Tool_Progress;
                var points = await Task.Run(() => tool.Solve(device));
                if (control.ItemsSource == device)
                    control.cube.Draw(device.LocationInfo, points);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Draws points located elsewhere (a device's own location result) with the device's sensors;
        /// nothing is solved, so the progress bar stays hidden.
        /// </summary>
        public void Draw(AcousticDevice device, IEnumerable<SensorPoint> points)
        {
            progress.Visibility = Visibility.Collapsed;
            cube.Draw(device.LocationInfo, points);
        }

        private void Tool_Progress(object sender, LocationProgressEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                progress.IsIndeterminate = e.IsIndeterminate;
                progress.Value = e.Progress;
            }));
        }
    }
}
