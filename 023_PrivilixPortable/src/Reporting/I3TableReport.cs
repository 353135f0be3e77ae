/*
 * Exports a folder's route measurements to a single-sheet XLSX file, with one row per route folder
 * and one numeric column per route point. ExecuteFolder is the only supported entry point. It asks
 * for a file name and scans the folder tree once to build the columns. A second scan collects, per
 * route folder, the value of each point's measurement closest to the current time, and ClosedXML
 * writes the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privilix.Portable.CustomTools;
using Privilix.Portable.DataModel;
using System.Data;
using System.Text.RegularExpressions;
using Privilix.Portable.Properties;
using Microsoft.Win32;

namespace Privilix.Portable.Reporting
{
    public class I3TableReport : ICustomToolsExtended
    {
        /// <summary>
        /// Built once: a pattern for runs of characters not allowed in sheet names, plus any
        /// trailing run that ends in dots.
        /// </summary>
        private static readonly string INVALIDREGSTR = GetRegexString();

        public string IconSource { get { return "Images/PD30.png"; } }

        public string Title { get { return Resources.I3TableReport_ACTEVXlsxReport; } }

        public string DeviceType { get { return "3I"; } }

        /// <summary>
        /// Only folder execution is offered; the device, measure and range entry points throw
        /// NotSupportedException.
        /// </summary>
        public bool CanApplyToDevice { get { return false; } }

        public bool CanApplyToFolder { get { return true; } }

        public bool CanApplyToMeasure { get { return false; } }

        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context)
        {
            throw new NotSupportedException();
        }

        private static string GetRegexString()
        {
            // Regex.Escape leaves the closing bracket unescaped, so it is escaped by hand to stay
            // inside the character class.
            var forbidden = Regex.Escape(@"\/*?:[].,").Replace("]", @"\]");
            // The first alternative takes a trailing run ending in dots, the second any other run,
            // and each match becomes one underscore: "A/B.." becomes "A_B_".
            return string.Format(@"([{0}]*\.+$)|([{0}]+)", forbidden);
        }

        public static string Truncate(string source, int length)
        {
            if (source.Length > length)
            {
                source = source.Substring(0, length);
            }
            return source;
        }

        public static string MakeValidSheetName(string name)
        {
            string result = Regex.Replace(name, INVALIDREGSTR, "_");
            // Excel limits sheet names to 31 characters, so the cleaned name is cut after
            // replacement.
            return Truncate(result, 31);
        }

        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            // Without a plugin for the 3I device type that implements IRouteSettings, the export
            // does nothing.
            var plugin = DeviceBrowserManager.GetPlugin(DeviceType) as IRouteSettings;
            if (plugin == null)
            {
                return;
            }

            // The same timestamp names the file and is the reference time for picking each point's
            // measurement.
            var nearest = DateTime.Now;
            var dlg = new SaveFileDialog { DefaultExt = ".xlsx", Filter = "XLSX (.xlsx)|*.xlsx", FileName = DeviceFolder.MakeValidFileName(string.Format("{0}-{1}", folder.Name, nearest)) };
            if (!dlg.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var table = new DataTable();

                table.Columns.Add(Resources.I3TableReport_ExecuteFolder_Sn, typeof(string));
                table.Columns.Add(Resources.I3TableReport_ExecuteFolder_PanelName, typeof(string));
                table.Columns.Add(Resources.I3TableReport_ExecuteFolder_PannelModel,typeof(string));
                table.Columns.Add(Resources.I3TableReport_ExecuteFolder_PanelManufacturer, typeof(string));

                // Deferred query grouping every measure in the folder tree by its parent point,
                // ordered by name; it runs again in the second loop.
                var points = folder.GetAllFolders().SelectMany(f => f.Measures).GroupBy(m => m.Parent).OrderBy(g => g.Key.Name);
                foreach (var point in points)
                {
                    if (!point.Key.Attributes.ContainsKey("ROUTE POINT")) { continue; }
                    // The first route point with a ROUTE attribute folder above it names the
                    // table; otherwise the folder name is used.
                    if (string.IsNullOrEmpty(table.TableName))
                    {
                        var route = point.Key.GetAttributeUpFolder("ROUTE");
                        if (route != null)
                        {
                            table.TableName = route.Name;
                        }
                    }

                    // Points sharing a name share one column.
                    if (table.Columns.Contains(point.Key.Name)) { continue; }
                    table.Columns.Add(point.Key.Name, typeof(double));
                }

                if (string.IsNullOrEmpty(table.TableName))
                {
                    table.TableName = folder.Name;
                }
                table.TableName = MakeValidSheetName(Resources.I3SheetName + "-" + table.TableName);

                table.Columns.Add(Resources.I3TableReport_ExecuteFolder_Comment, typeof(string));

                // Keyed by the folder holding the route points, with that folder's point names and
                // values.
                var routes = new Dictionary<DeviceFolder, List<PanelParameter>>();
                foreach (var point in points)
                {
                    if (point.Key.ParentFolder == null) { continue; }
                    if (!point.Key.Attributes.ContainsKey("ROUTE POINT")) { continue; }

                    List<PanelParameter> list;
                    if (!routes.TryGetValue(point.Key.ParentFolder, out list))
                    {
                        list = new List<PanelParameter>();
                        routes.Add(point.Key.ParentFolder, list);
                    }

                    // Among all measures of the point, the one closest to the export time in
                    // either direction is used.
                    var info = point.Key.Measures.OrderBy(m => Math.Abs((nearest - m.Time).TotalSeconds)).FirstOrDefault();
                    if (info == null) { continue; }

                    if (info.HeaderParameters == null)
                    {
                        info.HeaderParameters = info.LoadHeaderParameters();
                    }

                    // NaN remains when the type is neither acoustic nor TEV, or when parameter 402
                    // or 406 is missing.
                    double voltage = double.NaN;
                    switch (info.HeaderParameters.MeasureType)
                    {
                        case MeasureType.Acoustyc:
                            var ac1 = info.HeaderParameters.Parameters.FirstOrDefault(i => i.Id == 402);
                            if (ac1 != null)
                            {
                                voltage = ac1.Value;
                            }
                            break;
                        case MeasureType.TEV:
                            var tv = info.HeaderParameters.Parameters.FirstOrDefault(i => i.Id == 406);
                            if (tv != null)
                            {
                                voltage = tv.Value;
                            }
                            break;
                    }
                    list.Add(new PanelParameter { Key = point.Key.Name, Value = voltage });
                }

                int num = 0;
                foreach (var route in routes.OrderBy(p => p.Key.Name))
                {
                    num++;
                    // Column 0 gets a running number and column 1 the route folder name; model,
                    // manufacturer and comment stay empty.
                    var row = new object[table.Columns.Count];
                    row[0] = num;
                    row[1] = route.Key.Name;
                    foreach (var point in route.Value)
                    {
                        // Values are placed by column name, and points without a column are
                        // skipped.
                        var index = table.Columns.IndexOf(point.Key);
                        if (index < 0) { continue; }
                        row[index] = point.Value;
                    }
                    table.Rows.Add(row);
                }

                // The table becomes the worksheet, named by its cleaned TableName.
                wb.AddWorksheet(table);

                var sheet = wb.Worksheets.FirstOrDefault();

                wb.SaveAs(dlg.FileName);
            }
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context)
        {
            throw new NotSupportedException();
        }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context)
        {
            throw new NotSupportedException();
        }

        internal class PanelParameter
        {
            public double Value { get; set; }
            public string Key { get; set; }
        }
    }
}
