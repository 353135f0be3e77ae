using System;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// An overlay that covers its area while work runs and shows the work's message and progress; both
    /// are set from any thread (the work's own, too).
    /// </summary>
    public partial class DownloadControl : UserControl
    {
        private bool _isBusy;

        public DownloadControl()
        {
            InitializeComponent();
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnUiThread(() => Visibility = value ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Shows the message and the progress in percent (a running bar without a value when
        /// indeterminate).
        /// </summary>
        public void Append(string text, double progress, bool isIndeterminate)
        {
            OnUiThread(() =>
            {
                textBox.Text = text;
                progressBar.IsIndeterminate = isIndeterminate;
                progressBar.Value = progress;
            });
        }

        private void OnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }
    }
}
