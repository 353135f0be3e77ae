/*
 * Dialog that edits a PDReportSettings bound as its DataContext and closes in one of three ways:
 * OK, Cancel, or Defaults, which also returns true.
 */
using System;

namespace Privilix.Portable.Reporting {
    public partial class PDReportSettingsWindow {
        private readonly PDReportSettings _settings;

        public PDReportSettingsWindow(PDReportSettings settings) {
            this.InitializeComponent();
            this._settings = settings;
            this.DataContext = this._settings;
        }

        private void ok_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.DialogResult = new Boolean?(true);
        }

        private void cancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.DialogResult = new Boolean?(false);
        }

        public Boolean DefaultSettings {
            get;
            set;
        }

        /// <summary>
        /// Since Defaults also gives a true result, callers must read DefaultSettings to tell it
        /// apart from OK.
        /// </summary>
        private void defaults_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.DefaultSettings = true;
            this.DialogResult = new Boolean?(true);
        }
    }
}
