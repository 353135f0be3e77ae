using System;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// A modal window that shows how far a long job on another thread is (Progress, %, settable from any thread) and
    /// lets the user ask it to stop (Abort).
    /// </summary>
    public partial class ProgressWindow : Window
    {
        private double _progress;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The user asked the job to stop.
        /// </summary>
        public event EventHandler Abort;

        public double Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                if (Dispatcher.CheckAccess())
                    progressBar.Value = value;
                else
                    Dispatcher.BeginInvoke(new Action(() => progressBar.Value = _progress));
            }
        }

        private void abort_Click(object sender, RoutedEventArgs e)
        {
            abort.IsEnabled = false;
            Abort?.Invoke(this, EventArgs.Empty);
        }
    }
}
