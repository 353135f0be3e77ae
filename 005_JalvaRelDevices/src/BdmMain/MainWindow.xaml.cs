/*
 * Runs the BdmMain configuration editor. The constructor takes a raw byte image of
 * SetBdmMainStruct, or a zero-filled one when none is given, and Init wraps it in a BdmMainSetup.
 * Four setup part controls are listed, and selecting one shows it in the right-hand panel with the
 * current Setup as its DataContext, so every part edits the same object. Apply and Save both run
 * Setup.Check first and report any exception in a message box. Load accepts only files of the
 * exact struct size and replaces Setup through Init.
 */
using JalvaRel.Data;
using JalvaRel.Devices.BdmMain.Elements;
using JalvaRel.Devices.BdmMain.Models;
using JalvaRel.Devices.BdmMain.Views;
using JalvaRel.Setup.Standard;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalvaRel.Devices.BdmMain
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private BdmMainSetup _setup;
        public BdmMainSetup Setup 
        { 
            get => _setup;
            set
            {
                // The setter raises PropertyChanged so that bindings on the window pick up the new
                // instance Init creates after a Load.
                _setup = value;
                OnPropertyChanged(nameof(Setup));
            }
        }

        /// <summary>
        /// The four part controls are created once per window and reused. Switching selection only
        /// changes their DataContext and the shown content. List order is display order, and index
        /// 0 is the part Init selects first.
        /// </summary>
        private List<ISetupPartControl> _setupParts = new List<ISetupPartControl>()
        {
            new CommunicationControl(),
            new SchemeControl(),
            new SlaveDeviceControl(),
            new SensorControl()
        };
        internal List<ISetupPartControl> SetupParts { get => _setupParts; }

        public MainWindow(byte[] bytes)
        {
            InitializeComponent();

            // The window is clamped to the primary screen size so its layout does not open larger
            // than a small display.
            if (Width > SystemParameters.PrimaryScreenWidth)
                Width = SystemParameters.PrimaryScreenWidth;
            if (Height > SystemParameters.PrimaryScreenHeight)
                Height = SystemParameters.PrimaryScreenHeight;

            foreach (ElementControl element in ElementControl.GetAllElements())
            {
                // Each element is wrapped in a 60x60 Viewbox with a gray border, so every element
                // scales to the same tile size whatever its own size.
                ElementsPanel.Children.Add(new Viewbox
                {
                    Child = new Border
                    {
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(5),
                        Child = element
                    },
                    Width = 60,
                    Height = 60,
                    Margin = new Thickness(5)
                });
            }

            // A null image becomes a zero-filled buffer of exactly the marshaled struct size, so
            // Deserialize always gets a buffer of matching length.
            if (bytes == null)
                bytes = new byte[Marshal.SizeOf<SetBdmMainStruct>()];

            Init(bytes);
        }

        private void Init(byte[] bytes)
        {
            Setup = new BdmMainSetup(bytes.Deserialize<SetBdmMainStruct>());
            // ItemsSource is cleared first because assigning the same list instance again would
            // not rebuild the ListBox. Clearing also drops the selection, so selecting
            // SetupParts[0] fires ListContentSelectionChanged and hands the new Setup to that
            // part.
            ListContent.ItemsSource = null;
            ListContent.ItemsSource = SetupParts;
            ListContent.SelectedItem = SetupParts[0];
        }

        private void ListContentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox lb = sender as ListBox;
            if (lb != null)
            {
                UserControl ctrl = lb.SelectedItem as UserControl;
                if (ctrl != null)
                {
                    // DataContext is set on every selection, not once, so a part shown after a
                    // Load sees the replaced Setup rather than the old one.
                    ctrl.DataContext = Setup;
                    PartControl.Content = ctrl;
                }
            }
        }

        public void CheckSetup()
        {
            // Validation works by exception: callers treat any throw from Check as a failure and
            // show its message.
            Setup.Check();
        }

        private void ApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckSetup();
                // DialogResult is set only after Check passes. Setting it closes the modal window
                // with a true result.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving validates first, so an invalid setup is never written. The file holds
                // exactly the serialized struct bytes that Load expects.
                CheckSetup();
                var saveFileDialog = new SaveFileDialog()
                {
                    DefaultExt = ".cfg",
                    Filter = "Config (.cfg)|*.cfg",
                    InitialDirectory = @"C:\Dev\Viana2\Viana2",
                    FileName = "bdmconfig"
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    var data = Setup.GetBdmSetupStruct().Serialize();
                    File.WriteAllBytes(saveFileDialog.FileName, data);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new OpenFileDialog()
                {
                    DefaultExt = ".cfg",
                    Filter = "Config (.cfg)|*.cfg",
                    Title = "Open config"
                };
                if (openFileDialog.ShowDialog(this) == true)
                {
                    var data = File.ReadAllBytes(openFileDialog.FileName);
                    // A file is accepted only if its length equals the marshaled size of
                    // SetBdmMainStruct. A file one byte short throws here, and the catch below
                    // shows the message.
                    if (data.Length != Marshal.SizeOf(typeof(SetBdmMainStruct)))
                        throw new Exception($"{openFileDialog.FileName} is not a BdmMainSetup");
                    Init(data);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
