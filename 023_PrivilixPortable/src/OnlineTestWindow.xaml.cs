/*
 * Drives a live monitoring window for a device connection. The constructor hands window methods to
 * the view model as callbacks: a sync hook that refreshes the PRPD chart and queues work on the
 * dispatcher, a per-value hook that animates the 3D channel view and refreshes trends, and a clear
 * hook. A one-second timer either moves the playback slider or blinks the record indicator and
 * refreshes the selected template. Closing can prompt about an active recording, then stops the
 * timer and disposes the view model. Report and export are static, taking a view model and parent
 * window, and single measurement hands its result to the owning main window.
 */
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using Privilix.Portable.DataModel;
using Privilix.Portable.ViewModels;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Xps;

namespace Privilix.Portable
{
    /// <summary>
    /// Логика взаимодействия для OnlineTestWindow.xaml
    /// </summary>
    public partial class OnlineTestWindow : Window
    {
        /// <summary>
        /// Each tick either moves the playback slider or flips the record indicator between opacity
        /// 1 and 0.5, so one full blink takes two seconds.
        /// </summary>
        public DispatcherTimer Timer { get; } = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// The window starts at 80% of the primary screen, for example 1536 by 864 on a 1920 by
        /// 1080 screen.
        /// </summary>
        public OnlineTestWindow(IDeviceConnection connection, MeasureInfo measure = null)
        {
            InitializeComponent();

            Width = SystemParameters.PrimaryScreenWidth * 0.8;
            Height = SystemParameters.PrimaryScreenHeight * 0.8;

            // InitializeComponent has to run before this line, because the callbacks handed to the
            // view model use named elements such as prpd, channel3d and trendGroup.
            var appViewModel = new OnlineTestWindowViewModel(connection, measure, SyncCallback, Properties.Settings.Default.WorkingDirectory, OnlineValueChangedCallback) { ClearCallback = new Action(Clear) };
            var viewModel = appViewModel;

            ViewModel = viewModel;
            DataContext = appViewModel;
            // Init is async void, so the constructor returns before initialization ends, and its
            // errors appear as a message box rather than escaping from the constructor.
            Init();

            // The timer starts while Init may still be running, so early ticks can see a view
            // model that is not ready; TimerTick's catch absorbs any error from them.
            Timer.Tick += (s, e) => TimerTick();
            Timer.Start();

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Playback never overwrites the slider while the user drags it. In live mode the indicator
        /// blinks only while recording, and otherwise is set back to full opacity so a blink is
        /// never left dimmed.
        /// </summary>
        private void TimerTick()
        {
            try
            {
                if (ViewModel.IsPlayback)
                {
                    if (!IsSliding)
                    {
                        ViewModel.UpdateSlider();
                    }
                }
                else
                {
                    if (ViewModel.IsRecording)
                    {
                        if (rec.Opacity < 1)
                        {
                            rec.Opacity = 1;
                        }
                        else
                        {
                            rec.Opacity = 0.5;
                        }
                    }
                    else
                    {
                        if (rec.Opacity < 1)
                        {
                            rec.Opacity = 1;
                        }
                    }

                    // The selected template refreshes once per tick, only in live mode.
                    ViewModel.SelectedTemplate?.Refresh();
                }
            }
            catch
            {

            }
        }



        /// <summary>
        /// The PRPD chart refreshes only while visible. BeginInvoke then queues the view model's
        /// callback with its arguments on this window's dispatcher and returns without waiting for
        /// it.
        /// </summary>
        private void SyncCallback(Action<MonitorDataObtainedEventArgs, MonitorData> callback, MonitorDataObtainedEventArgs e, MonitorData data)
        {
            try
            {
                if (prpd.IsVisible)
                {
                    prpd.Refresh(ViewModel.Buffer.Prpd);
                }

                Dispatcher.BeginInvoke(callback, e, data);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// For each new monitoring value, animates the descriptor's channel in the 3D view using
        /// the selected PD channel from settings, then redraws the trend group.
        /// </summary>
        public void OnlineValueChangedCallback(MonitorDataObtainedEventArgs e)
        {
            channel3d.Animate(e.Descriptor, ViewModel.Settings.SelectedPdChannel);
            trendGroup.Refresh();
        }

        /// <summary>
        /// At startup no clear callback is passed; the restart, settings and single-measurement
        /// paths pass Clear.
        /// </summary>
        private async void Init()
        {
            try
            {
                await ViewModel.InitAsync(true, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public OnlineTestWindowViewModel ViewModel { get; }

        /// <summary>
        /// Because this override is async void, WPF reads e.Cancel once the method first yields.
        /// The Cancel answer sets it before any await, so the close is stopped. After an awaited
        /// ToggleRecording, base.OnClosing and the cleanup in finally run only after the method has
        /// already returned to WPF.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            try
            {
                var cancel = false;
                try
                {
                    if (ViewModel.IsOnline && ViewModel.IsRecording)
                    {
                        // The prompt appears only while online and recording: Yes calls
                        // ToggleRecording before closing, No closes without calling it, and Cancel
                        // keeps the window open.
                        var dlgres = MessageBox.Show(Properties.Resources.RecordingSave, Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (dlgres == MessageBoxResult.Cancel)
                        {
                            cancel = true;
                            e.Cancel = cancel;
                            return;
                        }
                        if (dlgres == MessageBoxResult.Yes)
                        {
                            await ViewModel.ToggleRecording();
                        }
                    }

                    base.OnClosing(e);
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    // The cancel flag keeps the timer and view model alive when the user cancels;
                    // every other path, including an exception, stops the timer and disposes the
                    // view model.
                    if (!cancel)
                    {
                        Timer.Stop();
                        ViewModel.Dispose();
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                base.OnClosed(e);
            }
            catch
            {
                // ignore
            }
        }

        public void Clear()
        {
            channel3d.Clear();
        }

        private async void settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog gets the current settings and the path of the settings file.
                var window = new OnlineTestSettingsWindow(ViewModel.Settings, ViewModel.SettingsPath) { Owner = this };
                // Settings are replaced only when the dialog returns true; the view model is then
                // reinitialized with Clear so the 3D view starts empty.
                if (window.ShowDialog() == true)
                {
                    ViewModel.Settings = window.ViewModel.Settings;
                    await ViewModel.InitAsync(true, Clear);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private async void rec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.ToggleRecording();
                // Running a tick at once updates the record indicator without waiting up to a
                // second.
                TimerTick();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Space clears the 3D view and Escape closes through OnClosing, so the recording prompt
        /// still applies; base handling runs for every key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Space)
                {
                    Clear();
                }

                if (e.Key == Key.Escape)
                {
                    Close();
                }

                base.OnKeyDown(e);
            }
            catch
            {
                // ignore
            }
        }

        private void playPause_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.TogglePausePlay();

            // After the toggle, the 3D view is paused exactly when the view model reports CanPlay.
            if (ViewModel.CanPlay)
            {
                channel3d.IsPaused = true;
            }
            else
            {
                channel3d.IsPaused = false;
            }
        }

        /// <summary>
        /// Set by a left press on the slider and cleared by the first mouse move with the left
        /// button released; while set, TimerTick leaves the slider alone.
        /// </summary>
        public bool IsSliding { get; set; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (IsSliding && e.LeftButton != MouseButtonState.Pressed)
            {
                IsSliding = false;
            }

            base.OnMouseMove(e);
        }

        private void slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed && !IsSliding)
                {
                    IsSliding = true;
                    var pos = e.GetPosition(slider);
                    // Scale receives the click's X, the slider's pixel range 0 to ActualWidth and
                    // its value range Minimum to Maximum, and the result is pushed to the view
                    // model at once.
                    var val = OnlineTestWindowViewModel.Scale(pos.X, 0, slider.ActualWidth, slider.Minimum, slider.Maximum);

                    ViewModel.SVal = val;
                    ViewModel.UpdateSlider();
                }
            }
            catch
            {
                // ignore
            }
        }

        private async void exportXslx_Click(object sender, RoutedEventArgs e)
        {
            await ExportXlsx(ViewModel, this);
        }

        /// <summary>
        /// The folder of the entry assembly, used as the fallback template folder.
        /// </summary>
        public static string GetBaseDir()
        {
            var executePath = Assembly.GetEntryAssembly().Location;
            var entryDir = new FileInfo(executePath);
            return entryDir.Directory.FullName;
        }

        /// <summary>
        /// An empty setting or a folder that no longer exists falls back to report-templates beside
        /// the executable.
        /// </summary>
        private static string GetTemplatePath()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.OnlineTestTemplatePath) || !Directory.Exists(Properties.Settings.Default.OnlineTestTemplatePath))
            {
                return Path.Combine(GetBaseDir(), "report-templates");
            }

            return Properties.Settings.Default.OnlineTestTemplatePath;
        }

