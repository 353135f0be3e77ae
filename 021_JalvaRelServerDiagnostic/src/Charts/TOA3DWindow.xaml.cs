/*
 * Shows a location view for either a pulse device or a location data provider, with a view model
 * holding the sensor settings and a cube control receiving the results. The constructor builds the
 * view model, copies its location unit scales into the cube and sizes the window. On load, the
 * device path runs a single calculation and the provider path starts a repeating loop. The toolbar
 * buttons recalculate, export or import the sensor pack as XML, and start or stop the loop through
 * the view model's IsAborted and CanStart flags. Closing raises IsAborted and hands the current
 * sensor pack to the save handler.
 */
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using Microsoft.Win32;
using netExtensionLib;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for TOA3DWindow.xaml
    /// </summary>
    public partial class TOA3DWindow : Window
    {
        public TOA3DWindow(IPdDevice<IComplexPulse> device, PDSensorPack settings, Func<PDSensorPack, Task> saveHandler, ILocationPdDataProvider dataProvider = null)
        {
            InitializeComponent();
            // The view model keeps its own sensor pack unless non-null settings are passed in,
            // which then replace it.
            TOA3DWindowViewModel vm = new TOA3DWindowViewModel(device, prpd, dataProvider);
            if (settings != null)
            {
                vm.SensorPack = settings;
            }
            SaveHandler = saveHandler;
            DataContext = ViewModel = vm;
            // Cube defaults come from the view model's LocationUnit, so this must follow the view
            // model's creation.
            this.cube.DefaultMx = ViewModel.LocationUnit.MX;
            this.cube.DefaultMy = ViewModel.LocationUnit.MY;
            this.cube.DefaultMz = ViewModel.LocationUnit.MZ;
            PDSensorPack.Position.ChannelString = Channel;
            // Three quarters of the primary screen in each direction; for example, 1920x1080 gives
            // a 1440x810 window.
            Width = SystemParameters.PrimaryScreenWidth * 0.75;
            Height = SystemParameters.PrimaryScreenHeight * 0.75;
            bar.IsMaximized = false;
        }

        /// <summary>
        /// Обработчик сохранения настроек для локационного окна
        /// </summary>
        public Func<PDSensorPack, Task> SaveHandler { get; private set; }

        /// <summary>
        /// Viewmodel
        /// </summary>
        internal TOA3DWindowViewModel ViewModel { get; }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The device takes priority over the data provider; when both are null nothing is
                // calculated on load.
                if (ViewModel.Device != null)
                {
                    await ViewModel.Calculate(cube);
                }
                else if (ViewModel.DataProvider != null)
                {
                    // IsBusy is raised before the loop starts, only on the provider path.
                    ViewModel.IsBusy = true;
                    await ViewModel.Loop(cube);
                }
            }
            catch (Exception ex)
            {
                // Handlers are async void, so exceptions are shown here instead of escaping to the
                // dispatcher.
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Загрузка настроек для локационного окна
        /// </summary>
        public static async Task<PDSensorPack> LoadSensorPack(string path)
        {
            // A missing file or any deserialization error yields null rather than an exception,
            // and reading runs on the thread pool to keep the UI responsive.
            try
            {
                if (System.IO.File.Exists(path))
                {
                    return await Task.Run(() => path.FileDeserializeAs<PDSensorPack>());
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            try
            {
                // The abort flag is set before the save so a running loop can see it while the
                // handler is awaited.
                ViewModel.IsAborted = true;
                await SaveHandler?.Invoke(ViewModel.SensorPack);
            }
            catch { }
            finally
            {
                // The handler is cleared whatever the outcome, so a later call finds no handler.
                SaveHandler = null;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Closing goes through OnClosing, so Escape also triggers the settings save.
                Close();
            }
        }

        private async void refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ViewModel.Calculate(cube);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private async void export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The export writes to the chosen XML path, and cancelling the dialog does
                // nothing.
                SaveFileDialog sfd = new SaveFileDialog() { DefaultExt = ".xml", Filter = "XML (.xml)|*.xml" };
                if (sfd.ShowDialog().GetValueOrDefault())
                {
                    await ViewModel.Export(sfd.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private async void import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Answering No leaves the current sensor pack untouched.
                if (MessageBox.Show(AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
                OpenFileDialog ofd = new OpenFileDialog() { DefaultExt = ".xml", Filter = "XML (.xml)|*.xml" };
                if (ofd.ShowDialog().GetValueOrDefault())
                {
                    // The imported pack replaces the view model's pack and is passed to the save
                    // handler before the calculation.
                    ViewModel.SensorPack = ofd.FileName.FileDeserializeAs<PDSensorPack>();
                    await this.SaveHandler(ViewModel.SensorPack);
                    await this.ViewModel.Calculate(cube);
                }
                await ViewModel.Calculate(cube);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private async void start_Click(object sender, RoutedEventArgs e)
        {
            // CanStart is cleared for the run and is set back only by stop_Click, not when Loop
            // returns or throws.
            this.ViewModel.CanStart = false;
            try
            {
                await ViewModel.Loop(cube);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void stop_Click(object sender, RoutedEventArgs e)
        {
            // The loop is expected to observe IsAborted; the start button is re-enabled
            // immediately.
            this.ViewModel.IsAborted = true;
            this.ViewModel.CanStart = true;
        }
    }
}
