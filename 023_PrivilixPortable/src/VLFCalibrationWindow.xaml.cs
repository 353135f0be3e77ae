/*
 * Hosts a calibration view model bound to a device connection and starts it as soon as the window
 * is built. The window refuses to close until CanClose is set, which happens after the view
 * model's Apply succeeds or when the user agrees to close after Apply fails. Done applies with
 * false and saves the settings; Cancel applies with true. The view model is disposed when the
 * window closes.
 */
using JalvaRel.IO;
using Privilix.Portable.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Privilix.Portable
{
    public partial class VLFCalibrationWindow : Window
    {
        #region Methods

        public VLFCalibrationWindow(IDeviceConnection connection, string rootDirectory, VLFOptions options, int selectedChannel, double lineLength)
        {
            this.InitializeComponent();
            // The sync callback marshals ViewModel.Sync to the UI thread; it reads ViewModel when
            // called, after the assignment has completed.
            this.DataContext = this.ViewModel = new VLFCalibrationWindowViewModel(connection, rootDirectory, options, selectedChannel, () => { this.Dispatcher.Invoke(this.ViewModel.Sync); }, lineLength);

            // Start is async void, so the constructor does not wait, and any start error is shown
            // in a message box.
            this.Start();
        }

        public async void Start()
        {
            try
            {
                await this.ViewModel.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public bool CanClose { get; private set; }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancels every close attempt, including from the title bar, until CanClose is set.
            if (!this.CanClose)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            this.ViewModel.Dispose();
            base.OnClosed(e);
        }

        #endregion Methods

        public VLFCalibrationWindowViewModel ViewModel { get; }

        private async void b_done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ViewModel.Apply(false);

                // CanClose is set before DialogResult, whose assignment closes the dialog, so
                // OnClosing does not cancel it.
                this.CanClose = true;

                Privilix.Portable.Properties.Settings.Default.Save();

                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                // A trailing period is trimmed before the question is appended, so "Timeout."
                // becomes "Timeout. " plus the resource text; the default answer No keeps the
                // window open.
                if (MessageBox.Show(ex.Message.TrimEnd('.') + ". " + Privilix.Portable.Properties.Resources.VLFCloseWindow, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    this.CanClose = true;
                    this.Close();
                }
            }
        }

        private async void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ViewModel.Apply(true);

                this.CanClose = true;
                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                if (MessageBox.Show(ex.Message.TrimEnd('.') + ". " + Privilix.Portable.Properties.Resources.VLFCloseWindow, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    this.CanClose = true;
                    this.Close();
                }
            }
        }
    }
}