        private async void report_Click(object sender, RoutedEventArgs e)
        {
            await Report(ViewModel, this);
        }

        /// <summary>
        /// The default file name is the window's resource title joined by a hyphen to the
        /// measurement time, passed through MakeValidFileName; errors appear with the parent
        /// window's title.
        /// </summary>
        public static async Task ExportXlsx(OnlineTestWindowViewModel model, Window parent)
        {
            try
            {
                SaveFileDialog dialog = new SaveFileDialog
                {
                    DefaultExt = ".xlsx",
                    Filter = "XLSX (.xlsx)|*.xlsx",
                    FileName = DeviceFolder.MakeValidFileName(string.Format("{0}-{1}", Properties.Resources.OnlineTestWindow, model.CurrentMeasure.Time))
                };

                if (dialog.ShowDialog() == true)
                {
                    await model.ExportXlsxAsync(dialog.FileName, model.CurrentMeasure);
                }
            }
            catch (Exception r)
            {
                MessageBox.Show(r.Message, parent.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static async Task Report(OnlineTestWindowViewModel model, Window parent)
        {
            try
            {
                // The template is chosen first; cancelling either dialog ends the method without
                // writing a file or changing settings.
                OpenFileDialog dialogTemplate = new OpenFileDialog
                {
                    Title = Properties.Resources.OnlineTestReportTemplate,
                    Filter = "DOCX (.docx)|*.docx",
                    InitialDirectory = GetTemplatePath()
                };

                if (dialogTemplate.ShowDialog() == true)
                {
                    SaveFileDialog dialog = new SaveFileDialog
                    {
                        DefaultExt = ".docx",
                        Filter = "DOCX (.docx)|*.docx",
                        FileName = DeviceFolder.MakeValidFileName(string.Format("{0}-{1}", Properties.Resources.OnlineTestWindow, model.CurrentMeasure.Time))
                    };

                    // The output dialog opens in the last report folder if it still exists,
                    // otherwise in the user's documents folder.
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.OnlineTestReportPath) && Directory.Exists(Properties.Settings.Default.OnlineTestReportPath))
                    {
                        dialog.InitialDirectory = Properties.Settings.Default.OnlineTestReportPath;
                    }
                    else
                    {
                        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }

                    if (dialog.ShowDialog() == true)
                    {
                        await model.ReportAsync(model.CurrentMeasure, dialogTemplate.FileName, dialog.FileName);

                        // Both folders are remembered only after the report has been written; the
                        // settings are saved on a worker thread.
                        Properties.Settings.Default.OnlineTestTemplatePath = Path.GetDirectoryName(dialogTemplate.FileName);
                        Properties.Settings.Default.OnlineTestReportPath = Path.GetDirectoryName(dialog.FileName);
                        await Task.Run(() =>
                        {
                            Properties.Settings.Default.Save();
                        });

                        PreviewFile(dialog.FileName);
                    }
                }
            }
            catch (Exception r)
            {
                MessageBox.Show(r.Message, parent.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void PreviewFile(string filename)
        {
            try
            {
                // Quoting keeps a path with spaces as one argument to explorer.exe; the using
                // block only releases the process handle without waiting, and any failure to start
                // is ignored.
                using (Process.Start("explorer.exe", "\"" + filename + "\""))
                {

                }
            }
            catch
            {
                // ignore
            }
        }

        private async void restart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.InitAsync(true, Clear);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void single_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsBusy stays true for the whole flow, and finally clears it even on error.
                ViewModel.IsBusy = true;
                // Every connection is stopped before SingleWindow works with the current
                // connection.
                await ViewModel.StopAllConnections();

                ViewModel.Info = Properties.Resources.SingleMeasurement;
                var is_done = false;
                DeviceFolder folder = null;
                // A DeviceFolder connection is itself the target folder for loading.
                if(ViewModel.CurrentConnecrion is DeviceFolder folder1)
                {
                    folder = folder1;
                }
                DateTime measureTime = DateTime.MinValue;
                var window = new SingleWindow(ViewModel.CurrentConnecrion) { Owner = this };
                window.ShowDialog();

                measureTime = window.ReadTime;
                // A completed run on a PortableDevice takes the folder from the view model's
                // recording folder. Any other completed run also counts as done if ReadTime is
                // set, that is, not DateTime.MinValue.
                if (window.IsDone && ViewModel.CurrentConnecrion is PortableDevice)
                {
                    is_done = true;
                    ViewModel.GetRecFolder();
                    folder = ViewModel.RecFolder; 
                }
                else if (window.IsDone && window.ReadTime != DateTime.MinValue)
                {
                    is_done = true;
                }

                // Loading needs both a result and a folder, and runs only when the owner is a
                // MainWindow; ReadOne receives the time and folder as an object array.
                if (is_done && folder != null)
                {
                    if(Owner is MainWindow wnd)
                    {
                        ViewModel.Info = Properties.Resources.MeasureLoading;
                        await wnd.ReadOne(new object[] { measureTime, folder });
                    }
                }

                // The view model is reinitialized whether or not a measurement was loaded.
                await ViewModel.InitAsync(true, Clear);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ViewModel.IsBusy = false;
            }
        }
    }
}
