/*
 * Code-behind for a modal WPF editor of one device setup block held in a TDMM4V3ViewModel. The
 * view model is built from raw setup bytes. It is replaced wholesale whenever a .cfg file is
 * loaded or a preset is applied, and DataContext is reassigned each time so bindings follow. Done
 * and Escape set DialogResult, and the caller reads ViewModel afterwards, so the instance current
 * at close supplies the bytes. The copy-to-all buttons spread one channel's values over the other
 * PD channels.
 */
using JalvaRel.Data;
using JalvaRel.Data.TDMM4PDv3;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using JalvaRel.UI;

namespace JalvaRel.Devices.TDMM4V3
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Runtime.CompilerServices;



    /// <summary>
    /// Interaction logic for M4Window.xaml
    /// </summary>
    public partial class M4Window : Window
    {
        public M4Window(Byte[] data)
        {
            InitializeComponent();
            // The data goes straight to the view model; the Load and apply paths check the byte
            // length against stSetup, but this one does not.
            this.DataContext = ViewModel = new TDMM4V3ViewModel(data);
        }

        internal TDMM4V3ViewModel ViewModel { get; private set; }

        /// <summary>
        /// Setting DialogResult closes the window and makes ShowDialog return true.
        /// </summary>
        private void Done_Click(object sender, RoutedEventArgs e)
            => DialogResult = true;

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes with a false result, and the plugin then copies nothing back.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false;
            }
            base.OnKeyDown(e);
        }


        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog()
                {
                    DefaultExt = ".cfg",
                    Filter = "CFG (.cfg)|*.cfg"
                };


                if (dialog.ShowDialog() == true)
                {
                    // Writes the current view model's serialized setup as it is; errors from the
                    // dialog or the disk end up in the message box.
                    var data = this.ViewModel.GetSetup();

                    System.IO.File.WriteAllBytes(dialog.FileName, data);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, this.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog()
                {
                    DefaultExt = ".cfg",
                    Filter = "CFG (.cfg)|*.cfg"
                };


                if (dialog.ShowDialog() == true)
                {
                    var data = File.ReadAllBytes(dialog.FileName);
                    // The file must be exactly the marshalled size of stSetup; any other length is
                    // rejected before the current view model is touched.
                    if (data.Length != System.Runtime.InteropServices.Marshal.SizeOf(typeof(stSetup)))
                        throw new Exception("Invalid size!");
                    // Replacing the view model rather than updating it drops all unsaved edits in
                    // favour of the file contents.
                    this.DataContext = this.ViewModel = new TDMM4V3ViewModel(data);
                    
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, this.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void SetSensToAll_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the source channel; without a PdChannel tag, the click does
            // nothing.
            var i = sender as FrameworkElement;
            if (i != null)
            {
                var dev = i.Tag as PdChannel;
                if (dev != null)
                {
                    foreach (var ch in ViewModel.PD)
                    {
                        // Reference comparison skips the source channel itself.
                        if (dev != ch)
                        {
                            ch.Sens = dev.Sens;
                        }
                    }
                }
            }
        }

        private void SetVoltageToAll_Click(object sender, RoutedEventArgs e)
        {
            var i = sender as FrameworkElement;
            if (i != null)
            {
                var dev = i.Tag as PdChannel;
                if (dev != null)
                {
                    foreach (var ch in ViewModel.PD)
                    {
                        if (dev != ch)
                        {
                            ch.RatedVoltage = dev.RatedVoltage;
                        }
                    }
                }
            }
        }

        private void SetThrToAll_Click(object sender, RoutedEventArgs e)
        {
            var i = sender as FrameworkElement;
            if (i != null)
            {
                var dev = i.Tag as PdChannel;
                if (dev != null)
                {
                    foreach (var ch in ViewModel.PD)
                    {
                        if (dev != ch)
                        {
                            // All six threshold fields are copied together.
                            ch.TAW = dev.TAW;
                            ch.TAA = dev.TAA;
                            ch.TAWp = dev.TAWp;
                            ch.TAAp = dev.TAAp;
                            ch.TPW = dev.TPW;
                            ch.TPA = dev.TPA;
                        }
                    }
                }
            }
        }


        private void select_Click(object sender, RoutedEventArgs e)
        {
            // Clearing IsOpen first makes the next assignment reopen the popup even when it is
            // already open.
            selectPopup.IsOpen = false;
            selectPopup.IsOpen = true;
        }

        private void apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var i = sender as FrameworkElement;
                if (i != null)
                {
                    // The preset comes from the clicked item's Tag; its resource bytes must also
                    // match the stSetup size.
                    var dev = i.Tag as ConfigSet;
                    if (dev != null)
                    {
                        if (MessageBox.Show("Вы уверены?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;

                        var data = TDMM4V3ViewModel.GetResourceBytes(dev.Resource);
                        if (data.Length != System.Runtime.InteropServices.Marshal.SizeOf(typeof(stSetup)))
                            throw new Exception("Invalid size!");

                        // Round-tripping the current setup through bytes gives a struct to copy
                        // fields from.
                        var s1 = TDMM4V3ViewModel.Deserialize<stSetup>(this.ViewModel.GetSetup());
                        var s2 = TDMM4V3ViewModel.Deserialize<stSetup>(data);

                        // The preset replaces everything except these fields. Applying it leaves
                        // the device number, serial, network and Modbus settings as they were.
                        s2.SetupInfo.DeviceNumber = s1.SetupInfo.DeviceNumber;
                        s2.SetupInfo.usart_settings = s1.SetupInfo.usart_settings;
                        s2.SetupInfo.mac_address = s1.SetupInfo.mac_address;
                        s2.SetupInfo.ip_netmask = s1.SetupInfo.ip_netmask;
                        s2.SetupInfo.ip_port = s1.SetupInfo.ip_port;
                        s2.SetupInfo.ip_address = s1.SetupInfo.ip_address;
                        s2.SetupInfo.ip_gateway = s1.SetupInfo.ip_gateway;
                        s2.SetupInfo.modbus_addr = s1.SetupInfo.modbus_addr;
                        s2.SetupInfo.ModBusProtocol = s1.SetupInfo.ModBusProtocol;

                        // The merged struct is serialized back to bytes and loaded into a fresh
                        // view model, as Load does.
                        this.DataContext = this.ViewModel =new TDMM4V3ViewModel(TDMM4V3ViewModel.Serialize<stSetup>(s2));
                    }
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, this.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
