/*
 * Produces a localized alarm report for a tree of objects and writes it into an export document. A
 * provider created directly can hand out per-culture copies through GetReportProviderForCulture.
 * On a copy, PrepareReport builds an AlarmReport under the copy's Culture and LoadReport returns
 * it, so PrepareReport must run first or LoadReport yields null. Write then walks the permitted,
 * filtered groups under root, gathers each group's signal/message pairs per device and channel,
 * and emits a state line, a parameter table and a note on diagnostic (expert) states.
 * StateToString maps 0 to normal, 1 to warning and any other number to alarm.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class AlarmReportProvider : IReportProviderCulture, IReportProvider
    {
        public bool CanCreateReportOnDate => false;

        public System.Globalization.CultureInfo DefaultCulture { get; set; }

        public System.Globalization.CultureInfo Culture { get; set; }

        public IReport SourceReport { get; set; }

        /// <summary>
        /// Taken from the thread that constructs the provider, not from Culture.
        /// </summary>
        public System.Globalization.CultureInfo CurrentUiCulture { get; set; } = System.Threading.Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// True on a provider created directly; copies made by GetReportProviderForCulture set it
        /// to false.
        /// </summary>
        public bool CanCreateForCulture { get; private set; } = true;

        /// <summary>
        /// Null until PrepareReport runs with both cultures set.
        /// </summary>
        private IReport PreparedReport { get; set; }

        /// <summary>
        /// Creates an independent copy bound to the given cultures and source report; nothing from
        /// this instance is carried over.
        /// </summary>
        public IReportProviderCulture GetReportProviderForCulture(System.Globalization.CultureInfo defaultCulture, System.Globalization.CultureInfo culrtre, IReport sourceReport)
        {
            return new AlarmReportProvider { CanCreateForCulture = false, DefaultCulture = defaultCulture, Culture = culrtre, SourceReport = sourceReport };
        }

        public void PrepareReport(ReportDescriprion description)
        {
            // Without both cultures nothing is built, and PreparedReport keeps its previous value.
            if (Culture == null || DefaultCulture == null) return;

            try
            {
                // The AlarmReport constructor runs with Culture as both the thread's culture and
                // its UI culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = Culture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = Culture;

                PreparedReport = new AlarmReport();
            }
            finally
            {
                // Runs even if the constructor throws, and sets DefaultCulture rather than
                // whatever culture the thread had before the call.
                System.Threading.Thread.CurrentThread.CurrentCulture = DefaultCulture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = DefaultCulture;
            }
        }

        public IReport LoadReport(ReportDescriprion description)
        {
            // Missing cultures give a fresh, unprepared AlarmReport instead of PreparedReport.
            if (Culture == null || DefaultCulture == null) return new AlarmReport();

            return PreparedReport;
        }

        private static Brush GetMainBrush()
        {
            return Brushes.Black;
        }

        /// <summary>
        /// Example: a setpoint of Type 1 gives the rounded value, a space, the units and a line
        /// break, then the localized warning text in lower case inside brackets.
        /// </summary>
        public static string SetpointString(Setpoint setpoint, string units)
        {
            var stateStr = StateToString(setpoint.Type, true, true);

            return $"{RoundTools.SmartRoundRules(setpoint.Value)} {units}{Environment.NewLine}{stateStr}";
        }

        /// <summary>
        /// Any state other than 0 or 1, including negative values, is reported as alarm. Lowering
        /// is applied before the brackets are added.
        /// </summary>
        public static string StateToString(int state, bool bracket, bool toLower)
        {
            var stateStr = string.Empty;

            switch (state)
            {
                case 0:
                    stateStr = Resources.NormState; break;
                case 1:
                    stateStr = Resources.WarningState; break;
                default:
                    stateStr = Resources.AlarmState; break;
            }

            if (toLower) stateStr = stateStr.ToLowerInvariant();

            if (bracket) stateStr = $"({stateStr})";

            return stateStr;
        }

        /// <summary>
        /// Uses the localized state text with its case unchanged, prefixed by the State label and a
        /// colon.
        /// </summary>
        public string ReportStateString(int state)
        {
            return $"{Resources.State}: {StateToString(state, false, false)}";
        }

        /// <summary>
        /// Does nothing unless state is an AlarmReport and obj is set. Three bold centred lines
        /// come first: the report header, obj's name, and the current local date and time.
        /// </summary>
        public void Write(IExportDocument doc, IReport state, GeoObject root, GeoObject obj, ReportDescriprion description)
        {
            if (state is AlarmReport rep && obj != null)
            {
                DateTime readedTime = rep.Time;

                doc.AddParagraph(Resources.AlarmReportHeader, 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
                doc.AddParagraph(obj.Name, 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
                doc.AddParagraph(string.Format(Resources.Report_CreationTimePattern, DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString()), 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);

                // An empty report skips the per-group loop and prints only the all-normal message.
                if (rep.HasContent)
                {
                    // Groups are written in ascending Id order.
                    foreach (var groupObject in root.GetInternalObjectWithDevices().OrderBy(o => o.Id))
                    {
                        // Groups the current role may not see, and blank groups, are left out.
                        if (!LocalRoleManager.Current.IsObjectPermitted(groupObject.Id) || groupObject.IsBlank) continue;

                        // An empty ObjectFilter keeps every group. Otherwise a group needs an
                        // enabled filter entry whose IdParent equals its Id.
                        if (description.ObjectFilter.Count > 0 && !description.ObjectFilter.Any(f2 => f2.IsEnabled && f2.IdParent == groupObject.Id)) continue;

                        var devs = groupObject.GetInternalDevices();

                        // Skips groups whose devices are all virtual and whose signals carry no
                        // setpoints. All is true on an empty sequence, so a group with no devices
                        // is skipped as well.
                        if (devs.All(d => d.IsTypeVirtual) && !devs.SelectMany(d => d.GetSignals()).Where(s => s.Setpoints != null).SelectMany(s => s.Setpoints).Any()) continue;

                        doc.AddBreakingParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);


                        // The group's heading is its name as returned by GetObjectName relative to
                        // obj.
                        doc.AddBreakingParagraph(groupObject.GetObjectName(obj), 14, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
                        doc.AddBreakingParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

                        var pairs = new List<ValueSignalPair>();

                        foreach (var device in groupObject.GetInternalDevices())
                        {
                            // Distinct channel numbers recorded for this group and device.
                            var channels = (from r in rep.ChannelInfo where r.ObjectId == groupObject.Id && r.DeviceId == device.Id select r.Channel).Distinct();
                            // A pair is kept when its signal has no channel, when no channels are
                            // recorded, or when its channel is listed. The owner's channel must
                            // pass the same test. With channels {1, 3}, a signal on channel 2 is
                            // dropped; with no recorded channels, every pair of the device stays.
                            var pairsInner = (from p in rep.Pairs where p.ObjectId == groupObject.Id select p).Where(a => a.Signal.Device.Id == device.Id)
                                .Where(a => !a.Signal.Channel.HasValue || !channels.Any() || channels.Contains(a.Signal.Channel.Value))
                                .Where(a => !a.Signal.Owner.Channel.HasValue || !channels.Any() || channels.Contains(a.Signal.Owner.Channel.Value));

                            pairs.AddRange(pairsInner);
                        }


                        // This is a deferred query, so it is evaluated again on each Any and Max
                        // below.
                        var expertStates = rep.ExpertStates.Where(s => s.ObjectId == groupObject.Id);

                        if (pairs.Any())
                        {
                            // The header takes the higher of the worst message state and the worst
                            // expert state, and expertMax stays 0 when there are no expert states.
                            // For maxState 1 and expertMax 2, the header shows the alarm state.
                            var maxState = pairs.Max(a => a.Message.CurrentState);
                            var expertMax = 0;
                            if (expertStates.Any()) expertMax = expertStates.Max(s => s.State);
                           
                            var messageHeader = ReportStateString(Math.Max(maxState, expertMax));



                            doc.AddBreakingParagraph(messageHeader, 12, GetMainBrush(), FontWeights.Bold, TextAlignment.Left);
                            doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                            doc.AddBreakingParagraph(Resources.AlarmReport_T_GeneralHeader, 12, GetMainBrush(), FontWeights.Bold, TextAlignment.Center);
                            doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);

                            var table = new DataTable();

                            table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Param, 2) { Alignment = TextAlignmentEd.Left });
                            table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Device, 1));
                            table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Value, 1));
                            table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Threshold, 1));
                            table.Columns.Add(new DataColumnExt(Resources.AlarmReport_T_Time, 1));

                            // Rows are ordered by device Id, and pairs of the same device keep
                            // their collected order.
                            foreach (var a in pairs.OrderBy(a => a.Signal.Device.Id))
                            {
                                // An exception while building a row drops only that row; the rest
                                // of the table is still written.
                                try
                                {
                                    var sigName = a.Signal.Name;

                                    if (a.Signal.Owner.Channel.HasValue)
                                    {
                                        sigName = $"{sigName} ({a.Signal.Owner.Name})";
                                    }

                                    // The threshold cell uses the first usable setpoint whose type
                                    // matches the message's current state, and stays empty when
                                    // none matches.
                                    var setpoint = a.Signal.Setpoints.FirstOrDefault(s => s.CanUse && s.Type == a.Message.CurrentState);

                                    table.Rows.Add(
                                        sigName,
                                        a.Signal.Device.Name,
                                        $"{a.Message.LastState.Value:0.00} {a.Signal.Units}",
                                        setpoint == null ? null : SetpointString(setpoint, a.Signal.Units),
                                        $"{a.Message.CreationTime.ToShortDateString()} {a.Message.CreationTime.ToLongTimeString()}");
                                }
                                catch
                                {
                                }

                            }

                            doc.AddDataTable(table, true);

                            // The diagnostic note appears only when expert states are strictly
                            // worse than the tabled alarms, for example 2 over 1 but not 1 over 1.
                            if (expertMax > maxState)
                            {
                                doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                                doc.AddParagraph(string.Format(Resources.AlarmReport_T_AlarmsOnDiagnostic, StateToString(expertStates.Max(i => i.State), false, true)), 12, Brushes.Black, FontWeights.Bold, TextAlignment.Justify);
                            }
                        }
                        else if (expertStates.Any())
                        {
                            // There are no alarm pairs but there are expert states, so the state
                            // line comes from the expert states alone, followed by the no-alarms
                            // text and the diagnostic note.
                            doc.AddParagraph(ReportStateString(expertStates.Max(s => s.State)), 12, GetMainBrush(), FontWeights.Bold, TextAlignment.Left);
                            doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                            doc.AddParagraph(Resources.AlarmReport_NoAlarms, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                            doc.AddParagraph(string.Format(Resources.AlarmReport_T_AlarmsOnDiagnostic, StateToString(expertStates.Max(i => i.State), false, true)), 12, Brushes.Black, FontWeights.Bold, TextAlignment.Justify);
                        }
                        else
                        {
                            // There are neither alarms nor expert states, so the group is reported
                            // in state 0.
                            doc.AddParagraph(ReportStateString(0), 12, GetMainBrush(), FontWeights.Bold, TextAlignment.Left);
                            doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                            doc.AddParagraph(Resources.AlarmReport_NoAlarms, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        }
                    }

                }
                else
                {
                    doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                    doc.AddParagraph(Resources.AlarmReport_All_NormState, 12, GetMainBrush(), FontWeights.Bold, TextAlignment.Left);
                    doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                    doc.AddParagraph(Resources.AlarmReport_NoAlarms, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                }
            }
        }
    }
}
