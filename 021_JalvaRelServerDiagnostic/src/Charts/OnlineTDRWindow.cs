/*
 * Shows a live cable analyser for one channel next to an editable cable-route diagram. The
 * constructor turns on TDR reading. If it was given no shared buffer, it subscribes to the reader
 * and fills its own buffer. It then builds the view model, the plot and the route designer. Edits
 * in the designer set the view model's LineLenght from the route depth, and a change to LineLenght
 * rescales every route distance. The _canHandleDistanceChange flag stops these two steps from
 * feeding back into each other. On closing, the window unsubscribes, stops TDR reading, asks
 * whether to keep the filter settings, then hands restoring, saving and disposal to a background
 * task.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Filtering;
using FirFilterSettings = JalvaRel.Devices.TDMM4V3.FirFilterSettings;
using JalvaRel.IO.F73;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using Odyssey.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для OnlineTDRWindow.xaml
    /// </summary>
    public partial class OnlineTDRWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and used by every handler below.
        /// </summary>
        OnlineTDRWindowViewModel viewModel;
        /// <summary>
        /// Lets only the first received frame force a PRPD redraw.
        /// </summary>
        bool FirstUpdate { get; set; } = true;

        /// <summary>
        /// Генерирует новое окно анализатора состояния кабеля.
        /// </summary>
        public OnlineTDRWindow(IMonitoringDataReader reader, MonitorDataBuffer buffer, string channelName, bool allowUseDefaultConfig = true)
        {
            // Switched on before anything else; OnClosing switches it back off.
            reader.TdrControl.ReadTdr = true;

            InitializeComponent();

            // A null buffer means standalone use, so the window feeds its own buffer from reader
            // events. A non-null LocalBuffer is what later tells OnClosing to unsubscribe.
            if (buffer == null)
            {
                buffer = new MonitorDataBuffer();
                LocalBuffer = buffer;
                reader.NewDataObtained += Reader_NewDataObtained;
            }

            var dataModel = new OnlineTDRWindowViewModel(Dispatcher, reader, buffer, allowUseDefaultConfig) { Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.CableTab + " (" + channelName + ")" };
            viewModel = dataModel;
            DataContext = dataModel;

            OxyExtensions.SetCustomController(plotPrpd);
            plotPrpd.Model = viewModel.GetPlotModel();
            viewModel.RedrewPRPD();
            designer.Draw(viewModel.Tree);

            // Sizes the window to 80% of the primary screen, so 1920×1080 gives 1536×864.
            Width = SystemParameters.PrimaryScreenWidth * 0.8;
            Height = SystemParameters.PrimaryScreenHeight * 0.8;

            // Only changes to LineLenght are acted on; see ViewModel_PropertyChanged.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        /// <summary>
        /// Буфер данных мониторинга, для автономного использования анализатора.
        /// </summary>
        public MonitorDataBuffer LocalBuffer { get; }

        private void Reader_NewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            try
            {
                // A null descriptor, null data or no entry for the selected channel all leave the
                // method early.
                var channelData = e.Descriptor?.Data?.FirstOrDefault(d => d.Channel == viewModel.Reader.SelectedChannel);

                if (channelData == null) return;

                // Only enabled and ready data is buffered, and after each add Keep is called with
                // ten-second spans.
                if (channelData.IsEnabled && channelData.IsReady)
                {
                    LocalBuffer.Add((uint)viewModel.Reader.SelectedChannel, channelData, DateTime.Now, e.Descriptor);
                    LocalBuffer.Keep(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
                }

                // The first event forces one redraw even when its data was not buffered.
                if (FirstUpdate)
                {
                    FirstUpdate = false;
                    viewModel.RedrewPRPD();
                }
            }
            catch
            {
                // ignored
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(viewModel.LineLenght)) CableParametersChanged();
            }
            catch
            {
                // ignored
            }
        }

        private void CableParametersChanged()
        {
            try
            {
                // Cleared so that DataRefreshNeeded, raised while distances are rescaled, does not
                // write LineLenght back and start the rescale again. The finally block restores
                // it.
                _canHandleDistanceChange = false;

                var depth = viewModel.Tree.MaxDistance();
                // An empty route has zero depth and would give a zero factor, and a zero length
                // would give an infinite one, so nothing is rescaled in either case.
                if (depth == 0 || viewModel.LineLenght == 0) return;

                // Every distance is divided by the same factor, so the deepest point ends up at
                // LineLenght. With depth 1200 and LineLenght 1000, the factor is 1.2 and a 600 m
                // segment becomes 500 m. When LineLenght was itself taken from MaxDistance, the
                // factor is 1 and nothing moves.
                var factor = depth / viewModel.LineLenght;
                // Distinct stops an item that appears both at the top level and among the
                // descendants from being divided twice.
                foreach (var item in viewModel.Tree.Items.Concat(viewModel.Tree.Items.SelectMany(i => i.AllItems())).Distinct())
                {
                    item.Distance /= factor;
                }

                designer.Redraw();
            }
            catch
            {
                // ignored
            }
            finally
            {
                _canHandleDistanceChange = true;
            }
        }

        /// <summary>
        /// Loads the device's current filter settings once the window is shown; failures are
        /// ignored.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await viewModel.ReadFilterSettingsFromDevice();
            }
            catch
            {
                // ignored
            }
        }

        /// <inheritdoc/>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                // Only standalone mode subscribed, so only then is there a handler to remove.
                if (LocalBuffer != null) viewModel.Reader.NewDataObtained -= Reader_NewDataObtained;

                var isFilterChanged = false;

                viewModel.Reader.TdrControl.ReadTdr = false;

                // The restore flag is set only when the filter was changed and the user answers No
                // to keeping it.
                if (viewModel.IsFilterChanged() && MessageBox.Show(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.KeepFilterSettings, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    isFilterChanged = true;

                // The returned task is discarded, so closing does not wait for the restore, the
                // save or the disposal.
                _ = Task.Factory.StartNew(Cleanup, isFilterChanged);

                base.OnClosing(e);
            }
            catch
            {
                // ignored
            }
        }

        private async void Cleanup(object state)
        {
            try
            {
                if (state is bool restoreDefaults && restoreDefaults)
                {
                    // The default cut-off values are cast to long for the device filter settings.
                    await viewModel.ApplyFilterSettings(new FirFilterSettings
                    {
                        CutoffLow = (long)viewModel.DegaultFilterSettings.F1,
                        CutoffHigh = (long)viewModel.DegaultFilterSettings.F2,
                        Type = viewModel.DegaultFilterSettings.FilterType
                    });
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // The finally block saves the database and disposes the view model even if
                // restoring the filter failed.
                viewModel.SaveDatabase();
                viewModel.Dispose();
            }
        }

        private void designerBorder_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            designer.HandleMouseMove(e);
        }

        private void designerBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                designer.Redraw();
            }
            catch
            {
                // ignored
            }
        }

        private void resultBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // NaN means no automatic location was found; otherwise, clicking the result moves the
            // slider to it.
            if (!double.IsNaN(viewModel.AutoMeters)) designer.SetSliderPosition(viewModel.AutoMeters, true);
        }
        /// <summary>
        /// Cleared only while CableParametersChanged rescales the route.
        /// </summary>
        bool _canHandleDistanceChange = true;
        private void designer_LocationSliderValueChanged(object sender, LocationSliderEventArgs e)
        {
            viewModel.CurrentSliderPosition = e.Meters;
        }

        private void designer_DataRefreshNeeded(object sender, EventArgs e)
        {
            // After the designer edits the route, the line length is recomputed from the route
            // depth, except while a rescale is running.
            if (_canHandleDistanceChange) viewModel.LineLenght = designer.Tree.MaxDistance();
        }

        private void designer_ElementAction(object sender, ElementActionEventArgs e)
        {
            try
            {
                // Only a double click opens the element editor.
                if (e.ClickCount > 1)
                {
                    var settings = new ElementAddSettings();
                    if (designer.SensorNames != null)
                    {
                        // Sensors already assigned anywhere in the route are matched by key and
                        // channel and dropped from the offered list.
                        var existing = designer.Tree.Items.SelectMany(i => i.AllItems())
                                                           .SelectMany(i => i.Settings.Sensors)
                                                           .ToArray();

                        settings.Sensors = designer.SensorNames.Where(n => !existing.Any(s => s.Key == n.Key && s.Channel == n.Channel));
                    }

                    if (e.Tag.IsElement)
                    {
                        settings.Title = e.Tag.Current.Settings.Title;
                        // An element with more than one child is shown as a branch exit.
                        settings.Exit = e.Tag.Current.Items.Count > 1;
                        if (e.Tag.Current.Settings.Sensors.Count > 0)
                        {
                            settings.Sensor = true;
                            // The element's own sensor was removed as already used, so it is
                            // looked up and added back to the choices.
                            settings.SelectedSensor = designer.SensorNames.FirstOrDefault(s => s.Channel == e.Tag.Current.Settings.Sensors[0].Channel && s.Key == e.Tag.Current.Settings.Sensors[0].Key);

                            if (settings.SelectedSensor != null && settings.Sensors != null)
                                settings.Sensors = settings.Sensors.Concat(new[] { settings.SelectedSensor });
                        }
                        settings.Distance = e.Tag.Current.Distance;
                        settings.JointType = e.Tag.Current.JointType;
                    }
                    else
                    {
                        // A new element starts at the clicked distance rounded to 0.1 m, so
                        // 123.456 becomes 123.5.
                        settings.Distance = Math.Round(e.Distance, 1);
                    }

                    // With no sensor chosen yet, the first offered one is preselected.
                    if (settings.Sensors != null && settings.SelectedSensor == null) settings.SelectedSensor = settings.Sensors.FirstOrDefault();

                    // The third argument is true only when editing a RightHaul or LeftHaul
                    // element.
                    var win = new GISLocationWindowAdd(settings, false, e.Tag.IsElement && (e.Tag.Current.Type == LocationTreeItemType.RightHaul || e.Tag.Current.Type == LocationTreeItemType.LeftHaul)) { Owner = Window.GetWindow(this) };

                    if (win.ShowDialog().GetValueOrDefault())
                    {
                        if (e.Tag.IsElement && settings.Remove)
                        {
                            e.Tag.Current.Remove();
                        }
                        else
                        {
                            var item = e.Tag.Current;

                            if (e.Tag.IsElement)
                            {
                                // The next element is shifted by the opposite amount, so the two
                                // distances keep their sum. Moving an item from 100 to 120 gives a
                                // delta of 20, and a next distance of 50 becomes 30, so the pair
                                // still adds up to 150.
                                var delta = settings.Distance - item.Distance;
                                if (delta != 0)
                                {
                                    var next = item.Items.FirstOrDefault();
                                    if (next != null) next.Distance -= delta;
                                }

                                item.Distance = settings.Distance;
                            }
                            else
                            {
                                // With Exit set, no following element is passed, so the new item
                                // is not placed between the current element and the next.
                                item = e.Tag.Current.Insert(settings.Exit ? null : e.Tag.Next, settings.Distance);
                            }

                            item.Settings.Title = settings.Title;
                            // The sensor list is cleared first, then at most one sensor is added.
                            item.Settings.Sensors.Clear();
                            item.JointType = settings.JointType;
                            if (settings.Sensor && settings.SelectedSensor != null) item.Settings.Sensors.Add(new SensorDefinition { Channel = settings.SelectedSensor.Channel, Key = settings.SelectedSensor.Key });
                        }

                        // Parent links are reset after the structural change, before redrawing and
                        // recomputing the length.
                        viewModel.Tree.SetParentsDown();
                        designer.Draw(designer.Tree);

                        viewModel.LineLenght = designer.Tree.MaxDistance();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while editing is reported in a message box with the window's title.
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ClearAccumulator();
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new OnlineTDRCommentWindow { Owner = this };
                // A snapshot is taken only when the comment dialog closes with a true result.
                if (win.ShowDialog().GetValueOrDefault()) viewModel.Snapshot(win.Comment);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsBusy stays set until the apply and the first accumulator clear finish, and the
                // finally block clears it even after an error.
                viewModel.IsBusy = true;
                await viewModel.ApplyFilterSettings(viewModel.FirSettings);
                viewModel.ClearAccumulator();

                // Not awaited, so IsBusy is cleared before the delayed refresh runs.
                RefreshSelection();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                viewModel.IsBusy = false;
            }
        }

        private async void RefreshSelection()
        {
            try
            {
                // Waits four seconds before clearing the PRPD buffer, the selection area and the
                // accumulator again.
                await Task.Delay(4000);
                viewModel.PrpdBuffer.Clear();
                viewModel.RefreshSelectionArea();
                viewModel.ClearAccumulator();
            }
            catch
            {
                // ignored
            }
        }

        private SpectrumModel SpectrumSelector(object source)
        {
            // Any other source gives null instead of a spectrum.
            if (source is TdrProcessingResultWrapper result)
            {
                var spectrumModel = new SpectrumModel
                {
                    YAxisUnits = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.mV,
                    Waveform = result.Key.Average
                };

                // Dt is filled in only when the result comes from an OnlineTDR service.
                if (result.Key.Source is OnlineTDR service) spectrumModel.Dt = service.Owner.Dt;
                return spectrumModel;
            }

            return null;
        }

        private void spectrum_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag carries the result, and the selector is passed along so the
                // spectrum window can build models from other sources.
                if (sender is FrameworkElement fe && fe.Tag is TdrProcessingResultWrapper result)
                    new PulseSpectrumWindow(SpectrumSelector(result), result, nameof(result.Key), SpectrumSelector) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
