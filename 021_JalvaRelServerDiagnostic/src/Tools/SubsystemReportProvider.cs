/*
 * Renders a subsystem report into an export document. LoadReport creates a SubsystemReport loaded
 * with the current UI culture, and Write passes it to AddSubsystemReport. That method writes a
 * heading block, then goes through the objects in name order. For each device and subsystem group
 * it adds a table listing every rule with its on/off status and thresholds.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Jalvarel.Expert.Kernel;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Common;
using JalvaRel.Reporting;
using System.Data;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using SubDevice = JalvaRel.Server.Diagnostic.Tools.SubsystemReport.SubDevice;
using SubObject = JalvaRel.Server.Diagnostic.Tools.SubsystemReport.SubObject;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class SubsystemReportProvider : IReportProvider
    {
        public bool CanCreateReportOnDate => false;

        public System.Globalization.CultureInfo CurrentUiCulture { get; set; } = Thread.CurrentThread.CurrentUICulture;

        public IReport LoadReport(ReportDescriprion description) => new SubsystemReport().Also(o => o.Load(this.CurrentUiCulture));

        public void Write(IExportDocument doc, IReport state, GeoObject root, GeoObject obj, ReportDescriprion description)
        {
            // A report of any other type is ignored and nothing is written.
            if (state is SubsystemReport report)
            {
                AddSubsystemReport(doc, obj, description, report);
            }
        }

        /// <summary>
        /// Returns true only if at least one table was added. With enabledOnly, objects whose
        /// devices have no enabled item are skipped entirely; Write always passes false.
        /// </summary>
        public static bool AddSubsystemReport(IExportDocument doc, GeoObject obj, ReportDescriprion description, SubsystemReport report, bool enabledOnly = false)
        {
            var result = false;
            // The heading has a right-aligned timestamp, a blank line, then the title and the
            // object's name centred, and another blank line.
            doc.AddParagraph($"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToShortTimeString()}", 12, Brushes.Black, FontWeights.Normal, TextAlignment.Right);
            doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            doc.AddParagraph(Resources.Sub_Report_Title, 14, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
            doc.AddParagraph(obj.Name, 14, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
            doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

            if (report.Objects.Count == 0)
            {
                doc.AddParagraph($"\t{Resources.Sub_Report_NoSubsystemsSetup}", 12, Brushes.Black, FontWeights.Normal, TextAlignment.Left);
                doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            }
            else
            {
                foreach (var o in report.Objects.OrderBy(o => o.Source.Name))
                {
                    if (enabledOnly && !o.Items.Any(ji => ji.Items.Any(j => !j.IsDisebled)))
                    {
                        continue;
                    }

                    doc.AddParagraph(o.Source.GetObjectName(obj), 14, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
                    doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

                    // An empty object filter admits every object. Otherwise only objects matching
                    // an enabled filter entry by parent id get tables, though their name has
                    // already been written above.
                    if (description.ObjectFilter.Count <= 0 || description.ObjectFilter.Any(f => f.IsEnabled && f.IdParent == o.Source.Id))
                    {
                        // Groups come from the whole subsystem collection in key order, so all
                        // devices list their tables in the same group order. A device gets a table
                        // only for the groups it contains.
                        foreach (var g in report.Collection.Subsystems.GroupBy(s => s.Group).OrderBy(i => i.Key))
                        {
                            foreach (var dev in o.Items.Where(i => i.ContansSubGroup(g.Key)))
                            {
                                doc.AddParagraph($"{Resources.Sub_Report_Subsystem}: \"{g.Key}\" ({Resources.Device}: {dev.Source.Name}):", 12, Brushes.Black, FontWeights.Normal, TextAlignment.Left);
                                doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

                                var dt = new DataTable();
                                dt.Columns.Add(new DataColumnExt(Resources.Sub_Report_ActiveRules, 2) { Alignment = TextAlignmentEd.Left });
                                dt.Columns.Add(new DataColumnExt(Resources.Sub_Report_Status, 1) { Alignment = TextAlignmentEd.Left });
                                dt.Columns.Add(new DataColumnExt(Resources.Threshold, 3) { Alignment = TextAlignmentEd.Left });

                                var items = dev.Items.Where(i => i.Source.Group == g.Key).ToArray();

                                for (var i = 0; i < items.Length; i++)
                                {
                                    // Rows are numbered from 1 within each table, so the third
                                    // rule reads "3) Title".
                                    var file = $"{i + 1}) {items[i].Source.Title}";
                                    var status = items[i].IsDisebled ? Resources.Sub_Report_Status_off : Resources.Sub_Report_Status_on;
                                    var threshold = string.Empty;

                                    if (items[i].Threshoplds.Count > 0)
                                    {
                                        // Several thresholds are stacked in one cell, one per
                                        // line; a rule without thresholds gets an empty cell.
                                        threshold = string.Join(Environment.NewLine, items[i].Threshoplds);
                                    }

                                    dt.Rows.Add(file, status, threshold);
                                }

                                doc.AddDataTable(dt, true);
                                // The heading and the note for a report with no subsystems never
                                // set the result.
                                result = true;
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
