/*
 * A dialog for editing the sensitivity of a device's enabled HF channels. The constructor copies
 * each such channel into a SensitivitiPair row that is bound to the list. The done button writes
 * each row's New value back to the channel and to its matrix entry. It keeps the prior default
 * only when the value changed.
 */
using System;
using JalvaRel.Data;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public partial class SensitivityWindow : System.Windows.Window
    {
        public SensitivityWindow(IPdDevice<IComplexPulse> device)
        {
            InitializeComponent();

            foreach (var channel in device.Where(i => i.IsEnabled && i.IsHF))
            {
                // New is set here, before Old is assigned, because the Old setter falls back to
                // New when the channel has no stored default.
                var item = new SensitivitiPair { Channel = channel.Number, New = channel.Sens };
                item.Old = channel.SensDefault;

                _items.Add(item);
            }

            _device = device;

            this.channelList.ItemsSource = _items;
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
            }
        }

        private void b_done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var i in _items)
                {
                    // Rows whose channel is no longer on the device are skipped.
                    var n = _device.FirstOrDefault(c => c.Number == i.Channel);
                    if (n != null)
                    {
                        if (this._device.Matrix != null)
                        {
                            var matrix = _device.Matrix.FirstOrDefault(m => m.Channel == i.Channel);
                            if (matrix != null)
                            {
                                matrix.Sens = i.New;
                            }
                        }
                        
                        n.Sens = i.New;
                        // Example: with a default of 1.0, an edit to 2.5 stores 1.0 as the
                        // default. Setting the value back to 1.0 clears the default to null.
                        n.SensDefault = i.New == i.Old ? null : i.Old;
                    }
                }

                // Setting DialogResult closes the dialog only after every row is written. On an
                // exception the message is shown and the window stays open, but rows written
                // before the failure keep their new values.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e) => this.DialogResult = false;

        private readonly ObservableCollection<SensitivitiPair> _items = new ObservableCollection<SensitivitiPair>();

        private readonly IPdDevice<IComplexPulse> _device;
    }

    internal class SensitivitiPair
    {
        public int Channel { get; set; }

        public float New { get; set; }

        /// <summary>
        /// Assigning null stores the current New, so Old holds a value after any assignment.
        /// </summary>
        public float? Old { get => this._old; set => this._old = (value ?? this.New); }

        public string Name => $"{Properties.Resources.Channel} {(Channel + 1)}";

        private float? _old;
    }
}
