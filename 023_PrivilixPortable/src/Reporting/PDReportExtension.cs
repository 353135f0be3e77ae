/*
 * Builds a PD report for a device folder or for chosen measurements, then shows it in a window
 * that can also export it to Word. Run opens a modal progress window on the UI thread and starts a
 * background thread at ProcessFolder, which picks the measurements, keeps those inside a day
 * window taken from the folder's settings and passes them to a SetPdProcessor. The finished result
 * is posted back to the caller's dispatcher, where SyncResult has CreateReport write it into a
 * FlowDocument, and writes it again into a Word file when the user exports. The progress window
 * and the processor live in fields shared by both threads. The Abort button reaches the processor
 * through those fields, and the processor's progress events update the window.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Privilix.Portable.CustomTools;
using Privilix.Portable.DataModel;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Diagnostic.Charts;
using System.Threading;
using System.Windows.Media;
using System.Windows.Documents;
using JalvaRel.CommonControlos;
using JalvaRel.PdExpert;
using JalvaRel.Location;
using JalvaRel.Data;
using JalvaRel.Filtering;
using netExtensionLib.Xml;
using netExtensionLib.Charting;
using OxyPlot.Series;
using System.Windows.Controls;
using System.Text;
using OxyPlot;
using OxyPlot.Axes;
using FontWeights = System.Windows.FontWeights;
using System.Threading.Tasks;

namespace Privilix.Portable.Reporting
{
    /// <summary>
    /// Report tool that works on folders and on one or more measurements; the device entry point
    /// does nothing. Derived types can change the device type, switch on recommendations and supply
    /// per-channel parameters through the virtual members.
    /// </summary>
    public class PDReportExtension : CustomTools.ICustomToolsExtended, CustomTools.ICustomTools, CustomTools.ICustomReport
    {
        /// <summary>
        /// Locks the whole body of ProcessFolder, so on one instance a second worker waits until
        /// the first run has finished, including its finally block.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Created by Run on the UI thread and set back to null only by CloseProgress. The worker
        /// reads it in its catch and finally blocks to reach the UI dispatcher, and the progress
        /// handler writes to it.
        /// </summary>
        private ProgressWindow _progress = null;

        /// <summary>
        /// Holds a value only while ProcessFolder is inside its processing block; the finally block
        /// there clears it. Because the abort handler uses a null-conditional call, pressing Abort
        /// before or after processing does nothing.
        /// </summary>
        private SetPdProcessor _setProcessor = null;

        #region Свойства
        /// <summary>
        /// Shown as the tool's caption and used as the title of every message box and of the report
        /// window.
        /// </summary>
        public string Title => Properties.Resources.PDReport;

        /// <summary>
        /// Virtual, so a derived report can return another device type string in place of this
        /// default.
        /// </summary>
        public virtual string DeviceType => "GIS-DM";

        /// <summary>
        /// False, matching ExecuteDevice, which has an empty body.
        /// </summary>
        public bool CanApplyToDevice => false;

        /// <summary>
        /// Folder runs go through ExecuteFolder, which processes every measurement in the folder.
        /// </summary>
        public bool CanApplyToFolder => true;

        /// <summary>
        /// Measurement runs go through ExecuteMeasure or ExecuteRange, which limit processing to
        /// the given measurements.
        /// </summary>
        public bool CanApplyToMeasure => true;

        /// <summary>
        /// Признак необходимости выводить рекомендации
        /// </summary>
        public virtual bool Recomendations => false;
        #endregion

        /// <summary>
        /// Получить информацию о каналах прибора.
        /// </summary>
        /// <param name="measurement">Измерение прибора</param>
        /// <returns>Информация о каналах прибора.</returns>
        public virtual ReportChannelParameters GetChannelParameters(DeviceMeasurement measurement)
        {
            // The base version returns null, so the data converter gets no channel parameters
            // unless a derived type overrides this.
            return null;
        }

        /// <summary>
        /// Получить информацию о каналах прибора.
        /// </summary>
        /// <param name="source">Источник данных</param>
        /// <returns>Информация о каналах прибора.</returns>
        private ReportChannelParameters SelectChannelParameters(object source)
        {
            // Passed as a callback to DevicePdDataConverter.EnumeratePdData. Any source that is
            // not a DeviceMeasurement, null included, gives null and never reaches the virtual
            // method.
            var measure = source as DeviceMeasurement;

            if (measure != null)
            {
                return GetChannelParameters(measure);
            }

            return null;
        }

        #region Выполнение действия
        /// <summary>
        /// Left empty because CanApplyToDevice is false.
        /// </summary>
        public void ExecuteDevice(PortableDevice device, CustomToolsExecutionContext context)
        {
        }

        /// <summary>
        /// With no measurement and no range, ProcessFolder takes every measurement in the folder
        /// before the Runtime and day-window filters.
        /// </summary>
        public void ExecuteFolder(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            Run(null, folder, context, null);
        }

        public void ExecuteMeasure(MeasureInfo measure, CustomToolsExecutionContext context)
        {
            // The one-element range is not null, so ProcessFolder uses exactly this measurement.
            // The measurement's parent folder supplies the settings, the equipment setup and the
            // folder name in the report.
            Run(measure, measure.Parent, context, new[] { measure });
        }

        public void ExecuteRange(IEnumerable<MeasureInfo> measures, CustomToolsExecutionContext context)
        {
            // Only the first item is read here, to find the folder. The full sequence is handed on
            // and enumerated again later on the worker thread.
            var measure = measures.FirstOrDefault();
            if (measure == null)
            {
                // An empty selection returns before any progress window is created, so the user
                // sees nothing.
                return;
            }

            // Every measurement in the range is processed, but the folder and its settings come
            // from the first measurement's parent alone.
            Run(measure, measure.Parent, context, measures);
        }

        /// <summary>
        /// Запуск обработки данных.
        /// </summary>
        /// <param name="measure">Прибор, по которому должен быть сформирован отчет. Может иметь значение null.</param>
        /// <param name="folder">Baза, по которой должен быть сформирован отчет. Не может иметь значение null.</param>
        /// <param name="context">Контекст выполнения операции.</param>
        /// <param name="range">Набор измерений прибора для обработки. Может иметь значение null.</param>
        private void Run(MeasureInfo measure, DeviceFolder folder, CustomToolsExecutionContext context, IEnumerable<MeasureInfo> range)
        {
            JalvaRel.PdExpert.PdExpert.SetDefaultName();

            // Owned by the caller's window so that the modal dialog stays in front of it.
            _progress = new ProgressWindow()
            {
                Owner = context.Caller
            };
            // Unsubscribed again in CloseProgress, so the handler does not outlive the window.
            _progress.Abort += _progress_Abort;

            // A background thread does not keep the process alive if the application exits while
            // processing is still running.
            Thread worker = new Thread(ProcessFolder) { IsBackground = true };
            // ParameterizedThreadStart accepts a single object, so the four arguments are packed
            // into a tuple. ProcessFolder casts it back and reads Item1 to Item4 in this same
            // order, so the two places must stay in step.
            worker.Start(new Tuple<MeasureInfo, DeviceFolder, CustomToolsExecutionContext, IEnumerable<MeasureInfo>>(measure, folder, context, range));

            // Blocks this UI thread until the window closes. The worker asks for the close through
            // the dispatcher, and that request is handled only while this thread pumps messages,
            // which ShowDialog does.
            _progress.ShowDialog();
        }

        /// <summary>
        /// Raised by the progress window's Abort button and forwarded to whichever processor is
        /// running at that moment.
        /// </summary>
        private void _progress_Abort(object sender, EventArgs e)
        {
            _setProcessor?.Abort();
        }

        /// <summary>
        /// Must run on the progress window's UI thread, which is why the worker reaches it through
        /// Dispatcher.BeginInvoke. Calling it again after the field is null returns at once, so
        /// extra calls do no harm.
        /// </summary>
        private void CloseProgress()
        {
            if (_progress == null)
            {
                return;
            }

            _progress.Abort -= _progress_Abort;

            // Closing is skipped when the window is not visible, but the field is still cleared
            // below.
            if (_progress.IsVisible)
            {
                _progress.Close();
            }

            _progress = null;
        }

        /// <summary>
        /// Runs on the worker thread and does all the heavy work: it configures settings, selects
        /// and filters measurements, runs the set processor and posts the result to the UI. Every
        /// exit, whether a normal end, an early return or an exception, reaches the finally block
        /// that closes the progress window.
        /// </summary>
        private void ProcessFolder(object sender)
        {
            // Everything below, up to the final close request, runs under the instance lock.
            lock (_lock)
            {
                try
                {
                    // Two passes of collection with waits for finalizers. Objects that become free
                    // only after the first pass's finalizers have run are collected by the second
                    // pass, before the memory-heavy processing starts.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // A wrong argument type ends the run quietly. The finally block still closes
                    // the progress window.
                    var args = sender as Tuple<MeasureInfo, DeviceFolder, CustomToolsExecutionContext, IEnumerable<MeasureInfo>>;
                    if (args == null)
                    {
                        return;
                    }

                    // General configuration comes first, then the equipment setup for this folder,
                    // and both happen before the result provider is initialized and its settings
                    // are read.
                    PdSettingsManager.Configure();

                    PdSettingsManager.ConfigureEquipment(args.Item2);

                    PdExpertFileResultProvider provider = PdExpertResultProvider.Init() as PdExpertFileResultProvider;

                    // Handed to the SetPdProcessor constructor below.
                    var matrixBase = provider.GetSettings();

                    // Settings are read from the folder that was passed in. For a range, that is
                    // the first measurement's parent folder.
                    PDReportSettings settings = GetSettings(args.Item2);

                    IEnumerable<MeasureInfo> measures;

                    // An explicit range wins. Without one, a given measurement limits the folder
                    // to measurements at or before its time. With neither, the whole folder is
                    // used.
                    if (args.Item4 != null)
                    {
                        measures = args.Item4;
                    }
                    else if (args.Item1 != null)
                    {
                        measures = args.Item2.GetMeasures().Where(i => i.Time <= args.Item1.Time);
                    }
                    else
                    {
                        measures = args.Item2.GetMeasures();
                    }

                    // Runtime measurements are dropped. Turning the result into an array stops the
                    // later filters, counts and Max from enumerating the source again.
                    MeasureInfo[] measuresArray = measures.Where(m => m.Attribute != MeasureAttribute.Runtime).ToArray();

                    // An empty selection returns without a report; the finally block still closes
                    // the progress window.
                    if (measuresArray.Length == 0)
                    {
                        return;
                    }

                    // Header parameters that are missing are loaded in parallel for each
                    // measurement, before the device type and measurement types are read below.
                    // Measurements that already have them are left as they are.
                    Parallel.ForEach(measuresArray, m =>
                    {
                        if (m.HeaderParameters == null)
                        {
                            m.HeaderParameters = m.LoadHeaderParameters();
                        }
                    });

                    // The device type comes from the first measurement only, so this assumes all
                    // measurements belong to one device.
                    var deviceType = measuresArray[0].Parent.ParentDevice.Type;

                    var browser = DeviceBrowserManager.GetPlugin(deviceType);

                    // A report is produced only if at least one measurement is ZoneHF, UHF, HFUHF
                    // or LFHF, or is one the device plugin calls trend-compatible with HF.
                    // Otherwise the run ends with no message.
                    if (!measuresArray.Any(m => m.Type == MeasureType.ZoneHF || m.Type == MeasureType.UHF || m.Type == MeasureType.HFUHF || m.Type == MeasureType.LFHF || browser.MeasureTypesTrendCompatible(MeasureType.HF, m.Type)))
                    {
                        return;
                    }

                    // The window is measured back from the newest measurement, not from the
                    // current time. For example, if the newest is at day 100 and settings.Days is
                    // 30, minTime is day 70 and measurements from day 70 onward are kept.
                    DateTime maxTime = measuresArray.Max(m => m.Time);

                    DateTime minTime = maxTime.Subtract(TimeSpan.FromDays(settings.Days));

                    // This filters the whole array, including measurements whose types did not
                    // pass the check above.
                    measures = measuresArray.Where(m => m.Time >= minTime);

                    // The count is worked out once and passed to ProcessSet along with the data.
                    int measuresCount = measures.Count();

                    // Only possible when settings.Days is negative, since otherwise the newest
                    // measurement always passes m.Time >= minTime.
                    if (measuresCount == 0)
                    {
                        return;
                    }

                    PdExpertSetResult result = null;

                    try
                    {
                        // A new processor is made for each run and kept in the field so that the
                        // Abort button can reach it from the UI thread.
                        _setProcessor = new SetPdProcessor(matrixBase);

                        _setProcessor.Progress += setProcessor_Progress;

                        var useMatrix = settings.UseMatrix;

                        // Measurements are fed newest first. For each measurement,
                        // SelectChannelParameters supplies the optional channel parameters, and
                        // useMatrix is passed both here and to ProcessSet.
                        var dataProducer = DevicePdDataConverter.EnumeratePdData(measures.OrderByDescending(m => m.Time), useMatrix, SelectChannelParameters);

                        result = _setProcessor.ProcessSet(dataProducer, measuresCount, useMatrix);
                    }
                    finally
                    {
                        // Unsubscribing and clearing the field happen even when ProcessSet throws,
                        // so a later Abort press has nothing to call.
                        if (_setProcessor != null)
                        {
                            _setProcessor.Progress -= setProcessor_Progress;
                            _setProcessor = null;
                        }
                    }

                    // A null result, for example after processing was stopped, ends the run
                    // without a report.
                    if (result == null)
                    {
                        return;
                    }

                    // The report has to be built on the caller's UI thread because it creates WPF
                    // elements. BeginInvoke does not wait, so the worker goes straight on to its
                    // finally block, queues the progress close after this call and releases the
                    // lock.
                    args.Item3.Caller.Dispatcher.BeginInvoke(new Action<PdExpertSetResult, DeviceFolder, CustomToolsExecutionContext, PDReportSettings>(SyncResult), result, args.Item2, args.Item3, settings);
                }
                catch (Exception e)
                {
                    // The message box is shown on the window's UI thread, as the worker cannot
                    // show UI itself.
                    _progress.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
                finally
                {
                    // Runs on every path, early returns included, so the modal progress dialog in
                    // Run is always asked to close.
                    _progress.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CloseProgress();
                    }));
                }
            }
        }

        /// <summary>
        /// Settings come from the PDREPORTSETTINGS attribute, found through GetAttributeUp. A
        /// missing or empty value, or one that fails to deserialize, gives a default
        /// PDReportSettings instead of an error.
        /// </summary>
        private static PDReportSettings GetSettings(DeviceFolder folder)
        {
            try
            {
                var settingsStr = folder.GetAttributeUp("PDREPORTSETTINGS");
                if (!string.IsNullOrEmpty(settingsStr))
                {
                    return settingsStr.StringDeserializeAs<PDReportSettings>();
                }
                else
                {
                    return new PDReportSettings();
                }
            }
            catch
            {
                // Every exception, including a lookup failure, is swallowed here and the defaults
                // are used.
                return new PDReportSettings();
            }
        }

        /// <summary>
        /// Runs on the caller's UI thread. It writes the report once into a FlowDocument for
        /// display and shows it in a modal window. The Word export does not convert that document:
        /// it calls CreateReport again with a DOCX writer, so both outputs come from the same code.
        /// </summary>
        private void SyncResult(PdExpertSetResult result, DeviceFolder folder, CustomToolsExecutionContext context, PDReportSettings settings)
        {
            try
            {
                FlowDocument doc = new FlowDocument();

                // The second constructor argument is null; CreateReport writes only through this
                // wrapper, and the wrapper fills doc.
                FlowExportDocument exportDoc = new FlowExportDocument(doc, null);

                CreateReport(result, folder, settings, exportDoc);

                BaseReportWindow wnd = new BaseReportWindow(doc, settings.Header)
                {
                    Title = Title,
                    Owner = context.Caller,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DocxExporter = new Action<string>(filename =>
                    {
                        // The writer is disposed by using even when CreateReport throws. The page
                        // size and margins come from PrintLayout.A4_1.
                        using (DocXExportDocumentcs wordExp = new DocXExportDocumentcs(null, filename, null))
                        {
                            wordExp.Setup(PrintLayout.A4_1.Margin.Left, PrintLayout.A4_1.Margin.Top, PrintLayout.A4_1.Margin.Right, PrintLayout.A4_1.Margin.Bottom, PrintLayout.A4_1.Size.Width, PrintLayout.A4_1.Size.Height);

                            CreateReport(result, folder, settings, wordExp);

                            wordExp.Save();
                        }
                    })
                };

                // Blocks until the user closes the report; any exports happen during this call.
                wnd.ShowDialog();
                // Drops the window's reference to the export closure, which holds the result, the
                // folder and the settings.
                wnd.DocxExporter = null;
            }
            catch (Exception e)
            {
                // Errors from building or showing the report are shown in a message box and not
                // passed on.
                MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks from the folder up through its parents and collects, innermost first, the names of
        /// folders whose FOLDERTYPE attribute is not empty. For Root(set) &gt; Middle(unset) &gt;
        /// Leaf(set) the list becomes [Leaf, Root]; CreateReport reverses it into "Root, Leaf".
        /// </summary>
        public static void GetNameFromAttributes(List<string> name, DeviceFolder folder)
        {
            if (!string.IsNullOrEmpty(folder.GetAttribute("FOLDERTYPE")))
            {
                name.Add(folder.Name);
            }

            if (folder.ParentFolder != null)
            {
                GetNameFromAttributes(name, folder.ParentFolder);
            }
        }

        /// <summary>
        /// Collects every folder name from this folder up to the top, innermost first. CreateReport
        /// uses it only when no folder has a FOLDERTYPE attribute.
        /// </summary>
        public static void GetNameFromFolder(List<string> name, DeviceFolder folder)
        {
            name.Add(folder.Name);

            if (folder.ParentFolder != null)
            {
                GetNameFromFolder(name, folder.ParentFolder);
            }
        }

        /// <summary>
        /// Channel indexes are zero-based. When the collection is null, has no entry for the index
        /// or has an empty name, the result is the Channel resource text followed by index + 1, so
        /// index 0 gives the Channel text and 1.
        /// </summary>
        private static string GetChannelName(int index, ChannelNameCollection collection)
        {
            string result = null;
            if (collection != null)
            {
                var name = collection.Items.FirstOrDefault(i => i.Index == index);
                if (name != null)
                {
                    result = name.Name;
                }
            }

            if (string.IsNullOrEmpty(result))
            {
                result = Properties.Resources.Channel + " " + (index + 1).ToString();
            }

            return result;
        }

        /// <summary>
        /// Writes the whole report through the IExportDocument interface, so the same sequence
        /// feeds both the on-screen FlowDocument and the Word export. The header comes first, then
        /// one section per channel with alarm texts, defects, graphs and optional recommendations,
        /// and the settings comment comes last.
        /// </summary>
        private void CreateReport(PdExpertSetResult result, DeviceFolder folder, PDReportSettings settings, IExportDocument writer)
        {
            // The time stamp is taken when this method runs, so the screen view and a later Word
            // export show different times.
            DateTime now = DateTime.Now;

            writer.AddParagraph(string.Format("{0} {1}", now.ToLongDateString(), now.ToShortTimeString()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Right);

            string folderName = folder.Name;

            // A title from the settings replaces the whole name. Otherwise the folder chain with
            // FOLDERTYPE is used, then the full folder chain, and the folder's own name is kept
            // only if both are empty.
            if (!string.IsNullOrEmpty(settings.Title))
            {
                folderName = settings.Title;
            }
            else
            {
                List<string> nameParts = new List<string>();
                GetNameFromAttributes(nameParts, folder);

                if (nameParts.Count == 0)
                {
                    GetNameFromFolder(nameParts, folder);
                }

                if (nameParts.Count > 0)
                {
                    // Both helpers collect innermost first, so reversing puts the outermost folder
                    // first.
                    nameParts.Reverse();
                    folderName = string.Join(", ", nameParts);
                }
            }

            writer.AddParagraph(Properties.Resources.R_PD_ReportTitle.SCharReplace(), 16, Brushes.DarkBlue, FontWeights.Bold, TextAlignment.Center);
            writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
            writer.AddParagraph(string.Format(Properties.Resources.R_PD_AnalysisObject.SCharReplace(), folderName), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            writer.AddParagraph(string.Format(Properties.Resources.R_PD_Device.SCharReplace(), folder.ParentDevice.Name), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            // With one measurement only the end time is printed; otherwise the report shows a
            // From–To range.
            if (result.ProcessedMeasures == 1)
            {
                writer.AddParagraph(string.Format(Properties.Resources.R_PD_MeasurementDateSingle.SCharReplace(), result.STo), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            }
            else
            {
                writer.AddParagraph(string.Format(Properties.Resources.R_PD_MeasurementDate.SCharReplace(), result.SFrom, result.STo), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
            }

            writer.AddParagraph(string.Format(Properties.Resources.R_PD_MeasurementCount.SCharReplace(), result.ProcessedMeasures), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);

            writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
            // Channels are the keys of TotalPdi in ascending order. Channels with no PDI trend get
            // no section.
            var channels = result.TotalPdi.Select(m => m.Key).Distinct().Select(c => c).OrderBy(c => c);
            var chNames = folder.GetChannelNames();
            // With no channels, the report holds only the header and the optional comment.
            if (channels.Any())
            {
                // Recommendations need a derived type that turns Recomendations on, a span longer
                // than RecommendationsAfter days and more than one measurement. For example, From
                // at day 0, To at day 45 and RecommendationsAfter at 30 gives 45 > 30, so they are
                // produced.
                bool createRecomendation = Recomendations && ((result.To - result.From).TotalDays > settings.RecommendationsAfter) && result.ProcessedMeasures > 1;
                foreach (var channel in channels)
                {
                    writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                    ParameterTrend pdiTrend;
                    result.TotalPdi.TryGetValue(channel, out pdiTrend);
                    string chName = GetChannelName(channel, chNames);
                    if (string.IsNullOrEmpty(chName))
                    {
                        chName = string.Format("{0} {1}", Properties.Resources.Channel.SCharReplace(), channel + 1);
                    }

                    writer.AddBreakingParagraph(chName, 14, Brushes.DarkBlue, FontWeights.Bold, TextAlignment.Center);
                    writer.AddBreakingParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);

                    // defectIndex numbers the defects actually written. alarmsCount holds a level
                    // rather than a count: 0 for none, 1 for a warning, 2 for an alarm.
                    // defectSeverity is the highest severity value found.
                    int defectIndex = 0;
                    int alarmsCount = 0;
                    int defectSeverity = 0;
                    int status = 0;

                    if (createRecomendation)
                    {
                        // Only matches over 10 percent count toward severity; the enum is cast to
                        // int and compared with zero below.
                        var sev = result.Matches.Where(m => m.Channel == channel).Where(m => m.Percent > 10).Select(d => (int)d.Defect.Severity);
                        if (sev.Any())
                        {
                            defectSeverity = sev.Max();
                        }
                    }

                    // PDI and Q02 are checked on their own, with alarm taking priority over
                    // warning in each, and Math.Max keeps the higher level. For example, a PDI
                    // warning together with a Q02 alarm gives 2.
                    if (result.LastParameters != null)
                    {
                        ReportChannelData data;

                        if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.PdiAlarm, out data))
                        {
                            alarmsCount = Math.Max(alarmsCount, 2);
                        }
                        else if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.PdiWarning, out data))
                        {
                            alarmsCount = Math.Max(alarmsCount, 1);
                        }

                        if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.Q02Alarm, out data))
                        {
                            alarmsCount = Math.Max(alarmsCount, 2);
                        }
                        else if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.Q02Warning, out data))
                        {
                            alarmsCount = Math.Max(alarmsCount, 1);
                        }
                    }

                    if (createRecomendation)
                    {
                        string condition = Properties.Resources.EquipmentCondition;
                        // Alarms without defects, or defects without alarms, give 1. Both together
                        // give 2, and neither gives 0. The closing recommendation at the end of
                        // the channel uses the same four-way split.
                        if (alarmsCount > 0 && defectSeverity == 0)
                        {
                            status = 1;
                        }
                        else if (alarmsCount == 0 && defectSeverity > 0)
                        {
                            status = 1;
                        }
                        else if (alarmsCount > 0 && defectSeverity > 0)
                        {
                            status = 2;
                        }
                        else
                        {
                            status = 0;
                        }
                        

                        switch (status)
                        {
                            case 0:
                                condition = "\t" + condition + ": " + Properties.Resources.StateNorm;
                                break;
                            case 1:
                                condition = "\t" + condition + ": " +Properties.Resources.StateWarning;
                                break;
                            case 2:
                                condition = "\t" + condition + ": " + Properties.Resources.StateAlarm;
                                break;
                        }

                        writer.AddParagraph(condition, 12, Brushes.Black, FontWeights.Bold, TextAlignment.Justify);
                        writer.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                    }


                    // HasAlarm is called again here to get the channel data for the texts. A PDI
                    // message uses the HF or the UHF template depending on data.Type. Values are
                    // rounded to one decimal, and PDI and Q02 share the TrendAlarm and
                    // TrendWarning thresholds.
                    if (result.LastParameters != null)
                    {
                        ReportChannelData data;

                        if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.PdiAlarm, out data))
                        {
                            if (data.Type == ReportChannelType.HF)
                            {
                                writer.AddParagraph(string.Format(Properties.Resources.R_Pdi_TrendAlarm_HF, Math.Round(data.TrendPdi, 1), Math.Round(result.LastParameters.TrendAlarm, 1)).SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                            }
                            else
                            {
                                writer.AddParagraph(string.Format(Properties.Resources.R_Pdi_TrendAlarm_UHF, Math.Round(data.TrendPdi, 1), Math.Round(result.LastParameters.TrendAlarm, 1)).SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                            }
                        }
                        else if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.PdiWarning, out data))
                        {
                            if (data.Type == ReportChannelType.HF)
                            {
                                writer.AddParagraph(string.Format(Properties.Resources.R_Pdi_TrendWarning_HF, Math.Round(data.TrendPdi, 1), Math.Round(result.LastParameters.TrendWarning, 1)).SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                            }
                            else
                            {
                                writer.AddParagraph(string.Format(Properties.Resources.R_Pdi_TrendWarning_UHF, Math.Round(data.TrendPdi, 1), Math.Round(result.LastParameters.TrendWarning, 1)).SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                            }
                        }

                        // The Q02 texts do not depend on the PDI branch above, so a channel can
                        // get both a PDI and a Q02 paragraph.
                        if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.Q02Alarm, out data))
                        {
                            writer.AddParagraph(string.Format(Properties.Resources.R_Q02_TrendAlarm, Math.Round(data.TrendQ02, 1), Math.Round(result.LastParameters.TrendAlarm, 1)).SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                            writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                        }
                        else if (result.LastParameters.HasAlarm(channel, ReportChannelParameters.Parameter.Q02Warning, out data))
                        {
                            writer.AddParagraph(string.Format(Properties.Resources.R_Q02_TrendWarning, Math.Round(data.TrendQ02, 1), Math.Round(result.LastParameters.TrendWarning, 1)).SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                            writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                        }
                    }

                    // This channel's matches in report order: the most severe first, then the
                    // highest percentage.
                    foreach (PdSetMatch match in result.Matches.Where(m => m.Channel == channel).OrderByDescending(m => m.Defect.Severity).ThenByDescending(m => m.Percent))
                    {
                        // NotDangerous matches are skipped unless ShowNotDangerous is set.
                        if (settings.ShowNotDangerous || match.Defect.Severity != PdDefectSeverity.NotDangerous)
                        {
                            // The UHF captions are the defaults; each one is replaced when the
                            // match is HF.
                            string caption = Properties.Resources.R_PD_PDEnergy;
                            string energyName = Properties.Resources.R_PD_uW.SCharReplace();
                            string meanDefectCaption = Properties.Resources.R_PD_AvgDefectPowerUhf;
                            string deffectCaption = Properties.Resources.R_PD_DefectPowerUhf;
                            string totalCaption = Properties.Resources.R_PD_TotalPowerUhf;

                            if (match.IsHf)
                            {
                                totalCaption = Properties.Resources.R_PD_TotalPower;
                                meanDefectCaption = Properties.Resources.R_PD_AvgDefectPower;
                                deffectCaption = Properties.Resources.R_PD_DefectPower;
                                energyName = Properties.Resources.R_PD_mW.SCharReplace();
                                caption = Properties.Resources.R_PD_PDPower;
                            }

                            string util = "dBm";
                            if (match.IsHf)
                            {
                                util = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ncls;
                            }

                            // Only matches over 5 percent produce text, which is a lower cut than
                            // the 10 percent used for defectSeverity.
                            if (match != null && match.Percent > 5)
                            {
                                defectIndex++;

                                StringBuilder sbField = new StringBuilder();

                                // Severities other than Maybe and Dangerous keep the NotDangerous
                                // location text.
                                string locationString = Properties.Resources.R_PD_NotDangerousLoc.SCharReplace();

                                switch (match.Defect.Severity)
                                {
                                    case PdDefectSeverity.Maybe:
                                        locationString = Properties.Resources.R_PD_MaybeDangerousLoc.SCharReplace();
                                        break;
                                    case PdDefectSeverity.Dangerous:
                                        locationString = Properties.Resources.R_PD_DangerousLoc.SCharReplace();
                                        break;
                                }

                                // The "n)" prefix is used when the channel has more than one match
                                // over 5 percent. That count does not apply the ShowNotDangerous
                                // filter.
                                if (result.Matches.Where(m => m.Channel == channel).Where(m => m.Percent > 5).OrderByDescending(m => m.Defect.Severity).ThenByDescending(m => m.Percent).Count() > 1)
                                {
                                    sbField.Append(string.Format("\t{0}) ", defectIndex));
                                }
                                else
                                {
                                    sbField.Append("\t");
                                }

                                // With one measurement the template has no percentage argument.
                                if (result.ProcessedMeasures == 1)
                                {
                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_RegisteredPDSingle.SCharReplace(), match.Defect.Name, locationString));
                                }
                                else
                                {
                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_RegisteredPD.SCharReplace(), match.Defect.Name, locationString, match.Percent));
                                }

                                if (!string.IsNullOrEmpty(match.Defect.Description))
                                {
                                    // Trailing dots are trimmed and exactly one is added back, so
                                    // "Text.." becomes "Text.".
                                    sbField.AppendLine(string.Format("\t{0}.", match.Defect.Description.TrimEnd('.')));
                                }

                                // Both factors are always computed, but they are used only when
                                // there is more than one measurement.
                                double correlationFactorTemperature = result.GetCorelationFactor(match.PdiTrend, result.Temperature);
                                double correlationFactorHumidity = result.GetCorelationFactor(match.PdiTrend, result.Humidity);

                                // trHigh is the lower cutoff and trHH the higher one. With trHigh
                                // 0.5 and trHH 0.8, a factor of 0.9 gives the positive-high text
                                // at 90, 0.6 gives positive-low, -0.6 gives negative-low and 0.3
                                // gives not-found.
                                double trHigh = settings.CorrFactorWT;
                                double trHH = settings.CorrFactorAT;

                                // The correlation and growth-rate lines are added only for
                                // multi-measurement reports. A single measurement writes its text
                                // as one breaking paragraph, in the else branch.
                                if (result.ProcessedMeasures != 1)
                                {
                                    if (settings.CalculateCorrelation)
                                    {
                                        // An empty temperature series gives no correlation line at
                                        // all. A factor exactly equal to trHigh fails both "<
                                        // trHigh" and "> trHigh", so it gets neither a text nor,
                                        // later, a chart.
                                        if (result.Temperature.Items.Count > 0)
                                        {
                                            if (Math.Abs(correlationFactorTemperature) < trHigh)
                                            {
                                                sbField.AppendLine(Properties.Resources.R_PD_TWCorrelationNotFound.SCharReplace());
                                            }
                                            else
                                            {
                                                if (correlationFactorTemperature > trHH)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_TWCorrelationPositiveHigh.SCharReplace(), correlationFactorTemperature * 100));
                                                }
                                                else if (correlationFactorTemperature > trHigh)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_TWCorrelationPositiveLow.SCharReplace(), correlationFactorTemperature * 100));
                                                }
                                                else if (correlationFactorTemperature < -trHH)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_TWCorrelationNegativeHigh.SCharReplace(), correlationFactorTemperature * 100));
                                                }
                                                else if (correlationFactorTemperature < -trHigh)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_TWCorrelationNegativeLow.SCharReplace(), correlationFactorTemperature * 100));
                                                }
                                            }
                                        }

                                        if (result.Humidity.Items.Count > 0)
                                        {
                                            if (Math.Abs(correlationFactorHumidity) < trHigh)
                                            {
                                                sbField.AppendLine(Properties.Resources.R_PD_HWCorrelationNotFound.SCharReplace());
                                            }
                                            else
                                            {
                                                if (correlationFactorHumidity > trHH)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_HWCorrelationPositiveHigh.SCharReplace(), correlationFactorHumidity * 100));
                                                }
                                                else if (correlationFactorHumidity > trHigh)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_HWCorrelationPositiveLow.SCharReplace(), correlationFactorHumidity * 100));
                                                }
                                                else if (correlationFactorHumidity < -trHH)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_HWCorrelationNegativeHigh.SCharReplace(), correlationFactorHumidity * 100));
                                                }
                                                else if (correlationFactorHumidity < -trHigh)
                                                {
                                                    sbField.AppendLine(string.Format(Properties.Resources.R_PD_HWCorrelationNegativeLow.SCharReplace(), correlationFactorHumidity * 100));
                                                }
                                            }
                                        }

                                        // This blank paragraph is written before the defect text,
                                        // because sbField is written only further down.
                                        writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Justify);
                                    }

                                    // The yearly growth line shows the last and the maximum yearly
                                    // rate once the last rate is above the ShowGrowRateYear
                                    // threshold.
                                    if (match.LastPdiGrowRateY > settings.ShowGrowRateYear)
                                    {
                                        sbField.AppendLine(string.Format(Properties.Resources.R_PD_GrowthRate.SCharReplace(), match.LastPdiGrowRateY, match.MaxPdiGrowRateY));
                                    }

                                    // The monthly line depends only on the largest monthly rate.
                                    if (match.MaxPdiGrowRateM > settings.ShowGrowRateMonth)
                                    {
                                        sbField.AppendLine(string.Format(Properties.Resources.R_PD_MaxIntensityVariation.SCharReplace(), match.MaxPdiGrowRateM));
                                    }

                                    writer.AddParagraph(sbField.ToString(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                    writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                                }
                                else
                                {
                                    writer.AddBreakingParagraph(sbField.ToString(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                }

                                bool singleMeasure = result.ProcessedMeasures == 1;
                                bool multipleMeasures = result.ProcessedMeasures > 1;

                                // The pattern graph appears for a single measurement, or when this
                                // match's last data time equals result.To, the end of the set.
                                if (singleMeasure || match.LastPdDataTime == result.To)
                                {
                                    PRPDControl graph = new PRPDControl();
                                    graph.IsAmplitudeInNc = true;

                                    // The matrix path is used only for a matrix with Channel
                                    // conversion whose source implements IPdMatrix. If the matrix
                                    // exists but its source is not an IPdMatrix, no graph or
                                    // values are written. Every other case takes the pulse path
                                    // below.
                                    if (match.LastDomain.Matrix != null && match.LastDomain.Matrix.ConversionType == MatricConversionType.Channel)
                                    {
                                        if (match.LastDomain.Matrix.Source is IPdMatrix matrix)
                                        {
                                            graph.Mode = PRPDMode.Matrix;
                                            var model = graph.CreateDataModel(null, matrix);
                                            graph.ColorAxis.Position = AxisPosition.Right;
                                            graph.ColorAxis.IsAxisVisible = true;
                                            graph.ColorAxis.TitleFontSize = 12;
                                            graph.ColorAxis.TitleColor = OxyColors.Black;
                                            graph.ColorAxis.EndPosition = 0.7;
                                            graph.ColorAxis.StartPosition = 0.1;
                                            model.PlotAreaBackground = OxyColors.White;
                                            // The plot model is drawn to a 600 by 300 canvas and
                                            // added centered.
                                            writer.AddUIElement(OxyExport.WriteCanvas(model, 600, 300), TextAlignment.Center);

                                            double energy;
                                            double ampl;
                                            // For HF, the amplitude is Q02mV divided by 1000,
                                            // times Sens, and the energy is PDI. For example,
                                            // Q02mV 250 and Sens 2 give 0.25 × 2 = 0.5. Otherwise
                                            // the matrix's Amplitude and Energy are used as they
                                            // are.
                                            if (matrix.IsHf)
                                            {
                                                ampl = matrix.Q02mV / 1000;
                                                ampl *= matrix.Sens;
                                                energy = matrix.PDI;
                                            }
                                            else
                                            {
                                                ampl = matrix.Amplitude;
                                                energy = matrix.Energy;
                                            }

                                            energy = Math.Round(energy, 2);
                                            ampl = Math.Round(ampl, 2);

                                            writer.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                                            // The caption takes energy, energy unit, amplitude and
                                            // amplitude unit, in that order.
                                            writer.AddParagraph(string.Format(caption.SCharReplace(), energy, energyName, ampl, util), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                        }
                                    }
                                    else
                                    {
                                        // Usable pulses outside the matched domain are passed in
                                        // as a separate cross selection, apart from the domain
                                        // itself.
                                        graph.CrossPulseSelection = match.LastPdData.Where(j => j.CanUsePulse()).Except(match.LastDomain);
                                        var model = graph.CreateDataModel(match.LastDomain, null);
                                        graph.ColorAxis.Position = AxisPosition.Right;
                                        graph.ColorAxis.IsAxisVisible = true;
                                        graph.ColorAxis.TitleFontSize = 12;
                                        graph.ColorAxis.TitleColor = OxyColors.Black;
                                        graph.ColorAxis.EndPosition = 0.7;
                                        graph.ColorAxis.StartPosition = 0.1;
                                        model.PlotAreaBackground = OxyColors.White;
                                        writer.AddUIElement(OxyExport.WriteCanvas(model, 600, 300), TextAlignment.Center);

                                        // On the pulse path, the HF amplitude is Q02 times Sens,
                                        // with no division by 1000, unlike the matrix path.
                                        var energy = match.LastDomain.Power();
                                        var ampl = match.LastDomain.GetQ02();

                                        if (match.LastPdData.IsHF)
                                        {
                                            ampl *= match.LastPdData.Sens;
                                        }

                                        energy = Math.Round(energy, 2);
                                        ampl = Math.Round(ampl, 2);

                                        writer.AddParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                                        writer.AddParagraph(string.Format(caption.SCharReplace(), energy, energyName, ampl, util), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                                    }
                                }

                                // Trend charts are drawn only when there is more than one
                                // measurement.
                                if (multipleMeasures)
                                {
                                    if (pdiTrend != null)
                                    {
                                        writer.AddBreakingParagraph(Properties.Resources.R_PD_IntensityVariationGraph.SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                                        writer.AddBreakingParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                                        // Three series: the channel's total PDI trend, this
                                        // defect's trend and its average, each titled with the
                                        // energy unit.
                                        ReportChart chart = new ReportChart();

                                        SChartSeries seriesTotal = new SChartSeries()
                                        {
                                            Fill = System.Drawing.Color.DodgerBlue,
                                            Color = System.Drawing.Color.FromArgb(200, System.Drawing.Color.DodgerBlue),
                                            Title = string.Format(totalCaption.SCharReplace(), energyName)
                                        };
                                        seriesTotal.Points.AddRange(pdiTrend.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                        SChartSeries series = new SChartSeries()
                                        {
                                            Fill = System.Drawing.Color.Red,
                                            Color = System.Drawing.Color.Red,
                                            Title = string.Format(deffectCaption.SCharReplace(), energyName)
                                        };
                                        series.Points.AddRange(match.PdiTrend.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                        SChartSeries seriesAvg = new SChartSeries()
                                        {
                                            Color = System.Drawing.Color.DarkRed,
                                            Title = string.Format(meanDefectCaption.SCharReplace(), energyName)
                                        };
                                        seriesAvg.Points.AddRange(match.PDIAvg.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                        chart.Series.Add(seriesTotal);
                                        chart.Series.Add(series);
                                        chart.Series.Add(seriesAvg);
                                        chart.Draw();
                                        writer.AddUIElement(chart, TextAlignment.Justify);
                                    }

                                    // Environment charts need both CalculateCorrelation and
                                    // DisplayCorrFactorTrend, and are drawn only when the factor
                                    // is strictly beyond ±trHigh.
                                    if (settings.CalculateCorrelation && settings.DisplayCorrFactorTrend)
                                    {
                                        if (result.Temperature.Items.Count > 0)
                                        {
                                            if (correlationFactorTemperature < -trHigh || correlationFactorTemperature > trHigh)
                                            {
                                                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                                                writer.AddBreakingParagraph(Properties.Resources.R_PD_TemperTrendHeader.SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                                                writer.AddBreakingParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);

                                                ReportChart chart = new ReportChart();
                                                chart.Text = string.Format(Properties.Resources.R_PD_Correlation.SCharReplace(), correlationFactorTemperature * 100);

                                                SChartSeries series = new SChartSeries()
                                                {
                                                    Fill = System.Drawing.Color.Pink,
                                                    Color = System.Drawing.Color.Tomato,
                                                    Title = string.Format(Properties.Resources.R_PD_DefectPower.SCharReplace(), energyName)
                                                };

                                                series.Points.AddRange(match.PdiTrend.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                                // The temperature series uses AxisKey 2 and the
                                                // humidity series AxisKey 1, so each sits on a
                                                // different axis from the defect series.
                                                SChartSeries pointsTemperature = new SChartSeries()
                                                {
                                                    AxisKey = 2,
                                                    Color = System.Drawing.Color.DarkRed,
                                                    Title = Properties.Resources.R_PD_Temperature.SCharReplace()
                                                };

                                                pointsTemperature.Points.AddRange(result.Temperature.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                                chart.Series.Add(series);
                                                chart.Series.Add(pointsTemperature);

                                                chart.Draw();
                                                writer.AddUIElement(chart, TextAlignment.Justify);
                                            }
                                        }

                                        if (result.Humidity.Items.Count > 0)
                                        {
                                            if (correlationFactorHumidity < -trHigh || correlationFactorHumidity > trHigh)
                                            {
                                                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                                                writer.AddBreakingParagraph(Properties.Resources.R_PD_HumidityTrendHeader.SCharReplace(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
                                                writer.AddBreakingParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                                                ReportChart chart = new ReportChart();
                                                chart.Text = string.Format(Properties.Resources.R_PD_Correlation.SCharReplace(), correlationFactorHumidity * 100);

                                                SChartSeries series = new SChartSeries()
                                                {
                                                    Fill = System.Drawing.Color.Pink,
                                                    Color = System.Drawing.Color.Tomato,
                                                    Title = string.Format(Properties.Resources.R_PD_DefectPower.SCharReplace(), energyName)
                                                };

                                                series.Points.AddRange(match.PdiTrend.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                                SChartSeries pointsHumidity = new SChartSeries()
                                                {
                                                    AxisKey = 1,
                                                    Color = System.Drawing.Color.Blue,
                                                    Title = Properties.Resources.R_PD_Humidity.SCharReplace()
                                                };

                                                pointsHumidity.Points.AddRange(result.Humidity.Items.Select(j => new STimePoint(j.Time, j.Value)));

                                                chart.Series.Add(series);
                                                chart.Series.Add(pointsHumidity);

                                                chart.Draw();
                                                writer.AddUIElement(chart, TextAlignment.Justify);
                                            }
                                        }

                                        writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Justify);
                                    }
                                }
                            }
                        }
                    }

                    // Also reached when the channel has matches but none is over 5 percent, or all
                    // of them were skipped as NotDangerous.
                    if (defectIndex == 0)
                    {
                        writer.AddParagraph(string.Format(Properties.Resources.R_PD_DefectNotFound.SCharReplace()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                    }

                    // The closing recommendation uses the same alarm and severity split as the
                    // status line at the top of the channel.
                    if (createRecomendation)
                    {
                        if (alarmsCount > 0 && defectSeverity == 0)
                        {
                            writer.AddBreakingParagraph(string.Format(Properties.Resources.R_R_NoPdAndTrend.SCharReplace()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        }
                        else if (alarmsCount == 0 && defectSeverity > 0)
                        {
                            writer.AddBreakingParagraph(string.Format(Properties.Resources.R_R_PdAndNoTrend.SCharReplace()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        }
                        else if (alarmsCount > 0 && defectSeverity > 0)
                        {
                            writer.AddBreakingParagraph(string.Format(Properties.Resources.R_R_All.SCharReplace()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        }
                        else
                        {
                            writer.AddBreakingParagraph(string.Format(Properties.Resources.R_R_NoPd.SCharReplace()), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
                        }

                        writer.AddBreakingParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Normal, TextAlignment.Center);
                    }
                }
            }

            // The settings comment comes once, after all channel sections, or straight after the
            // header when there are no channels.
            if (!string.IsNullOrEmpty(settings.Comment))
            {
                writer.AddParagraph(string.Empty, 12, Brushes.DarkBlue, FontWeights.Bold, TextAlignment.Center);
                writer.AddParagraph(settings.Comment, 12, Brushes.DarkBlue, FontWeights.Bold, TextAlignment.Justify);
            }
        }

        /// <summary>
        /// Passes the processor's progress value straight to the progress window.
        /// </summary>
        private void setProcessor_Progress(object sender, SetProgressEventArgs e)
        {
            _progress.Progress = e.Progress;
        }

        #endregion

        /// <summary>
        /// Icon path for the tool entry.
        /// </summary>
        public string IconSource => "Images/repo.png";
    }
}
