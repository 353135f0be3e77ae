/*
 * Builds a diagnostic report and writes it into an export document. LoadReport gets a report from
 * SqlCommands and then LoadAlarms adds alarm entries built from current device values. Write reads
 * those alarms, so LoadAlarms must run first for alarms to raise object states. Write outputs a
 * header, an optional table of object states, and then one section per object with its condition,
 * an alarm table and its elements, with tables placed among the elements by Order. The
 * _previousElement field links AddCommonElement, AddSpace and the end of Write: it decides which
 * kind of spacer a Break produces and whether a trailing spacer is removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using JalvaRel.CommonControlos;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using JalvaRel.Filtering;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using DataColumn = JalvaRel.Reporting.DataColumnExt;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Keeps per-write layout state in _previousElement, so how elements render depends on the
    /// order of calls within one Write.
    /// </summary>
    public class DiagnosticReportProvider : IReportProviderCulture
    {
        /// <summary>
        /// Reports from this provider are not built for a chosen date; this always returns false.
        /// </summary>
        public bool CanCreateReportOnDate => false;
        public virtual bool CanCreateForCulture => true;
        /// <summary>
        /// Defaults to the UI culture of the thread that constructs the instance, read once at
        /// construction.
        /// </summary>
        public CultureInfo CurrentUiCulture { get; set; } = Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Type of the last element AddCommonElement rendered. AddSpace reads it to choose the
        /// spacer kind, and Write resets it and checks it at the end.
        /// </summary>
        private ReportElementType _previousElement = ReportElementType.Break;

        public virtual IReport LoadReport(ReportDescriprion description)
        {
            // When description is null, the null-conditional passes null as the filter to
            // SqlCommands.LoadReport.
            var report = SqlCommands.LoadReport(description?.GetObjectFilter());
            // Alarms are appended in place to the loaded report, so Write later finds them in
            // report.Alarms.
            LoadAlarms(report);
            return report;
        }


        /// <summary>
        /// Turns the warning and alarm values of active, permitted devices into ReportAlarmSignal
        /// entries on report.Alarms. The whole body is in one try block, so any exception stops
        /// processing and keeps whatever alarms were already added.
        /// </summary>
        public void LoadAlarms(Report report)
        {
            try
            {
                List<GeoObject> roots = DataSourceAdapter.Current.GetRootObjects();
                var devices = new List<ExtendedValue>();
                var infos = new List<ObjectChannelInfo>();
                // A device reachable from several roots appears several times. Grouping by Id
                // keeps one device per Id and fetches channel info once per Id.
                foreach (IGrouping<long, Device> deviceGroup in roots.SelectMany(r => r.GetInternalDevices())
                    .Where(d =>
                        d.IsActive &&
                        LocalRoleManager.Current.IsDeviceIdPermitted(d.Id))
                    .GroupBy(i => i.Id))
                {
                    Device d = deviceGroup.FirstOrDefault();
                    if (d == null) continue;
                    IEnumerable<ExtendedValue> vs =
                        DataSourceAdapter.Current.GetDeviceValues(d.DeviceUniqueNumber).Where(v => v.State > 0);
                    if (!vs.Any()) continue;
                    infos.AddRange(DataSourceAdapter.Current.GetObectChannelInfo(deviceGroup.Key));
                    devices.AddRange(vs);
                }
               
                // The second pass maps each value back to its device and signal. It drops the
                // value if the device is not found, the signal is missing, or the signal's
                // CreateMessage is off.
                foreach (var v in devices)
                {
                    var device = roots.GetDeviceById(v.DeviceId);
                    if (device == null) continue;
                    Signal signal = device.GetSignals().FirstOrDefault(s => s.Id == v.SignalId);
                    if (signal == null || !signal.CreateMessage) continue;

                    // By default the alarm belongs to the device's owner object with channel 0. A
                    // channel-bound signal is moved to the object recorded for that device and
                    // channel, when such a record exists.
                    var objectId = device.Owner.Id;
                    uint channel = 0;

                    if (signal.Owner.Channel != null)
                    {
                        ObjectChannelInfo i = infos.FirstOrDefault(
                            c => c.DeviceId == device.Id && c.Channel == signal.Owner.Channel);
                        if (i != null)
                        {
                            objectId = i.ObjectId;
                            channel = i.Channel;
                        }
                    }
                    // The setpoint is matched by Type equal to the value's State; for example,
                    // State 2 picks the setpoint with Type 2. Without a usable match the value
                    // produces no alarm.
                    var setpoint = signal.Setpoints.FirstOrDefault(s => s.Type == v.State);
                    if (setpoint == null || !setpoint.CanUse) continue;

                    // Source keeps the Signal so that Write can later read its name, units, device
                    // and setpoints.
                    var e = new ReportAlarmSignal()
                    {
                        Channel = channel,
                        ObjectId = objectId,
                        SignalId = signal.Id,
                        DeviceId = device.Id,
                        Value = v.Value,
                        State = v.State,
                        Threshold = setpoint.Value,
                        Source = signal
                    };
                    report.Alarms.Add(e);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes the Base64 text and loads it as a bitmap from an in-memory stream. Invalid
        /// Base64 makes Convert.FromBase64String throw FormatException; AddCommonElement catches
        /// that around its call.
        /// </summary>
        public static BitmapImage Base64StringToBitmap(string base64String)
        {
            // Convert Base64 String to byte[]
            var imageBytes = Convert.FromBase64String(base64String);
            var ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            image.EndInit();

            return image;
        }

        /// <summary>
        /// Renders one element that is not part of a table. Text with line breaks is split into its
        /// non-empty lines, and each line is rendered through a clone of the element. For example,
        /// "A\r\n\r\nB" becomes "A" and "B", and the blank line is dropped. Regex.Split uses
        /// Environment.NewLine as the pattern, and a null Text makes it throw.
        /// </summary>
        private void AddCommonElement(IExportDocument doc, IReportElement e)
        {
            var texts = Regex.Split(e.Text, Environment.NewLine).Where(i => !string.IsNullOrEmpty(i)).ToArray();
            if (texts.Length > 1)
            {
                for (var i = 0; i < texts.Length; i++)
                {
                    var clone = e.Clone();
                    clone.Text = texts[i];
                    AddCommonElement(doc, clone);
                }

                return;
            }

            // FontColor is parsed with the WPF color converter, which accepts names or hex codes.
            // Any parse or cast failure falls back to black.
            var color = Colors.Black;
            try
            {
                color = (Color) ColorConverter.ConvertFromString(e.FontColor);
            }
            catch
            {
                color = Colors.Black;
            }

            var brush = new SolidColorBrush(color);
            switch (e.Type)
            {
                // For an Image element the text is Base64 picture data, shown centered at the
                // bitmap's own size. A decode failure adds nothing, yet _previousElement still
                // becomes Image.
                case ReportElementType.Image:
                {
                    try
                    {
                        BitmapImage bmp = Base64StringToBitmap(e.Text);
                        var image = new Image() {Source = bmp, Height = bmp.Height, Width = bmp.Width};
                        doc.AddUIElement(image, TextAlignment.Center);
                    }
                    catch
                    {
                    }
                }
                    break;
                case ReportElementType.HeaderParagraph:
                    doc.AddBreakingParagraph(e.Text, e.FontSize, brush, FontWeights.Bold, TextAlignment.Center);
                    break;
                // RedLineTableName, BoldParagraph and unknown types go through AddParagraph with a
                // leading tab. The other text types use AddBreakingParagraph without a tab.
                case ReportElementType.RedLineTableName:
                    doc.AddParagraph($"\t{e.Text}", e.FontSize, brush, FontWeights.Normal, TextAlignment.Justify);
                    break;
                case ReportElementType.MiddleParagraph:
                    doc.AddBreakingParagraph(e.Text, e.FontSize, brush, FontWeights.Normal, TextAlignment.Center);
                    break;
                case ReportElementType.Paragraph:
                    doc.AddBreakingParagraph(e.Text, e.FontSize, brush, FontWeights.Normal, TextAlignment.Justify);
                    break;
                case ReportElementType.HeaderTableName:
                    doc.AddBreakingParagraph(e.Text, e.FontSize, brush, FontWeights.Bold, TextAlignment.Center);
                    break;
                case ReportElementType.TableName:
                    doc.AddBreakingParagraph(e.Text, e.FontSize, brush, FontWeights.Bold, TextAlignment.Justify);
                    break;
                case ReportElementType.BoldParagraph:
                    doc.AddParagraph($"\t{e.Text}", e.FontSize, brush, FontWeights.Bold, TextAlignment.Justify);
                    break;
                // A Break writes no text. AddSpace sees the type of the element before it, because
                // _previousElement is only updated after this switch.
                case ReportElementType.Break:
                    AddSpace(doc);
                    break;
                case ReportElementType.RedLine:
                    // The red line is a 3-unit dark blue bar. A NaN Width leaves the width unset,
                    // so the layout decides it.
                    var rect = new Rectangle()
                        {Stroke = Brushes.DarkBlue, StrokeThickness = 3, Height = 3, Width = Double.NaN};
                    doc.AddUIElement(rect, TextAlignment.Justify);
                    break;
                default:
                    doc.AddParagraph($"\t{e.Text}", e.FontSize, brush, FontWeights.Normal, TextAlignment.Justify);
                    break;
            }

            // Set after rendering, so that the next Break and the trailing-Break check in Write
            // see this element's type.
            _previousElement = e.Type;
        }

        /// <summary>
        /// Both spacers are empty 12-point lines. After a heading or paragraph type that
        /// AddCommonElement writes with AddBreakingParagraph, the spacer also uses
        /// AddBreakingParagraph. After any other type, including another Break, it uses
        /// AddParagraph.
        /// </summary>
        private void AddSpace(IExportDocument doc)
        {
            switch (_previousElement)
            {
                case ReportElementType.HeaderParagraph:
                case ReportElementType.Paragraph:
                case ReportElementType.HeaderTableName:
                case ReportElementType.TableName:
                case ReportElementType.MiddleParagraph:
                    doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal,
                        TextAlignment.Center);
                    break;
                default:
                    doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                    break;
            }
        }

        /// <summary>
        /// Builds a DataTable from one Order group of grid elements. HeaderParagraph elements
        /// become columns sorted by Column, and the other elements become rows grouped by Row with
        /// cells sorted by Column. A cell's position comes from its sort order, not its Column
        /// value, so a row with a gap shifts its later cells left.
        /// </summary>
        private static void AddTable(IExportDocument doc, IGrouping<int, ReportElement> orderGroup)
        {
            var dataTable = new DataTable();
            foreach (var col in orderGroup.Where(e => e.Type == ReportElementType.HeaderParagraph).OrderBy(e => e.Column))
            {
                // WidthIndex sets the relative column width, and a value of 0 or less counts as 1.
                // A negative value also marks the column as a group; for example, -2 gives width 1
                // and IsGroup true.
                var data = new DataColumn(col.Text, col.WidthIndex > 0 ? col.WidthIndex : 1);
                data.IsGroup = col.WidthIndex < 0;
                // A header text already used by an earlier column is blanked and flagged
                // InHeaderGroup. This avoids adding a second column with the same name, which
                // DataTable rejects.
                if (dataTable.Columns.OfType<DataColumn>().Any(c => c.ColumnName == data.ColumnName))
                {
                    data.ColumnName = string.Empty;
                    data.InHeaderGroup = true;
                }

                dataTable.Columns.Add(data);
            }

            foreach (var rowGroup in orderGroup.Where(e => !(e.Type == ReportElementType.HeaderParagraph)).OrderBy(e => e.Row)
                .GroupBy(e => e.Row))
            {
                var vs = new List<object>();
                var types = new List<Tuple<int, ReportElement>>();
                var i = 0;
                foreach (var element in rowGroup.OrderBy(e => e.Column))
                {
                    vs.Add(element.Text);
                    types.Add(new Tuple<int, ReportElement>(i, element));
                    i++;
                }

                // Rows.Add takes the texts by position. A row with more cells than columns makes
                // DataTable throw, and the try block around AddTable in Write then skips the whole
                // table.
                DataRow row = dataTable.Rows.Add(vs.ToArray());

                // Each column maps a cell text to the first element that produced it. A later cell
                // with the same text in that column keeps that first element.
                foreach (Tuple<int, ReportElement> t in types)
                {
                    // The pattern match skips columns that are not DataColumnExt, which this file
                    // aliases as DataColumn, and binds col for the lookup.
                    if (!(dataTable.Columns[t.Item1] is DataColumn col)) continue;

                    var value = row[t.Item1] as string;

                    if (!col.ElementTypes.ContainsKey(value))
                    {
                        col.ElementTypes.Add(value, t.Item2);
                    }
                }
            }

            doc.AddDataTable(dataTable, true);
        }

        /// <summary>
        /// Every heading that uses this is drawn in black.
        /// </summary>
        private static Brush GetMainBrush()
        {
            return Brushes.Black;
        }

        /// <summary>
        /// Maps 2 to the alarm text and 1 to the warning text. Every other value, including 0 and
        /// negative values, maps to the normal text.
        /// </summary>
        private static string StateToString(int state)
        {
            switch (state)
            {
                case 2:
                    return Resources.AlarmState;
                case 1:
                    return Resources.WarningState;
                default:
                    return Resources.NormState;
            }
        }

        /// <summary>
        /// Produces the rounded value and units, a line break, and then the state text in
        /// parentheses. For example, value 5, units "mm/s" and state 1 give the rounded 5 with
        /// "mm/s", then "(warning text)" on the next line.
        /// </summary>
        public static string SetpointString(double value, string units, int state)
        {
            string text = StateToString(state);
            return $"{RoundTools.SmartRoundRules(value)} {units}{Environment.NewLine}({text})";
        }

        /// <summary>
        /// Non-Report states write nothing. When obj is set, root is dereferenced for its devices,
        /// and it is also dereferenced for every object that has parts. description.ObjectFilter is
        /// read whenever an object is checked against the filter.
        /// </summary>
        public void Write(IExportDocument doc, IReport state, GeoObject root, GeoObject obj,
            ReportDescriprion description)
        {
            if (!(state is Report report)) return;

            // Starting from Informal means a Break at the very start uses the plain AddParagraph
            // spacer in AddSpace.
            _previousElement = ReportElementType.Informal;

            if (obj != null)
            {
                // The date defaults to now. When root's devices have expert states, it becomes the
                // newest state Time; for example, states at 10:00 and 10:05 give 10:05.
                DateTime date = DateTime.Now;
                IExpertState[] states = null;
                IEnumerable<Device> devices = root.GetInternalDevices();
                if (devices.Any())
                {
                    states = DataSourceAdapter.Current.GetExpertStates(devices.Select(d => d.DeviceUniqueNumber).ToArray())
                        .ToArray();
                    if (states.Length != 0)
                    {
                        date = states.Max(s => s.Time);
                    }
                }

                var first = $"{Resources.Report_Header} \"{obj.Name}\"\n\r{Resources.AtDate} {date.ToLongDateString()} {date.ToShortTimeString()}.";
                doc.AddParagraph(first, 14, GetMainBrush(),
                    FontWeights.Bold, TextAlignment.Center);

                // The state table needs expert states and is not built for dynamic reports.
                if (states != null && states.Length > 0 && !report.IsDynamic)
                {
                    DateTime stateRequestTime = DateTime.Now;
                    // Active messages with their states are queried for a zero-length range at the
                    // current time. They supply the start time shown for each object that is not
                    // in the normal state.
                    var allMesseges = DataSourceAdapter.Current.GetMessageRange(
                        stateRequestTime,
                        stateRequestTime,
                        MessageQuerySettings.Active | MessageQuerySettings.WithStates);

                    var stateTable = new DataTable();
                    // Four columns: the equipment name, a Led UI element, the state text under an
                    // empty header flagged InHeaderGroup, and the alarm time.
                    stateTable.Columns.Add(new DataColumn(Resources.RW_GE_Equipment, 1));
                    stateTable.Columns.Add(new DataColumn(Resources.State, 0.15) {IsUiElement = true, DataType = typeof(Led)});
                    stateTable.Columns.Add(new DataColumn(string.Empty, 0.5) {InHeaderGroup = true});
                    stateTable.Columns.Add(new DataColumn(Resources.AlarmTime, 0.5));
                    foreach (IGrouping<long, IExpertState> stateByObject in states.GroupBy(s => s.ObjectId)
                        .OrderBy(g => g.Key))
                    {
                        if (!LocalRoleManager.Current.IsObjectPermitted(stateByObject.Key)) continue;

                        // An empty ObjectFilter lets every object through. Otherwise, an object is
                        // kept only if an enabled filter has IdParent equal to its id.
                        if (description.ObjectFilter.Count > 0 && !description.ObjectFilter.Any(f =>
                            f.IsEnabled &&
                            f.IdParent == stateByObject.Key)) continue;

                        GeoObject source = root.GetById((int) stateByObject.Key);
                        if (source == null) continue;

                        // The object state is its highest expert state, raised by any LoadAlarms
                        // alarm on the same object. For example, expert state 1 with an alarm of
                        // State 2 gives 2.
                        var stateValue = stateByObject.Max(s => s.State);

                        var alarms = report.Alarms.Where(a => a.ObjectId == stateByObject.Key);
                        if (alarms.Any())
                        {
                            stateValue = Math.Max(stateValue, alarms.Max(a => a.State));
                        }


                        var objectName = source.Owner != null
                            ? source.Owner.Name + "/" + source.Name
                            : source.Name;

                        var textState = StateToString(stateValue);
                        var endTime = "~";


                        var led = new Led() {Width = 23, Height = 23};
                        // The Led colour follows the state: 0 is green, 1 is gold and 2 is red.
                        // Any other value leaves the Led's default colour, while the text column
                        // shows the normal state.
                        switch (stateValue)
                        {
                            case 0:
                                led.Color = Colors.Green;
                                break;
                            case 1:
                                led.Color = Colors.Gold;
                                break;
                            case 2:
                                led.Color = Colors.Red;
                                break;
                        }

                        // For a state above zero, the time shown is the earliest positive message
                        // state among the active messages owned by this object. If there is none,
                        // "~" stays.
                        if (stateValue > 0)
                        {
                            var nearMessages = allMesseges.Where(m => m.OwnerId == source.Id);
                            if (nearMessages.Any())
                            {
                                IEnumerable<MessageState> sts = nearMessages.SelectMany(m => m.States)
                                    .Where(s => s.State > 0);
                                if (sts.Any())
                                {
                                    DateTime time = sts.Min(s => s.Time);
                                    endTime = time.ToShortDateString() + " " + time.ToShortTimeString();
                                }
                            }
                        }

                        // The values are in the same order as the four columns added above.
                        stateTable.Rows.Add(objectName, led, textState, endTime);
                    }

                    // The heading and table appear only if at least one object passed the
                    // permission and filter checks.
                    if (stateTable.Rows.Count > 0)
                    {
                        doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        doc.AddParagraph(Resources.StateTableHeader, 12, GetMainBrush(),
                            FontWeights.Bold, TextAlignment.Center);
                        doc.AddParagraph(string.Empty, 12, Brushes.Black,
                            FontWeights.Normal, TextAlignment.Justify);
                        doc.AddDataTable(stateTable, false);
                    }
                }
            }


            // Parts are sorted by ObjectId, filtered by permission and grouped per object. The
            // deferred query is enumerated once by Any and again by foreach.
            var objectGroups = report.Parts.OrderBy(p => p.ObjectId)
                .Where(p => LocalRoleManager.Current.IsObjectPermitted(p.ObjectId)).GroupBy(p => p.ObjectId);
            if (objectGroups.Any())
            {
                foreach (var objectGroup in objectGroups)
                {
                    if (description.ObjectFilter.Count > 0 && !description.ObjectFilter.Any(f =>
                        f.IsEnabled &&
                        f.IdParent == objectGroup.Key)) continue;

                    GeoObject source = root.GetById((int) objectGroup.Key);
                    if (source == null) continue;
                    doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

                    doc.AddParagraph(source.GetObjectName(obj), 14, GetMainBrush(),
                        FontWeights.Bold, TextAlignment.Center);

                    doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

                    var alarms = report.Alarms.Where(a => a.ObjectId == objectGroup.Key).ToArray();
                    // The condition starts from the highest Severity among the object's parts and
                    // is raised by its alarms, as in the state table. The group is never empty, so
                    // Max always has a value.
                    var objectState = objectGroup.Select(g => (int) g.Severity).Max();

                    if (alarms.Length != 0)
                    {
                        objectState = Math.Max(objectState, alarms.Max(a => a.State));
                    }

                    doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                    doc.AddParagraph(Resources.EquipmentCondition + ": " + StateToString(objectState), 12, GetMainBrush(),
                        FontWeights.Bold, TextAlignment.Left);
                    doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

                    if (alarms.Length != 0)
                    {
                        doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        doc.AddBreakingParagraph(Resources.AlarmReport_T_GeneralHeader, 12, GetMainBrush(),
                            FontWeights.Bold, TextAlignment.Center);
                        doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal,
                            TextAlignment.Justify);

                        var alarmTable = new DataTable();
                        alarmTable.Columns.Add(new DataColumn(Resources.AlarmReport_T_Param, 2)
                            {Alignment = TextAlignmentEd.Left});
                        alarmTable.Columns.Add(new DataColumn(Resources.AlarmReport_T_Device, 1));
                        alarmTable.Columns.Add(new DataColumn(Resources.AlarmReport_T_Value, 1));
                        alarmTable.Columns.Add(new DataColumn(Resources.AlarmReport_T_Threshold, 1));
                        // Rows are ordered from the highest State down. An alarm whose Source is
                        // not a Signal, or whose row fails to build, is left out and the table
                        // continues.
                        foreach (ReportAlarmSignal a in alarms.OrderByDescending(a => a.State))
                        {
                            try
                            {
                                if (a.Source is Signal signal)
                                {
                                    var signalName = signal.Name;
                                    if (signal.Owner.Channel != null)
                                        signalName += $" ({signal.Owner.Name})";
                                    // The threshold cell is filled only if the signal still has a
                                    // usable setpoint of the alarm's State; otherwise it is null.
                                    // The value is fixed to two decimals, so 3.456 with "mm/s"
                                    // shows "3.46 mm/s".
                                    Setpoint ch = signal.Setpoints.FirstOrDefault(s => s.CanUse && s.Type == a.State);
                                    alarmTable.Rows.Add(
                                        signalName,
                                        signal.Device.Name,
                                        string.Format("{0:0.00} {1}", a.Value, signal.Units),
                                        ch == null ? null : SetpointString(a.Threshold, signal.Units, a.State)
                                    );
                                }
                            }
                            catch
                            {
                            }
                        }

                        doc.AddDataTable(alarmTable, true);
                        doc.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                    }

                    var orderGroup = objectGroup;
                    // Parts without elements are ignored. If none of this object's parts has
                    // elements, a blank-report paragraph is written instead.
                    if (orderGroup.Any(i => i.Elements.Count > 0))
                    {
                        // Parts are ordered by their largest element Order and then grouped by
                        // DeviceKey. Each device's elements therefore render together, with
                        // devices in the order they first appear.
                        foreach (IGrouping<long, ReportPart> gbi in orderGroup.Where(i => i.Elements.Count > 0)
                            .OrderBy(i => i.Elements.Max(e => e.Order)).GroupBy(g => g.DeviceKey))
                        {
                            // Informal elements never render. Elements that lack Row or Column are
                            // free elements, and those with both belong to grid tables.
                            IEnumerable<ReportElement> elements = gbi.SelectMany(p => p.Elements).OrderBy(e => e.Order)
                                .Where(i => i.Type != ReportElementType.Informal);
                            List<ReportElement> tmp = elements
                                .Where(e => !e.Row.HasValue || !e.Column.HasValue)
                                .ToList();
                            var tables = elements.Where(e => e.Row.HasValue && e.Column.HasValue).ToList();

                            if (tables.Count > 0)
                            {
                                // Grid elements that share one Order form one table. Because the
                                // elements are already sorted by Order, the groups come in
                                // ascending Order.
                                IGrouping<int, ReportElement>[] tables2 = tables.GroupBy(e => e.Order).ToArray();
                                if (tables2.Length != 0)
                                {
                                    var prevIndex = int.MinValue;
                                    var index = int.MaxValue;
                                    // Before each table, the free elements with Order strictly
                                    // between the previous table's Order and this table's are
                                    // written; after it, those strictly between this and the next
                                    // table's Order. For example, tables at 5 and 9 with free
                                    // elements at 3, 7 and 12 write 3, table 5, 7, table 9, 12. A
                                    // free element whose Order equals a table's Order is not
                                    // written.
                                    for (var i = 0; i < tables2.Length; i++)
                                    {
                                        var current = tables2[i].Key;
                                        if (i < tables2.Length - 1)
                                        {
                                            index = tables2[i + 1].Key;
                                        }
                                        else
                                        {
                                            index = int.MaxValue;
                                        }

                                        IGrouping<int, ReportElement> t = tables2[i];
                                        foreach (ReportElement c in tmp.Where(c => c.Order > prevIndex && c.Order < current)
                                            .ToArray())
                                        {
                                            AddCommonElement(doc, c);
                                            // Written elements are removed from tmp, so a later
                                            // pass cannot write them again.
                                            tmp.Remove(c);
                                        }

                                        // A table that fails to build is skipped, and the free
                                        // elements around it are still written.
                                        try
                                        {
                                            AddTable(doc, t);
                                        }
                                        catch (Exception)
                                        {
                                        }

                                        foreach (ReportElement next in tmp.Where(c => c.Order > current && c.Order < index)
                                            .ToArray())
                                        {
                                            AddCommonElement(doc, next);
                                            tmp.Remove(next);
                                        }

                                        prevIndex = current;
                                    }
                                }
                            }
                            else
                            {
                                // Without grid elements, the free elements are written in
                                // ascending Order.
                                foreach (ReportElement e in tmp)
                                {
                                    AddCommonElement(doc, e);
                                }
                            }
                        }
                    }
                    else
                    {
                        doc.AddParagraph(Resources.Report_Blank_Text, 12, Brushes.Black, FontWeights.Bold,
                            TextAlignment.Justify);
                    }
                }
            }
            else
            {
                doc.AddParagraph(Resources.Report_Blank_Text, 12, Brushes.Black, FontWeights.Bold,
                    TextAlignment.Justify);
            }

            // A trailing Break would leave an empty spacer paragraph at the end of the document,
            // so the last paragraph is dropped. _previousElement is reset at the start of each
            // call, so only elements written by this Write decide this.
            if (_previousElement == ReportElementType.Break)
            {
                doc.RemoveLastParagraph();
            }
        }

        /// <summary>
        /// Returns a new DiagnosticReportProviderCulture that carries both cultures and the source
        /// report. This instance's CurrentUiCulture is not passed on.
        /// </summary>
        public virtual IReportProviderCulture GetReportProviderForCulture(CultureInfo defaultCulture,
            CultureInfo culrtre, IReport sourceReport)
        {
            return new DiagnosticReportProviderCulture()
            {
                DefaultCulture = defaultCulture,
                Culture = culrtre,
                SourceReport = sourceReport
            };
        }

       
        /// <summary>
        /// Performs no work, so calling it before LoadReport has no effect.
        /// </summary>
        public virtual void PrepareReport(ReportDescriprion description)
        {
            
        }
    }
}
