/*
 * Shows the fields of an stSetup in five combo boxes and writes the chosen indices back. Assigning
 * Setup fills the combos. Done stores the selections in the setup and closes with DialogResult
 * true. Cancel closes with false and leaves the setup as it was. The threshold combos get their
 * items only in Window_Loaded, so the selection is pushed again there.
 */
using JalvaRel.Configuration;
using JalvaRel.Data.I3;
using Privilix.Portable.Properties;
using System.Windows;
using System.Windows.Controls;

namespace Privilix.Portable.Plugins
{
    /// <summary>
    /// Логика взаимодействия для I3SetupWindow.xaml
    /// </summary>
    public partial class I3SetupWindow : Window
    {
        stSetup setup;
        public stSetup Setup
        {
            get
            {
                return setup;
            }
            set
            {
                setup = value;
                PushData();
            }
        }

        private void PushData()
        {
            // Each combo's item index is stored as the field's number, so the item order must
            // match the enum and byte values.
            ScaleModeCombo.SelectedIndex = (int)setup.scaleMode;
            // Index 0 is the I3No entry, and indices 1 to 7 are rows 0 to 6 of
            // I3Browser.Thresholds, so a stored warning of 3 selects row 2.
            WarningModeCombo.SelectedIndex = setup.thresholds.warning;
            AlarmModeCombo.SelectedIndex = setup.thresholds.alarm;

            BuzzerCombo.SelectedIndex = setup.buzzer_enable;
            MeasureCombo.SelectedIndex = setup.full_measure;
        }

        private bool PopData()
        {
            // With no selection the index is -1, and the byte cast turns it into 255.
            setup.scaleMode = (ScaleModeType)((byte)ScaleModeCombo.SelectedIndex);
            setup.full_measure = (byte)MeasureCombo.SelectedIndex;
            setup.buzzer_enable = (byte)BuzzerCombo.SelectedIndex;
            setup.thresholds.warning = (byte)WarningModeCombo.SelectedIndex;
            setup.thresholds.alarm = (byte)AlarmModeCombo.SelectedIndex;
            // This always returns true, so the done button always closes the window.
            return true;
        }

        public I3SetupWindow()
        {
            InitializeComponent();
        }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            if (PopData())
            {
                DialogResult = true;
                Close();
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WarningModeCombo.Items.Add(Properties.Resources.I3No);
            AlarmModeCombo.Items.Add(Properties.Resources.I3No);

            for (int n = 0; n < 7; n++)
            {
                // Only columns 2 and 1 of each row are shown here, column 2 in dBuV and column 1
                // in dBmV.
                string s = Properties.Resources.I3Acoustic + ": " + I3Browser.Thresholds[n, 2].ToString() + " " + Properties.Resources.I3Unit_dBuV
                    + ", " + Properties.Resources.I3TEV + ": " + I3Browser.Thresholds[n, 1].ToString() + " " + Properties.Resources.I3Unit_dBmV;

                WarningModeCombo.Items.Add(s);
                AlarmModeCombo.Items.Add(s);
            }

            // The threshold lists are filled only now, so select the stored values again.
            PushData();
        }
    }
}
