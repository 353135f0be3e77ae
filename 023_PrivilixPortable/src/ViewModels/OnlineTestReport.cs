/*
 * Writes the Word report of a recorded online test. ReportAsync loads the measure's test file into
 * a player, fills its storage of recorded values and hands the exporter to Write, which subclasses
 * can override. Write replays the voltage and charge trends through the selected template's
 * stages, so their statuses are set before the stage table reads them, then lists each recorded
 * value's lowest and highest value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using JalvaRel.IO.OnlineTest;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// The Word report of a recorded online test (a measure with its test file), written into a copy of the template
    /// document: title and time, the stages of the test's template with how each went (the recorded voltage and charge
    /// run through them) and, per recorded value, its lowest and highest value.
    /// </summary>
    public class OnlineTestReport
    {
        public async Task ReportAsync(MeasureInfo measure, string template, string fileName)
        {
            // Without the test file there is nothing to replay, so the report fails before any
            // document is created.
            if (!measure.HasOnlineTestInfo(out var testFile))
                throw new Exception("Can't find online test info!");
            using (var player = new OnlineTestPlayerComplex(measure.FileName, testFile))
            {
                await player.LoadAsync();
                player.PdPlayer.IsPaused = true;
                // The storage has to be filled before Write, because every table is built from it.
                await player.FillStorageAsync();
                using (var report = new DocXExporter(template, fileName, null))
                {
                    Write(report, measure, player);
                    await report.SaveAsync();
                }
            }
        }

        protected virtual string Title => Properties.Resources.OnlineTestWindow;

        protected virtual void Write(DocXExporter report, MeasureInfo measure, OnlineTestPlayerComplex player)
        {
            report.AddParagraph(Title, 16, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
            report.AddParagraph($"{Properties.Resources.Time}: {measure.LocalTime}", 12, Brushes.Black, FontWeights.Normal, TextAlignment.Left);
            // The stage table is written only when the template the settings select exists and has
            // thresholds; otherwise only the values table follows.
            var template = player.Settings.Templates.FirstOrDefault(t => t.Id == player.Settings.SelectedTemplate);
            if (template != null && template.Thresholds.Count > 0)
            {
                report.AddParagraph($"{Properties.Resources.OnlineTestStages}: {template.Name}", 12, Brushes.Black, FontWeights.Bold, TextAlignment.Left);
                // Must run before the table is built, because the status column reads each
                // threshold's Status as Replay leaves it.
                Replay(template, player.Storage);
                var status = new TestStatusConverter();
                report.AddDataTable(Table(
                    new[] { Properties.Resources.OnlineTestStagesVoltage, Properties.Resources.OnlineTestThresholds, Properties.Resources.OnlineTestStatus },
                    template.Thresholds.Select(t => new object[]
                    {
                        $"{t.MinVoltage} - {t.MaxVoltage} {Properties.Resources.Kv}",
                        $"{t.Value:0.0} pC",
                        status.Convert(t.Status, typeof(string), null, CultureInfo.CurrentCulture)
                    })), true);
            }
            report.AddApace();
            // Only values up to the winding temperature with a non-empty trend are kept, so Min
            // and Max below never run on an empty sequence.
            var values = player.Storage.Values.Values.Where(v => v.Key <= (int)OnlineTestParameter.WindingTemperature && !v.Trend.IsEmpty).OrderBy(v => v.Key).ToList();
            // Runs for each kept value before the table reads its Title, Units and StringFormat;
            // UsePeakAmp is null when no template was found.
            foreach (var value in values)
                OnlineTestWindowViewModel.SetTestValueParameters(value, null, template?.UsePeakAmp);
            report.AddDataTable(Table(
                new[] { Properties.Resources.OnlineTestValue, Properties.Resources.Min, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AmplitudeMax },
                values.Select(v => new object[]
                {
                    $"{v.Title}, {v.Units}",
                    string.Format(v.StringFormat, v.Trend.Values.Min()),
                    string.Format(v.StringFormat, v.Trend.Values.Max())
                })), true);
        }

        /// <summary>
        /// The stages as the test went: the recorded voltage and charge in time order.
        /// </summary>
        private static void Replay(OnlineTestTemplate template, OnlineTestValueStorage storage)
        {
            // Reset first, so statuses from an earlier replay do not carry over; if either trend
            // is missing, the stages stay reset.
            template.Reset();
            if (!storage.Values.TryGetValue((int)OnlineTestParameter.Voltage, out var voltage) || !storage.Values.TryGetValue((int)OnlineTestParameter.Q02, out var q02))
                return;
            // Both trends are merged into one time-ordered sequence, tagged true for voltage and
            // false for charge; OrderBy is stable, so at equal times the voltage point comes
            // first.
            var points = voltage.Trend.Select(p => Tuple.Create(p.Key, true, p.Value)).Concat(q02.Trend.Select(p => Tuple.Create(p.Key, false, p.Value))).OrderBy(p => p.Item1);
            double? kv = null, charge = null;
            foreach (var point in points)
            {
                if (point.Item2)
                    kv = point.Item3;
                else
                    charge = point.Item3;
                // Nothing is updated until both kinds have been seen; after that, each point is
                // paired with the latest point of the other kind. For example, 10 kV, then 50 pC,
                // then 12 kV gives the updates (10, 50) and (12, 50).
                if (kv.HasValue && charge.HasValue)
                    template.UpdateStatus(kv.Value, charge.Value);
            }
        }

        protected static DataTable Table(string[] columns, IEnumerable<object[]> rows)
        {
            var table = new DataTable();
            foreach (var column in columns)
                table.Columns.Add(new DataColumnExt(column, 1));
            foreach (var row in rows)
                table.Rows.Add(row);
            return table;
        }
    }
}
