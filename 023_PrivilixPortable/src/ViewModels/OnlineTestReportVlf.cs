/*
 * Extends the online test report for a VLF test. The ReportAsync overload stores the line length
 * and elements, then runs the base report. The base report's call to the overridden Write adds the
 * cable length, the elements' distances and the located pulses after the base content.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using JalvaRel.Data.RFM;
using JalvaRel.IO.OnlineTest;
using Privilix.Portable.DataModel;
using Rs = JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// The Word report of a recorded VLF test: the online test report, then the line (length and joints) and the PD
    /// pulses located on it (recorded values 9, corrected amplitude, and 10, distance).
    /// </summary>
    public class OnlineTestReportVlf : OnlineTestReport
    {
        private double _lineLength;
        private CWTReflectometer.LineElement[] _elements;

        public Task ReportAsync(MeasureInfo measure, string template, string fileName, double lineLength, CWTReflectometer.LineElement[] elements)
        {
            _lineLength = lineLength;
            // These are set before the base ReportAsync because Write reads them; null becomes an
            // empty array, so the Length check holds.
            _elements = elements ?? new CWTReflectometer.LineElement[0];
            return ReportAsync(measure, template, fileName);
        }

        protected override string Title => Properties.Resources.VLFWindow;

        protected override void Write(DocXExporter report, MeasureInfo measure, OnlineTestPlayerComplex player)
        {
            base.Write(report, measure, player);
            report.AddApace();
            report.AddParagraph($"{Rs.CableLenght}: {_lineLength:0.0} m", 12, Brushes.Black, FontWeights.Bold, TextAlignment.Left);
            if (_elements.Length > 0)
                report.AddDataTable(Table(new[] { Rs.Distance, "" }, _elements.Select(e => new object[] { $"{e.Meters:0.0} m", e.Type.ToString() })), true);
            // Both recorded values must exist. Rows follow the amplitude times in order, and an
            // amplitude with no distance at its time is left out. For example, 320 pC at
            // 12:00:01.250 with 41.5 m gives the row 12:00:01.250, 41.5 m, 320 pC.
            if (player.Storage.Values.TryGetValue(9, out var amplitudes) && player.Storage.Values.TryGetValue(10, out var distances))
            {
                report.AddApace();
                report.AddDataTable(Table(new[] { Properties.Resources.Time, Rs.Distance, Rs.Amplitude },
                    amplitudes.Trend.OrderBy(p => p.Key)
                        .Where(p => distances.Trend.ContainsKey(p.Key))
                        .Select(p => new object[] { p.Key.ToString("HH:mm:ss.fff"), $"{distances.Trend[p.Key]:0.0} m", $"{p.Value:0} pC" })), true);
            }
        }
    }
}
