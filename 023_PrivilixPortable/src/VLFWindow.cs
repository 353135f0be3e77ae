/*
 * Shows live or played-back monitoring data for one device connection through a
 * VLFWindowViewModel, which gets DataCallback and Sync as callbacks for pushing pulses and
 * refreshes into the window's controls. The constructor wires up view-model events, cable-designer
 * events and a one-second DispatcherTimer that blinks the record indicator or moves the playback
 * slider. Designer edits write the tree's maximum distance into LineLenght. Changes to LineLenght
 * or ShortFactor rescale the tree distances, and _canHandleDistanceChange keeps those two paths
 * from feeding each other. On closing, the window saves the database and settings, may finish a
 * recording, then stops the timer and disposes the view model on a worker thread.
 */
using JalvaRel.Data;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Charts;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Privilix.Portable
{
    public partial class VLFWindow : Window
    {
        /// <summary>
        /// False only while CableParametersChanged rescales the tree, so designer refresh events
        /// raised during the rescale do not write LineLenght back. Its finally block sets the flag
        /// to true again.
        /// </summary>
        public bool _canHandleDistanceChange = true;

        /// <summary>
        /// The view model is created and assigned before SetUnits and the event handlers run,
        /// because they all read this.ViewModel. In playback mode Restart starts InitAsync without
        /// waiting for it.
        /// </summary>
        public VLFWindow(JalvaRel.IO.IDeviceConnection connection, Privilix.Portable.DataModel.MeasureInfo measure)
        {
            this.InitializeComponent();
            this.prpd.TriggerTdrText = Privilix.Portable.Properties.Resources.TriggerTdrText;
            // The window takes 90% of the primary screen; for example, 1920x1080 gives 1728x972.
            this.Width = SystemParameters.PrimaryScreenWidth * 0.9;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.9;
            this.DataContext = this.ViewModel = new Privilix.Portable.ViewModels.VLFWindowViewModel(connection, DataCallback, Sync, measure);
            this.ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            this.ViewModel.ClearNeeded += ViewModel_ClearNeeded;
            this.SetUnits();
            this.Timer.Tick += (s, e) => this.TimerTick();
            this.Timer.Start();
            this.cableControl.designer.DataRefreshNeeded += designer_DataRefreshNeeded;
            this.cableControl.designer.ElementAction += designer_ElementAction;
            this.ViewModel.PlayerOverflow += ViewModel_PlayerOverflow;
            if (this.ViewModel.IsPlayback)
                this.Restart();
        }

        /// <summary>
        /// Ticks on the UI thread once per second and drives TimerTick.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer Timer { get; } = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        /// <summary>
        /// Returns the folder that holds the entry assembly's executable.
        /// </summary>
        public static string GetBaseDir()
        {
            var fi = new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            return fi.Directory.FullName;
        }

        /// <summary>
        /// Falls back to report-templates-vlf under the executable's folder when the saved setting
        /// is empty or points to a folder that no longer exists.
        /// </summary>
        static string GetTemplatePath()
        {
            if (string.IsNullOrEmpty(Privilix.Portable.Properties.Settings.Default.OnlineTestTemplatePathVLF) ||
                !Directory.Exists(Privilix.Portable.Properties.Settings.Default.OnlineTestTemplatePathVLF))
                return Path.Combine(GetBaseDir(), "report-templates-vlf");
            else
                return Privilix.Portable.Properties.Settings.Default.OnlineTestTemplatePathVLF;
        }

        /// <summary>
        /// Two dialogs appear in turn, first for the template and then for the output file, and
        /// cancelling either one ends the method without doing anything. Any exception is shown in
        /// a message box titled with the parent window's title.
        /// </summary>
        public static async Task Report(Privilix.Portable.ViewModels.VLFWindowViewModel model,
            Window parent)
        {
            try
            {
                var dialogTemplate = new OpenFileDialog
                {
                    Title = Privilix.Portable.Properties.Resources.OnlineTestReportTemplate,
                    Filter = "DOCX (.docx)|*.docx",
                    InitialDirectory = GetTemplatePath()
                };

                if (dialogTemplate.ShowDialog().GetValueOrDefault())
                {
                    // The default file name is the window resource text and the measurement time
                    // joined by a hyphen, passed through MakeValidFileName.
                    var dialog = new SaveFileDialog
                    {
                        DefaultExt = ".docx",
                        Filter = "DOCX (.docx)|*.docx",
                        FileName = Privilix.Portable.DataModel.DeviceFolder.MakeValidFileName(
                            string.Format("{0}-{1}",
                            Privilix.Portable.Properties.Resources.VLFWindow,
                            model.CurrentMeasure.Time))
                    };

                    // Uses the last report folder if it still exists, otherwise the user's
                    // Personal folder.
                    if (!string.IsNullOrEmpty(Privilix.Portable.Properties.Settings.Default.OnlineTestReportPathVLF)
                        && Directory.Exists(Privilix.Portable.Properties.Settings.Default.OnlineTestReportPathVLF))
                        dialog.InitialDirectory = Privilix.Portable.Properties.Settings.Default.OnlineTestReportPathVLF;
                    else
                        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    if (dialog.ShowDialog().GetValueOrDefault())
                    {

                        await model.ReportAsync(model.CurrentMeasure, dialogTemplate.FileName,
                            dialog.FileName);

                        // The folders of both chosen files are saved only after the report
                        // succeeds, so the next report opens its dialogs there.
                        Privilix.Portable.Properties.Settings.Default.OnlineTestTemplatePathVLF =
                            Path.GetDirectoryName(dialogTemplate.FileName);
                        Privilix.Portable.Properties.Settings.Default.OnlineTestReportPathVLF =
                            Path.GetDirectoryName(dialog.FileName);

                        // The settings are saved on a thread-pool thread so the UI thread does not
                        // wait for the disk write.
                        await Task.Run(() => Privilix.Portable.Properties.Settings.Default.Save());

                        PreviewFile(dialog.FileName);
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, parent.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the file through explorer.exe with the path in quotes so spaces survive. The
        /// returned process object is disposed at once, and any failure is ignored.
        /// </summary>
        private static void PreviewFile(string filename)
        {
            try
            {
                using (var proc = System.Diagnostics.Process.Start("explorer.exe", "\"" + filename + "\"")) { }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs Clear on the window's thread and blocks the thread that raised
        /// the event until Clear finishes.
        /// </summary>
        void ViewModel_PlayerOverflow(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke
                (
                    new Action
                    (
                        () =>
                        {
                            this.Clear();
                        }
                    )
                );
        }

        /// <summary>
        /// Ignored while _canHandleDistanceChange is false.
        /// </summary>
        void designer_DataRefreshNeeded(object sender, EventArgs e)
        {
            if (_canHandleDistanceChange)
                this.ViewModel.LineLenght = this.cableControl.designer.Tree.MaxDistance();
        }

        /// <summary>
        /// Opens the calibration dialog modally with the current connection, options, channel and
        /// line length. After OK, it applies only the results the dialog marks for saving whose
        /// values are not NaN.
        /// </summary>
        private void calibration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var wnd = new VLFCalibrationWindow(this.ViewModel.CurrentConnecrion, this.ViewModel.RootDirectory, this.ViewModel.Options,
                     (int)this.ViewModel.SelectedChannel, this.ViewModel.LineLenght)
                {
                    Owner = this
                };

                if (wnd.ShowDialog().GetValueOrDefault())
                {
                    if (wnd.ViewModel.SaveVop && !double.IsNaN(wnd.ViewModel.Vop))
                    {
                        this.ViewModel.ShortFactor = wnd.ViewModel.Vop;
                        this.ViewModel.SaveDatabase();
                    }

                    if (wnd.ViewModel.SaveAtt && !double.IsNaN(wnd.ViewModel.Att))
                    {
                        // Att is a percentage, so 40 becomes 0.4 before it is turned into
                        // CalibrationFactor together with the line length. The percentage itself
                        // is stored only when it lies in (0, 100], but values outside that range
                        // still feed the factor.
                        double factor = wnd.ViewModel.Att / 100.0;
                        this.ViewModel.Options.CalibrationFactor = this.ViewModel.CalculateAttenuationFactor(factor, this.ViewModel.LineLenght);
                        if (wnd.ViewModel.Att > 0.0 && wnd.ViewModel.Att <= 100.0)
                            this.ViewModel.Options.AttenuationFactorPercent = wnd.ViewModel.Att;
                        this.ViewModel.SaveOptions(true);
                    }

                    // If the calibration saved a recording file and a recording folder exists, a
                    // MeasureInfo for that file is added to the folder's measures.
                    if (!string.IsNullOrEmpty(wnd.ViewModel.SavedFilePath) && File.Exists(wnd.ViewModel.SavedFilePath) && this.ViewModel.RecFolder != null)
                    {
                        this.ViewModel.RecFolder.Measures.Add(new Privilix.Portable.DataModel.MeasureInfo(this.ViewModel.RecFolder, wnd.ViewModel.SavedFileTime, false));
                    }
                    this.ViewModel.OnCalibrationFinished(true);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles only double-clicks (ClickCount &gt; 1) on the cable designer. It fills an
        /// ElementAddSettings from the clicked element or from the clicked distance, shows the
        /// add/edit dialog, and applies the result to the tree.
        /// </summary>
        private void designer_ElementAction(object sender, ElementActionEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                {
                    var data = new ElementAddSettings();
                    if (this.cableControl.designer.SensorNames != null)
                    {
                        // Gathers every sensor already assigned anywhere in the tree, so sensors
                        // in use are left out of the choices.
                        var existing = this.cableControl.designer.Tree.Items.SelectMany(
                            i => i.AllItems()).SelectMany(i => i.Settings.Sensors).ToArray();
                        // A sensor counts as in use only when both Key and Channel match. The
                        // Where is lazy, so it is evaluated when the dialog reads Sensors.
                        data.Sensors = this.cableControl.designer.SensorNames.Where(
                            n => !existing.Any(s => s.Key == n.Key && s.Channel == n.Channel));
                    }
                    // For an existing element, the dialog is filled from that element. Its own
                    // sensor is added back to the choices, because the filter above removed it as
                    // in use.
                    if (e.Tag.IsElement)
                    {
                        data.Title = e.Tag.Current.Settings.Title;
                        // Exit is true when the element has more than one child.
                        data.Exit = e.Tag.Current.Items.Count > 1;
                        if (e.Tag.Current.Settings.Sensors.Count > 0)
                        {
                            data.Sensor = true;
                            data.SelectedSensor = this.cableControl.designer.SensorNames?.FirstOrDefault(
                                s => s.Channel == e.Tag.Current.Settings.Sensors[0].Channel &&
                                    s.Key == e.Tag.Current.Settings.Sensors[0].Key);
                            if (data.SelectedSensor != null && data.Sensors != null)
                                data.Sensors = data.Sensors.Concat(new[] { data.SelectedSensor });
                        }
                        data.Distance = e.Tag.Current.Distance;
                        data.JointType = e.Tag.Current.JointType;
                    }
                    else
                        data.Distance = Math.Round(e.Distance, 1);


                    // Without a preset sensor, the first available one is selected by default.
                    if (data.Sensors != null && data.SelectedSensor == null)
                        data.SelectedSensor = data.Sensors.FirstOrDefault();

                    // The third argument is true only for existing elements of type MeasureObject
                    // or DistributionNode.
                    var wnd = new GISLocationWindowAdd(data, false, e.Tag.IsElement &&
                        (e.Tag.Current.Type == LocationTreeItemType.MeasureObject || e.Tag.Current.Type == LocationTreeItemType.DistributionNode));
                    wnd.Owner = Window.GetWindow(this);
                    if (wnd.ShowDialog().GetValueOrDefault())
                    {
                        if (e.Tag.IsElement && data.Remove)
                            e.Tag.Current.Remove();
                        else
                        {
                            var node = e.Tag.Current;
                            if (e.Tag.IsElement)
                            {
                                // Moving an element reduces its first child's distance by the same
                                // amount; for example, moving a node from 100 to 120 gives a diff
                                // of 20, and a child at 50 becomes 30.
                                var diff = data.Distance - node.Distance;
                                if (diff != 0.0)
                                {
                                    var children = node.Items.FirstOrDefault();
                                    if (children != null)
                                        children.Distance -= diff;
                                }
                                node.Distance = data.Distance;
                            }
                            else
                                node = e.Tag.Current.Insert(data.Exit ? null : e.Tag.Next, data.Distance);

                            node.Settings.Title = data.Title;
                            // Sensors are replaced, not merged: the list is cleared and then at
                            // most one sensor is added.
                            node.Settings.Sensors.Clear();
                            node.JointType = data.JointType;
                            if (data.Sensor && data.SelectedSensor != null)
                                node.Settings.Sensors.Add(new SensorDefinition
                                {
                                    Channel = data.SelectedSensor.Channel,
                                    Key = data.SelectedSensor.Key
                                });
                        }
                        // After any change, the parents are linked again, the tree is redrawn, and
                        // LineLenght is recalculated from the maximum distance.
                        this.ViewModel.Tree.SetParentsDown();
                        this.cableControl.designer.Draw(this.cableControl.designer.Tree);
                        this.ViewModel.LineLenght = this.cableControl.Tree.MaxDistance();
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rescales every tree item so that the tree's maximum distance matches the new LineLenght,
        /// using koef = old maximum / LineLenght. For example, an old maximum of 2000 and a new
        /// length of 1000 give koef 2, so an item at 500 moves to 250. It returns without changes
        /// when the tree is null or either length is zero, which avoids dividing by zero.
        /// Exceptions are swallowed.
        /// </summary>
        private void CableParametersChanged()
        {
            try
            {
                this._canHandleDistanceChange = false;
                if (this.ViewModel.Tree == null)
                    return;

                var oldLength = this.ViewModel.Tree.MaxDistance();
                if (oldLength == 0 || this.ViewModel.LineLenght == 0)
                    return;

                var koef = oldLength / this.ViewModel.LineLenght;

                // Distinct makes sure an item reached both as a top-level item and through
                // AllItems is divided only once.
                foreach (var item in this.ViewModel.Tree.Items.Concat(this.ViewModel.Tree.Items.SelectMany(i => i.AllItems())).Distinct())
                {
                    item.Distance /= koef;
                }
                // The rescaled tree is saved and the cable control cleared, so data drawn at the
                // old positions does not stay.
                this.ViewModel.SaveDatabase();
                this.cableControl.Clear();
            }
            catch
            {

            }
            finally
            {
                this._canHandleDistanceChange = true;
            }
        }

        private void ViewModel_ClearNeeded(object sender, EventArgs e)
        {
            this.Clear();
        }

        /// <summary>
        /// Set when the slider is pressed and cleared by OnMouseMove once the left button is
        /// released. While it is set, TimerTick does not update the slider, so the user's position
        /// is not overwritten.
        /// </summary>
        public bool IsSliding { get; set; }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            if (this.IsSliding && e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                this.IsSliding = false;
            base.OnMouseMove(e);
        }

        private void slider_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && !this.IsSliding)
                {
                    this.IsSliding = true;
                    var pos = e.GetPosition(this.slider);
                    // Passes the click's x position, the slider's width and its value range to the
                    // scaling helper, then UpdateSlider applies the new SVal.
                    this.ViewModel.SVal = Privilix.Portable.ViewModels.OnlineTestWindowViewModel.Scale(pos.X, 0, this.slider.ActualWidth, this.slider.Minimum, this.slider.Maximum);
                    this.ViewModel.UpdateSlider();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// During playback, moves the slider unless the user is dragging it. While recording,
        /// switches the rec opacity between 1.0 and 0.5 each tick, so it blinks with a two-second
        /// cycle. Otherwise it restores full opacity. Exceptions are ignored.
        /// </summary>
        void TimerTick()
        {
            try
            {
                if (this.ViewModel.IsPlayback)
                {
                    if (!this.IsSliding)
                        this.ViewModel.UpdateSlider();
                }
                else if(this.ViewModel.IsRecording)
                {
                    if (this.rec.Opacity < 1.0)
                        this.rec.Opacity = 1.0;
                    else
                        this.rec.Opacity = 0.5;
                }
                else
                {
                    if (this.rec.Opacity < 1.0)
                        this.rec.Opacity = 1.0;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Clears all displays before switching the Y-axis units, so data drawn in the old units is
        /// removed.
        /// </summary>
        void SetUnits()
        {
            this.Clear();
            this.prpd.YAxisUnits = this.ViewModel.AmpUnits;
        }

        private async void rec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ViewModel.ToggleRecording();
                // Calling TimerTick right away makes the rec indicator show the new state without
                // waiting up to a second for the timer.
                this.TimerTick();
            }
            catch(Exception exc)
            {
                MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "IsPc")
                {
                    this.SetUnits();
                }
                else if (e.PropertyName == nameof(Privilix.Portable.ViewModels.VLFWindowViewModel.SelectedChannel))
                {
                    this.Clear();
                }

                // This is a separate if, so the cable check runs whichever branch above was taken.
                if (e.PropertyName == nameof(Privilix.Portable.ViewModels.VLFWindowViewModel.LineLenght) ||
                    e.PropertyName == nameof(Privilix.Portable.ViewModels.VLFWindowViewModel.ShortFactor))
                    this.CableParametersChanged();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Passed to the view model as a callback. It refreshes the prpd control and queues
        /// OnDataChanged with BeginInvoke without waiting. It converts TriggerTdr with
        /// round(TriggerTdr / CurrentSens); for example, 2500 with CurrentSens 0.5 gives 5000. The
        /// trigger is applied and reset only when it is positive and differs from the current one
        /// by more than 10.
        /// </summary>
        public void Sync()
        {
            try
            {
                this.prpd.Refresh(this.ViewModel.Prpd, this.ViewModel.PrpdMin, this.ViewModel.PrpdMax);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.OnDataChanged();
                }));
                if (!double.IsNaN(this.prpd.TriggerTdr))
                {
                    int trigger = (int)Math.Round(this.prpd.TriggerTdr / 1000.0 / this.ViewModel.CurrentSens * 1000.0);
                    if (Math.Abs(trigger - this.ViewModel.CurrentTdrTriggerMv) > 10)
                    {
                        if (trigger > 0)
                        {
                            this.ViewModel.CurrentTdrTriggerMv = trigger;
                            this.ViewModel.ResetTdrTrigger();
                        }
                    }
                }
                // Locks the list itself, so any code that adds to PendingLocationData must lock
                // the same object for this hand-over and clear to be atomic.
                lock (this.ViewModel.PendingLocationData)
                {
                    if (this.ViewModel.PendingLocationData.Count > 0)
                    {
                        this.cableControl.AppendData(this.ViewModel.PendingLocationData);
                        this.ViewModel.PendingLocationData.Clear();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs on the dispatcher, queued by Sync, and swallows any exception.
        /// </summary>
        void OnDataChanged()
        {
            try
            {
                this.ViewModel.Sync();
                this.trendGroup.Refresh();
                this.ViewModel.OnBatteryInfoChanged();
            }
            catch
            {

            }
        }

        /// <summary>
        /// As an async void method, its caller cannot wait for it, so InitAsync failures are shown
        /// here in a message box.
        /// </summary>
        public async void Restart()
        {
            try
            {
                await this.ViewModel.InitAsync();
            }
            catch(Exception exc)
            {
                MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public Privilix.Portable.ViewModels.VLFWindowViewModel ViewModel { get; }

        /// <summary>
        /// Space is handled in the preview stage, so focused controls never receive it, and it
        /// clears all displays.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Space)
            {
                e.Handled = true;
                this.Clear();
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Clears the view model, the prpd control and the cable control in that order. A failure
        /// at any step silently skips the rest.
        /// </summary>
        void Clear()
        {
            try
            {
                this.ViewModel.Clear();
                this.prpd.Clear();
                this.cableControl.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Runs only when LocationShematicDatabase.DataWasSaved is true. It uses the connection as
        /// a DeviceFolder, or searches a PortableDevice's folders for the one whose full path
        /// equals SavePath. That folder's children and measures are then rebuilt with
        /// CreateChildren(false) and expanded.
        /// </summary>
        void CheckRfm()
        {
            try
            {
                if (LocationShematicDatabase.DataWasSaved)
                {
                    var folderInfo = this.ViewModel.CurrentConnecrion as DataModel.DeviceFolder;
                    if (folderInfo == null)
                    {
                        var device = this.ViewModel.CurrentConnecrion as DataModel.PortableDevice;
                        if (device != null)
                        {
                            folderInfo = device.GetAllFolders().FirstOrDefault(f => f.GetFullPath() == LocationShematicDatabase.SavePath);
                        }
                    }
                    if (folderInfo != null)
                    {
                        folderInfo.Children.Clear();
                        folderInfo.Measures.Clear();
                        folderInfo.CreateChildren(false);
                        folderInfo.IsExpanded = true;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Everything before the first await runs while the window is still deciding whether to
        /// close, so the Cancel answer can keep it open because e.Cancel is set synchronously.
        /// After awaiting ToggleRecording, the remaining steps run as continuations.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                bool cancel = false;
                try
                {
                    this.ViewModel.SaveDatabase();
                    Privilix.Portable.Properties.Settings.Default.Save();
                    this.CheckRfm();
                    if (this.ViewModel.IsOnline && this.ViewModel.IsRecording)
                    {
                        var result = MessageBox.Show(Privilix.Portable.Properties.Resources.RecordingSave, this.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Cancel)
                        {
                            cancel = true;
                            e.Cancel = cancel;
                            return;
                        }
                        else if (result == MessageBoxResult.Yes)
                            await this.ViewModel.ToggleRecording();
                    }
                    base.OnClosing(e);
                }
                catch
                {

                }
                finally
                {
                    // Cleanup is skipped only when the user chose Cancel, and it runs even if
                    // saving threw.
                    if (!cancel)
                        await this.Cleanup();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The timer is stopped first so no tick touches the view model while it is disposed.
        /// Dispose runs on the thread pool.
        /// </summary>
        private async Task Cleanup()
        {
            this.Timer.Stop();
            await Task.Run(() =>
            {
                this.ViewModel.Dispose();
            });
        }

        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale] and clamps the result; for
        /// example, 0.005 in [0, 0.02] maps to 90 in [0, 360]. A NaN or infinite result, as when
        /// max equals min, returns minScale.
        /// </summary>
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var scaled = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(scaled) || double.IsInfinity(scaled))
                return minScale;
            if (scaled < minScale)
                return minScale;
            if (scaled > maxScale)
                return maxScale;
            return scaled;
        }

        /// <summary>
        /// When no pulses arrive and the stopwatch is running, draws one marker at the current
        /// phase with amplitude 0 and blockedSinCount. At 50 Hz the cycle is 0.02 s, so 0.005 s
        /// elapsed gives 90°, and any time past one cycle is clamped to 360.
        /// </summary>
        public void DataCallback(JalvaRel.IO.F73.MonitorDataObtainedEventArgs e, JalvaRel.Data.IXVANOR.MonitorData data, List<(double, double, int)> pulses, int blockedSinCount)
        {
            try
            {
                if (pulses.Count == 0 && this.ViewModel.TimeFromLactCycleChanged.IsRunning)
                {
                    // If CurrentFreq is 0, cycleSeconds becomes infinity and Scale returns 0.
                    var cycleSeconds = 1 / this.ViewModel.CurrentFreq;
                    var time = this.ViewModel.TimeFromLactCycleChanged.Elapsed.TotalSeconds;
                    var fai = Scale(time, 0, cycleSeconds, 0, 360);
                    this.prpd.RefreshCycle(new List<(double, double, int)> { (fai, 0.0, blockedSinCount) });
                }
                else
                {
                    this.prpd.RefreshCycle(pulses);
                }
            }
            catch
            {

            }
        }

        private void refreshScale_Click(object sender, RoutedEventArgs e)
        {
            this.Clear();
        }

        /// <summary>
        /// Not null while an online TDR window is open, and tdrOnline_Click brings that window to
        /// the front instead of opening another.
        /// </summary>
        internal OnlineTDRWindow TdrWindow { get; private set; }

        private void tdrOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.TdrWindow != null)
                {
                    this.TdrWindow.Activate();
                    return;
                }

                // Automatic TDR trigger resets stay off while the TDR window is open.
                // TdrWindow_Closed turns them back on and sets CurrentTdrTriggerMv to 5000.
                this.ViewModel.CanResetTdrTrigger = false;
                this.TdrWindow = new OnlineTDRWindow(this.ViewModel.Reader, this.ViewModel.PrpdBuffer, this.ViewModel.SelectedChannelName, false)
                {
                    Owner = Window.GetWindow(this)
                };
                this.TdrWindow.Closed += TdrWindow_Closed;
                this.TdrWindow.Show();
            }
            catch (Exception exc)
            {
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private void TdrWindow_Closed(object sender, EventArgs e)
        {
            if (this.TdrWindow != null)
            {
                this.ViewModel.CanResetTdrTrigger = true;
                this.ViewModel.CurrentTdrTriggerMv = 5000;
                this.TdrWindow.Closed -= TdrWindow_Closed;
                this.TdrWindow = null;
            }
        }

        /// <summary>
        /// Clears the displays, initializes the view model, then toggles recording. Errors are
        /// shown on the window's thread.
        /// </summary>
        private async void start_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Clear();
                this.Clear();
                await this.ViewModel.InitAsync();
                await this.ViewModel.ToggleRecording();
            }
            catch (Exception exc)
            {
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Stops an active recording first and updates the indicator, then calls StopAsync.
        /// </summary>
        private async void stop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.ViewModel.IsRecording)
                {
                    await this.ViewModel.ToggleRecording();
                    this.TimerTick();
                }
                await this.ViewModel.StopAsync();
            }
            catch (Exception exc)
            {
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }
    }
}
