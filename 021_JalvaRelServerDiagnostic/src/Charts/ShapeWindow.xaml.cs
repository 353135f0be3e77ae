/*
 * Shows up to two pulse waveforms side by side and exports their line data to a spreadsheet. The
 * first Add fills the first plot in red; later calls go to the second plot in blue, replacing what
 * it showed. Closing the window disposes both plots and sets IsDisposed so holders can tell the
 * window is gone. Escape closes the window, and the export button writes every line series of both
 * plots to an .xlsx file.
 */
using JalvaRel.Data;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ClosedXML.Excel;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;
    /// <summary>
    /// Interaction logic for ShapeWindow.xaml
    /// </summary>
    public partial class ShapeWindow : Window
    {
        public ShapeWindow()
        {
            InitializeComponent();
        }
        public void Add(IPulseSource source, string name)
        {
            try
            {
                // plot1.Model stays null until its first AppendPulse builds a model, and that is
                // what routes the next source to plot2.
                if (this.plot1.Model == null)
                {
                    this.group1.Header = name;
                    this.plot1.AppendPulse(source, OxyColors.Red);
                }
                else
                {
                    this.group2.Header = name;
                    this.plot2.AppendPulse(source, OxyColors.Blue);
                }
            }
            catch (Exception exc)
            {
                // Failures are shown in a message box titled with the window title and are not
                // passed on to the caller.
                MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetUnits(IPulseSource source)
        {
            var loading = Properties.Resources.DBMs;
            if (source is IComplexPulse c && c.Owner.IsHF)
            {
                if (Properties.Settings.Default.ConvertVToNC)
                {
                    loading = Properties.Resources.Ncls;
                }
                else
                {
                    loading = Properties.Resources.Volts;
                }
            }
            return loading;
        }


        /// <summary>
        /// Only Window_Closing sets this; nothing in this window clears it again.
        /// </summary>
        public bool IsDisposed { get; set; }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.plot1.Dispose();
            this.plot2.Dispose();
            this.IsDisposed = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void ExportCSV()
        {
            try
            {
                // Null models are skipped, so with one pulse shown only its series are exported;
                // overlay traces from other channels are line series too, and each gets its own
                // sheet.
                var lines = new[] { this.plot1.Model, this.plot2.Model }.Where(m => m != null).SelectMany(m => m.Series).OfType<LineSeries>();

                var sfd = new SaveFileDialog()
                {
                    FileName = "waveform",
                    DefaultExt = ".xlsx",
                    Filter = "XLSX (.xlsx)|*.xlsx",
                };
                // If the dialog is cancelled, no file is written.
                if (sfd.ShowDialog() == true)
                {
                    var number = 1;
                    using (var wb = new XLWorkbook())
                    {
                        foreach (var line in lines)
                        {
                            // Each series gets one sheet, named sheet1, sheet2 and so on in series
                            // order, with X in column A and Y in column B from row 1.
                            var worksheet = wb.Worksheets.Add($"sheet{number}");

                            var iLine = 1;
                            foreach (var point in line.Points.ToArray())
                            {
                                worksheet.Cell($"A{iLine}").Value = point.X;
                                worksheet.Cell($"B{iLine}").Value = point.Y;
                                iLine++;
                            }
                            number++;
                        }
                        wb.SaveAs(sfd.FileName);
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void export_Click(object sender, RoutedEventArgs e)
        {
            this.ExportCSV();
        }
    }
    public class CSVPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
