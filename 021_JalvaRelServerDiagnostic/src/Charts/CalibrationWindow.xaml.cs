using System;
using System.Globalization;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Asks for the true amplitude of the calibration pulse now shown on a live channel; it starts
    /// with the measured one. OK with a positive number sets Amplitude and closes with true.
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        public CalibrationWindow(double amplitude)
        {
            InitializeComponent();
            Amplitude = amplitude;
            amplitudeBox.Text = amplitude.ToString(CultureInfo.CurrentCulture);
        }

        public double Amplitude { get; private set; }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(amplitudeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || value <= 0)
            {
                MessageBox.Show(Tools.Properties.Resources.Error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Amplitude = value;
            DialogResult = true;
        }
    }
}
