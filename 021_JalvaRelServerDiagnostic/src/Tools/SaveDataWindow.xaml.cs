/*
 * Shows one saved diagnostic record. The constructor keeps the SaveData and titles the window with
 * its save time and device type. On load, the record's blocks are picked out by their Type code,
 * decoded by DefaultHandlers.Items.GetSignals and appended to pdBrowser. Escape closes the window,
 * and closing disposes pdBrowser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JalvaRel.Data;
using JalvaRel.IO;
using JalvaRel.IO.JS;
using JalvaRel.Location;
using Odyssey.Controls.Classes;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Реализует логику окна просмотра диагностических данных.
    /// </summary>
    public partial class SaveDataWindow : Window
    {
        private readonly SaveData _data;

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="data">Содержимое окна.</param>
        public SaveDataWindow(SaveData data)
        {
            _data = data;
            InitializeComponent();
            SkinManager.SkinId = SkinId.Light;
            Title = String.Format("{0} ({1})", data.SaveTime, data.DeviceType);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first type-0 block is used as settings, and every type-1 and type-3
                // block is passed as a pulse. For types above 65535, type 2 and type 4, only the
                // first matching block's Data is taken, and each one that is missing becomes null.
                SaveDataBlock settings = _data.Blocks.FirstOrDefault(b => b.Type == 0);
                var pulses = _data.Blocks.Where(b => b.Type == 1 || b.Type == 3);
                var operatingTime = _data.Blocks.Where(b => b.Type > 65535).Select(b => b.Data).FirstOrDefault();

                byte[] statistics = _data.Blocks.Where(b => b.Type == 2).Select(b => b.Data).FirstOrDefault();
                byte[] controlResults = _data.Blocks.Where(b => b.Type == 4).Select(d => d.Data).FirstOrDefault();
                // Without a type-0 block nothing is decoded and the browser stays empty.
                if (settings != null && pulses != null)
                {
                    var device = DefaultHandlers.Items.GetSignals(
                        _data.DeviceType,
                        settings.Data,
                        pulses.Select(b => b.Data).ToList(),
                        operatingTime,
                        statistics,
                        controlResults, null);
                    // A null result from GetSignals also leaves the browser empty, with no message
                    // shown.
                    if (device != null)
                    {
                        pdBrowser.AppendPulses(device, _data.SaveTime, _data.DeviceType, null, new Dictionary<int, string>(), false, false, null, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from selecting or decoding the blocks is shown with the window
                // title instead of escaping the Loaded handler.
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Exceptions from Dispose are swallowed so they cannot propagate out of the
                // Closing handler.
                pdBrowser.Dispose();
            }
            catch
            {
            }
        }
    }
}
