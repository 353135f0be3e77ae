/*
 * Builds a threshold (setpoint) report and writes it into an export document. A provider
 * constructed directly acts as a prototype, and GetReportProviderForCulture hands out per-culture
 * copies. On such a copy, PrepareReport builds a ThresholdReport under the target culture and then
 * restores the default culture, and LoadReport returns that prepared report. When either culture
 * is missing, LoadReport instead builds a report under the UI culture captured at construction.
 * Write renders a header, an optional subsystem section, and for each permitted group object
 * either a table of warning and alarm setpoints per device and signal name or a no-data line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using JalvaRel.CommonObjects;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class ThresholdReportProvider : IReportProviderCulture
    {
        #region properties

        /// <summary>
        /// Always false, so this provider never offers date-specific reports.
        /// </summary>
        public bool CanCreateReportOnDate { get { return false; } }

        public bool IncludeSubsystemReport { get; set; }
        public CultureInfo DefaultCulture { get; set; }

        public CultureInfo Culture { get; set; }
        public IReport SourceReport { get; set; }
        /// <summary>
        /// Captured from the constructing thread when the instance is created; LoadReport uses it
        /// only when Culture or DefaultCulture is missing.
        /// </summary>
        public CultureInfo CurrentUiCulture { get; set; } = System.Threading.Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// True on a directly constructed provider; copies made by GetReportProviderForCulture set
        /// it to false.
        /// </summary>
        public bool CanCreateForCulture { get; private set; } = true;
        /// <summary>
        /// Set only by PrepareReport, so it stays null until PrepareReport has run with both
        /// cultures set.
        /// </summary>
        IReport PreparedReport { get; set; }

        #endregion properties


        #region Providers

        public IReportProviderCulture GetReportProviderForCulture(System.Globalization.CultureInfo defaultCulture, System.Globalization.CultureInfo culrtre, IReport sourceReport)
        {
            // Only IncludeSubsystemReport is carried over; PreparedReport is not, so PrepareReport
            // must be called on the returned provider before LoadReport.
            return new ThresholdReportProvider
            {
                IncludeSubsystemReport = IncludeSubsystemReport,
                CanCreateForCulture = false,
                DefaultCulture = defaultCulture,
                Culture = culrtre,
                SourceReport = sourceReport
            };
        }

        public void PrepareReport(ReportDescriprion description)
        {
            // Without both cultures nothing is built and PreparedReport keeps its previous value.
            if (Culture == null || DefaultCulture == null) { return; }
            try
            {
                // The report is constructed while the thread runs under Culture, so
                // culture-dependent work in its constructor uses the target culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = Culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = Culture;
                PreparedReport = new ThresholdReport(IncludeSubsystemReport, Culture);
            }
            finally
            {
                // Runs in finally, so the thread returns to DefaultCulture even if building the
                // report throws; it sets DefaultCulture rather than whatever culture the thread
                // had before.
                System.Threading.Thread.CurrentThread.CurrentCulture = DefaultCulture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = DefaultCulture;
            }
        }
        public IReport LoadReport(ReportDescriprion description)
        {
            // This fallback builds a fresh report on every call.
            if (Culture == null || DefaultCulture == null) { return new ThresholdReport(IncludeSubsystemReport, CurrentUiCulture); }
            return PreparedReport;
        }

        #endregion Providers
        #region Write


        static Brush GetMainBrush()
        {
            return Brushes.Black;
        }

        public void Write(IExportDocument doc, IReport state, GeoObject root, GeoObject obj, ReportDescriprion description)
        {
            // A state that is not a ThresholdReport, or a null obj, writes nothing.
            if (!(state is ThresholdReport report) || obj == null)
            {
                return;
            }
            if (report.SubsystemReport != null)
            {
                // The subsystem section is written before the date and title header.
                SubsystemReportProvider.AddSubsystemReport(doc, obj, description, report.SubsystemReport, true);
            }
            var time = report.Time;
            // Stamps the time of writing, formatted with the thread's current culture.
            doc.AddParagraph(string.Format("{0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Right);
            doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            doc.AddParagraph(Resources.ThresholdReport_Name, 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
            doc.AddParagraph(obj.Name, 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
            // Groups are taken from root, while obj only supplies the title and name context;
            // ordering by Id keeps the section order stable.
            foreach (var groupObject in root.GetInternalObjectWithDevices().OrderBy(o => o.Id))
            {
                if (!LocalRoleManager.Current.IsObjectPermitted(groupObject.Id) || groupObject.IsBlank)
                {
                    continue;
                }
                // An empty ObjectFilter disables filtering; otherwise a group is kept only if some
                // enabled entry names it as IdParent.
                if (description.ObjectFilter.Count > 0 && !description.ObjectFilter.Any(f => f.IsEnabled && f.IdParent == groupObject.Id))
                {
                    continue;
                }
                var dvcs = groupObject.GetInternalDevices();
                // All is true for an empty device list, so a group with no devices is skipped as
                // well, because it has no setpoints.
                if (dvcs.All(d => d.IsTypeVirtual))
                {
                    var countSgn = dvcs.SelectMany(d => d.GetSignals()).Where(s => s.Setpoints != null).SelectMany(s => s.Setpoints);
                    if (!countSgn.Any())
                    {
                        continue;
                    }
                }
                doc.AddBreakingParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                doc.AddBreakingParagraph(ReportExtensions.GetObjectName(groupObject, obj), 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
                doc.AddBreakingParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                var setpoints = new List<ThresholdReport.ObjectSetpoint>();
                foreach (var d in groupObject.GetInternalDevices())
                {
                    // Channels recorded for this group and device; if none are recorded, the
                    // channel checks below let every setpoint through.
                    var channels = report.ChannelInfo.Where(r => r.ObjectId == groupObject.Id && r.DeviceId == d.Id).Select(i => i.Channel).Distinct();
                    // A setpoint passes when its signal and that signal's owner each either have
                    // no channel or use one of the recorded channels.
                    var objSetpoints = report.Setpoints.Where(p => p.ObjectId == groupObject.Id).Where(a => a.Signal.Device.Id == d.Id).Where(a => !a.Signal.Channel.HasValue || !channels.Any() || channels.Contains(a.Signal.Channel.Value)).Where(a => !a.Signal.Owner.Channel.HasValue || !channels.Any() || channels.Contains(a.Signal.Owner.Channel.Value));
                    setpoints.AddRange(objSetpoints);
                }

                if (setpoints.Any())
                {
                    // The four columns are parameter, device, warning value and alarm value, in
                    // the order AddSetpointRow fills them.
                    var table = new DataTable();
                    table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Param, 2) { Alignment = TextAlignmentEd.Left });
                    table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Device, 1));
                    table.Columns.Add(new DataColumnExt(Resources.ThresholdReport_T_WState, 1));
                    table.Columns.Add(new DataColumnExt(Resources.ThresholdReport_T_AState, 1));
                    // Sorting by device name before grouping by id makes the tables follow
                    // device-name order, since GroupBy keeps first-appearance order.
                    foreach (var grDvc in setpoints.OrderBy(d => d.Signal.Device.Name).GroupBy(s => s.Signal.Device.Id))
                    {
                        // Names are compared case-insensitively, so "Temp" and "TEMP" on one
                        // device fall into one group.
                        foreach (var grSgn in grDvc.OrderBy(g => g.Signal.Name.ToLowerInvariant()).GroupBy(s => s.Signal.Name.ToLowerInvariant()))
                        {
                            var warningStates = grSgn.Where(s => s.Setpoint.Type == SetpointType.Warning);
                            var alarningStates = grSgn.Where(s => s.Setpoint.Type == SetpointType.Alarming);
                            // If neither warning nor alarm values differ across the same-named
                            // signals of this device, one merged row is written using the first
                            // match; otherwise one row per signal id. An empty side yields zero
                            // groups, so it never triggers merging by itself.
                            var warningGroups = warningStates.GroupBy(w => w.Setpoint.Value).Count();
                            var alarmingGroups = alarningStates.GroupBy(w => w.Setpoint.Value).Count();
                            // For example, two signals each with warning 10 and no alarm give 1
                            // and 0, so one row is written. With warnings 10 and 12 the count is
                            // 2, so the rows are split per signal id.
                            if (warningGroups <= 1 && alarmingGroups <= 1 && (warningGroups == 1 || alarmingGroups == 1))
                            {
                                var any = grSgn.FirstOrDefault();
                                var w = warningStates.FirstOrDefault();
                                var a = alarningStates.FirstOrDefault();
                                AddSetpointRow(table, any, w, a);
                            }
                            else
                            {
                                // For each signal id, the first warning and the first alarm
                                // setpoint fill the row; a missing side shows the no-threshold
                                // text.
                                foreach (var grState in grSgn.GroupBy(s => s.Signal.Id))
                                {
                                    var any = grState.FirstOrDefault();
                                    var w = grState.FirstOrDefault(s => s.Setpoint.Type == SetpointType.Warning);
                                    var a = grState.FirstOrDefault(s => s.Setpoint.Type == SetpointType.Alarming);
                                    AddSetpointRow(table, any, w, a);
                                }
                            }
                        }
                    }
                    // The table is added only when at least one setpoint survived filtering for
                    // this group.
                    doc.AddDataTable(table, true);
                }
                else
                {
                    doc.AddParagraph(Resources.ThresholdReport_NoData, 12, GetMainBrush(), FontWeights.Bold, TextAlignment.Left);
                }
            }
        }

        static void AddSetpointRow(DataTable table, ThresholdReport.ObjectSetpoint any, ThresholdReport.ObjectSetpoint w, ThresholdReport.ObjectSetpoint a)
        {

            // Values use two decimals followed by the signal's units, formatted with the current
            // thread culture; any supplies the signal and device names.
            table.Rows.Add(any.Signal.Name,
                any.Signal.Device.Name,
                w == null ? Resources.NoThreshold : string.Format("{0:0.00} {1}", w.Setpoint.Value, w.Signal.Units),
                a == null ? Resources.NoThreshold : string.Format("{0:0.00} {1}", a.Setpoint.Value, a.Signal.Units));
        }

        #endregion Write

    }
}
