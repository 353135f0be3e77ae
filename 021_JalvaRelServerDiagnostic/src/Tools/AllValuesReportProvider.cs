/*
 * Turns the all-values report into a document. A provider that has both cultures builds the report
 * under Culture in PrepareReport and hands that copy out from LoadReport; without either culture,
 * LoadReport builds a fresh report on the current thread. Write renders a dated header, then a
 * section for each object that passes the role, blank and filter checks, with a table of the
 * report's values for that object's devices narrowed by channel. GetReportProviderForCulture makes
 * culture-bound copies that cannot themselves make culture copies or reports on a date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using JalvaRel.CommonObjects;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using Brushes = System.Windows.Media.Brushes;
using TextAlignment = System.Windows.TextAlignment;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class AllValuesReportProvider : IReportProviderCulture, IReportProvider
    {
        public CultureInfo CurrentUiCulture { get; set; } = Thread.CurrentThread.CurrentUICulture;
	
        public bool CanCreateReportOnDate { get; set; } = true;

		public CultureInfo DefaultCulture { get; set; }
        public CultureInfo Culture { get; set; }
        public bool CanCreateForCulture { get; private set; } = true;
        public IReport SourceReport { get; set; }

        private IReport PreparedReport { get; set; }

        #region Implementation of IReportProviderCulture

        /// <summary>
        /// The copy keeps only the cultures and the source report; its CurrentUiCulture still
        /// defaults from the calling thread.
        /// </summary>
        public IReportProviderCulture GetReportProviderForCulture(CultureInfo defaultCulture, CultureInfo culrtre, IReport sourceReport)
        {

            return new AllValuesReportProvider
            {           
                CanCreateReportOnDate = false,
                CanCreateForCulture = false,
                DefaultCulture = defaultCulture,
                Culture = culrtre,
                SourceReport = sourceReport
            };
        }

       

        public void PrepareReport(ReportDescriprion description)
        {
            // Without both cultures nothing is prepared, and LoadReport then builds the report
            // itself.
            if (Culture == null || DefaultCulture == null) return;
            try
            {
                // Both thread cultures are switched so that resource strings and formatting during
                // construction follow Culture.
                Thread.CurrentThread.CurrentCulture = Culture;
                Thread.CurrentThread.CurrentUICulture = Culture;
                PreparedReport = new AllValuesReport(description);
            }
            finally
            {
                // Runs even if construction throws, and sets DefaultCulture rather than whatever
                // the thread had before.
                Thread.CurrentThread.CurrentCulture = DefaultCulture;
                Thread.CurrentThread.CurrentUICulture = DefaultCulture;
            }
        }

        public IReport LoadReport(ReportDescriprion description)
        {
            // With both cultures set, this returns whatever PrepareReport stored, which is null if
            // PrepareReport was never called.
            return Culture == null || DefaultCulture == null ? new AllValuesReport(description) : PreparedReport;
        }
        private static Brush GetMainBrush()
        {
            return Brushes.Black;
        }
        public void Write(IExportDocument doc, IReport state, GeoObject root, GeoObject obj, ReportDescriprion description)
        {
            var report = state as AllValuesReport;
            // A state that is not an AllValuesReport, or a null obj, writes nothing.
            if (report == null || obj == null) return;
            // Falls back to now when no time was requested, so the header time can differ slightly
            // from the moment the values were read.
            var ttgen = description.TimeToGenerate.HasValue ? description.TimeToGenerate.Value : DateTime.Now;

            doc.AddParagraph($@"{ttgen.ToLongDateString()} {ttgen.ToShortTimeString()}", 12,
              Brushes.Black, System.Windows.FontWeights.Normal, TextAlignment.Right);
            doc.AddParagraph(@"", 14, Brushes.Black, System.Windows.FontWeights.Normal, TextAlignment.Justify);
            doc.AddParagraph(Resources.AllValuesReport_Name, 14, GetMainBrush(), System.Windows.FontWeights.Bold, TextAlignment.Center);
            doc.AddParagraph(obj.Name, 14, GetMainBrush(), System.Windows.FontWeights.Bold, TextAlignment.Center);

            // Objects are walked in Id order, and each check below skips one that the role
            // forbids, that is blank, or that the filter excludes.
            foreach (var groupObject in root.GetInternalObjectWithDevices().OrderBy(o => o.Id))
            {
                if(!LocalRoleManager.Current.IsObjectPermitted(groupObject.Id)) continue;
                if (groupObject.IsBlank) continue;
                // With a non-empty filter, an object stays only if some enabled entry names it as
                // IdParent; an empty filter keeps all objects.
                if (description.ObjectFilter.Count > 0 && !description.ObjectFilter.Any(f => f.IsEnabled && f.IdParent == groupObject.Id)) continue;
                var devices = groupObject.GetInternalDevices();
                // An object whose devices are all virtual stays only if some signal has setpoints;
                // for an object with no devices All is true and the setpoint check finds nothing,
                // so it is skipped.
                if (devices.All(d => d.IsTypeVirtual)) 
                {
                    if(!devices.SelectMany(d => d.GetSignals()).Where(s => s.Setpoints != null).SelectMany(s => s.Setpoints).Any()) continue;
                }
                doc.AddBreakingParagraph(@"", 14, Brushes.Black, System.Windows.FontWeights.Normal, TextAlignment.Justify);
                doc.AddBreakingParagraph(groupObject.GetObjectName(obj), 14, GetMainBrush(), System.Windows.FontWeights.Bold, TextAlignment.Center);
                doc.AddBreakingParagraph(@"", 14, Brushes.Black, System.Windows.FontWeights.Normal, TextAlignment.Justify);
                doc.AddBreakingParagraph(@"", 12, Brushes.Black, System.Windows.FontWeights.Normal, TextAlignment.Center);
                // Checks the whole report, not this object, so an object with no matching values
                // still gets an empty table.
                if (report.Values.Any())
                {
                    var table = new System.Data.DataTable();
                    table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Param, 2) {Alignment = TextAlignmentEd.Left });
                    table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Device));
                    table.Columns.Add(new DataColumnExt(Resources.Group));
                    table.Columns.Add(new DataColumnExt(Resources.Value));
					table.Columns.Add(new DataColumnExt(Resources.UpdateTime));
                    var alarms = new List<AllValuesReport.SignalValue>();

					foreach (var device in groupObject.GetInternalDevices().OrderBy(i => i.Name))
                    {
                        // Channels registered for this object and device; an empty set means no
                        // channel restriction.
                        var channels = report.ChannelInfo.Where(r => r.ObjectId == groupObject.Id && r.DeviceId == device.Id).Select(i => i.Channel).Distinct();
                        var q1 = report.Values.Where(a => a.Signal.Device.Id == device.Id);
                        // A value passes if its signal has no channel, the device has no
                        // registered channels, or the channel is among them; q3 applies the same
                        // rule to the owner's channel. Example: with channels {1, 2}, a signal on
                        // channel 3 is dropped and one with no channel is kept.
                        var q2 = q1.Where(a => !a.Signal.Channel.HasValue || !channels.Any() || channels.Contains(a.Signal.Channel.Value));
                        var q3 = q2.Where(a => !a.Signal.Owner.Channel.HasValue || !channels.Any() || channels.Contains(a.Signal.Owner.Channel.Value));
                        alarms.AddRange(q3);
                    }

                    foreach (var signalValue in alarms.OrderBy(i => i.Signal.Name))
                    {
                        // Value is rounded to four decimals, so 12.345678 shows as 12.3457, and is
                        // followed by the units; the time uses the current culture's default
                        // format.
                        table.Rows.Add(signalValue.Signal.Name,
                                signalValue.Signal.Device.Name,
                                signalValue.Signal.Owner.Name,
	                            
	                            $@"{Math.Round(signalValue.Value.Value, 4)} {signalValue.Signal.Units}",
                                signalValue.Value.Time.ToString());
                    }
                    doc.AddDataTable(table, true);
                }
                else
                {
                    doc.AddParagraph(Resources.AllValuesReport_NoData, 12, GetMainBrush(), System.Windows.FontWeights.Bold,
                        TextAlignment.Left);
                }
            }
        }

        #endregion
    }
}
