using System;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// An overlay that covers its area while work runs and shows the work's message and progress.
    /// </summary>
    public partial class DownloadControl : UserControl
    {
        public DownloadControl()
        {
            InitializeComponent();
        }

        public bool IsBusy
        {
            get => Visibility == Visibility.Visible;
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the message and the progress in percent (a running bar without a value when
        /// indeterminate); callable from any thread.
        /// </summary>
        public void Append(string text, double progress, bool isIndeterminate)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Append(text, progress, isIndeterminate)));
                return;
            }
            textBox.Text = text;
            progressBar.IsIndeterminate = isIndeterminate;
            progressBar.Value = progress;
        }
    }
}
