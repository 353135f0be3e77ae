/*
 * Shows a partial-discharge pattern analysis for one channel. The envel control renders the
 * source; when it raises Done, MakeEnvel builds envelopes on background threads, runs the envelope
 * model and cable analysis, and fills the defect list, a per-comb text report and the comparison
 * text. It then draws comb edges and envelope curves on the plot. For matrix sources, the
 * comparison pairs are also grouped by phase group into DataGrids, whose cells are lazy, cached
 * ERow indexer lookups. Separately, DoFloating runs a device-level similar-pattern comparison in
 * the background and writes its result into the window title.
 */
using JalvaRel.Data;
using JalvaRel.Location;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using FontWeights = System.Windows.FontWeights;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для NoiseTestWindow.xaml
    /// </summary>
    public partial class NoiseTestWindow : Window
    {
        /// <summary>
        /// One 128-colour palette shared by every window. Values are scaled onto indexes 0..Count-1
        /// of this palette to tint the ratio cells and the SUM column.
        /// </summary>
        private static OxyPalette Palette = OxyPalettes.Jet(128);
        /// <summary>
        /// One grid cell. Sum is the raw power ratio between two channels' strongest patterns. SumP
        /// is the same ratio after each power is divided by its channel's SumEnv. Color stays
        /// transparent unless a value was computed.
        /// </summary>
        public class ERowData
        {
            public string Text { get; set; }
            public double Sum { get; set; }
            public double SumP { get; set; }
            public Brush Color { get; set; } = Brushes.Transparent;
        }
        /// <summary>
        /// One grid row for the channel Channel within one phase group. It holds that group's
        /// pattern pairs and caches cells in Data by column channel, with int.MaxValue as the key
        /// of the SUM column.
        /// </summary>
        public class ERow
        {
            public Dictionary<int, ERowData> Data { get; } = new Dictionary<int, ERowData>();
            public ERow(Tuple<EnvelPattern, EnvelPattern, int, int>[] tuples)
            {
                Tuples = tuples;
            }
            public int RatioGroup { get; set; }
            public int PhaseGroup { get; set; }
            public Tuple<EnvelPattern, EnvelPattern, int, int>[] Tuples { get; }
            public EnvelPattern Group { get; set; }
            public int Channel { get; set; }
            /// <summary>
            /// Shown in the "Ch." column as a 1-based label, so Channel 0 displays as "1".
            /// </summary>
            public string Name
            {
                get
                {
                    return (Channel + 1).ToString();
                }
            }

            /// <summary>
            /// Flattens each pair into both of its patterns, so a channel's pattern is found
            /// whether it sat on side A or side B of a comparison.
            /// </summary>
            public IEnumerable<EnvelPattern> AllGroups()
            {
                foreach (var item in Tuples)
                {
                    yield return item.Item1;
                    yield return item.Item2;
                }
            }
            /// <summary>
            /// Grid bindings of the form "[ch].Text" call this indexer with the column channel. A
            /// computed cell is cached in Data on first access; null results are not cached and are
            /// recomputed on each access.
            /// </summary>
            public ERowData this[int channel]
            {
                get
                {
                    ERowData result;

                    if (!Data.TryGetValue(channel, out result))
                    {
                        // The SUM cell adds Sum and SumP over whatever cells are cached at that
                        // moment and is then cached itself, so it must be read after the channel
                        // cells. GetGrid does this by reading channels 0..5 first. With an empty
                        // cache, Sum and SumP are 0 and Text is null.
                        if (channel == int.MaxValue)
                        {
                            result = new ERowData();
                            if (Data.Count > 0)
                            {
                                result.Sum = Data.Sum(d => d.Value.Sum);
                                result.SumP = Data.Sum(d => d.Value.SumP);
                                result.Text = $"{result.Sum:0.00} ({result.SumP:0.00})";
                            }
                            Data.Add(channel, result);
                        }
                        else
                        {
                            // A channel compared with itself yields an empty cell.
                            if (channel == Channel)
                                return null;
                            // Takes the highest-Power pattern of the row's channel among this
                            // group's pairs; gB does the same for the column channel.
                            var gA = AllGroups().OrderByDescending(g => g.Power).FirstOrDefault(g => g.Parent.Channel == Channel);
                            var gB = AllGroups().OrderByDescending(g => g.Power).FirstOrDefault(g => g.Parent.Channel == channel);
                            // A cell exists only if both channels have a pattern and their phase
                            // group equals the row's group.
                            if (gA == null || gB == null || EnvelPattern.PhaseGroup(gA, gB) != PhaseGroup)
                                return null;
                            result = new ERowData();
                            // Example: gA.Power 40 with SumEnv 200 and gB.Power 10 with SumEnv 100
                            // give SumP = 0.2 / 0.1 = 2 and Sum = 40 / 10 = 4.
                            result.SumP = (gA.Power / gA.Parent.SumEnv) / (gB.Power / gB.Parent.SumEnv);
                            result.Sum = gA.Power / gB.Power;
                            // The shares of the row pattern's A-side and B-side power in its
                            // channel's SumEnv, rounded to whole percent. For example, PowerA 50
                            // of SumEnv 200 gives 25.
                            var a = Math.Round((gA.PowerA / gA.Parent.SumEnv) * 100);
                            var b = Math.Round((gA.PowerB / gA.Parent.SumEnv) * 100);
                            // The ratio group is scaled from the range -2..2 onto the palette's
                            // index range and truncated to an int to pick the tint.
                            var tc = Palette.Colors[(int)((double)gA.GetRatioGroup()).Scale(-2, 2, 0, Palette.Colors.Count - 1)];
                            // Alpha 50 out of 255 gives only a light tint behind the cell text.
                            result.Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, tc.R, tc.G, tc.B));

                            // Six text lines: power shares, powers, amplitudes, split group, both
                            // ratios, and the phase ranges of the row and column patterns.
                            result.Text = $"{a}%-{b}%{Environment.NewLine}" +
                                $"{gA.PowerA:0}/{gA.PowerB:0}{Environment.NewLine}" +
                                $"{gA.AmpA:0}/{gA.AmpB:0}{Environment.NewLine}" +
                                $"Group: {gA.Parent.SplitGroup}{Environment.NewLine}" +
                                $"{result.Sum:0.00} ({result.SumP:0.00}){Environment.NewLine}" +
                                $"{gA.PhaseMin:0}/{gB.PhaseMin:0}-{gA.PhaseMax:0}/{gB.PhaseMax:0}";
                            Data.Add(channel, result);
                        }
                    }

                    return result;
                }
            }
        }
        /// <summary>
        /// Null when the window is built from pulses; MakeEnvel picks its branch by this field.
        /// </summary>
        private readonly JalvaRel.Data.IPdMatrix _source;
        /// <summary>
        /// Set only by the pulse constructor.
        /// </summary>
        private IComplexPulse[] _pulses;

        /// <summary>
        /// Set only by the matrix constructor.
        /// </summary>
        public TransferMatrix TransSource { get; }

        /// <summary>
        /// In this constructor, the Done handler is subscribed before ItemsSource is assigned to
        /// the envel control.
        /// </summary>
        public NoiseTestWindow(JalvaRel.Data.IPdMatrix source)
        {
            _source = source;
            InitializeComponent();

            envel.IsUHf = !source.IsHf;
            envel.Mode = PRPDMode.Matrix;
            envel.Done += ElelP_Done;
            envel.ItemsSource = source;

            // Uses the same conversion arguments as the pulse constructor; the result is both kept
            // and handed to DoFloating.
            TransSource = TransferMatrix.Convert(source, 256, 128, true);
            this.Title = $"Channel {source.Channel+1}";
            DoFloating(TransSource, source);


            // The frequency map is optional. Without a table, fMapPlot keeps whatever model it
            // already had.
            var ft = source != null ? PdMatrixTools.GetFrequencyTable(source) : null;
            if (ft != null)
            {
                fMapPlot.SetCustomController();

                var render = new Jalvarel.Expert.Kernel.Tools.Standard.FrequencyTableRenderer();

                render.Init();
                render.Draw(ft);
                fMapPlot.Model = render.Model;
            }
        }

        /// <summary>
        /// Direct discrete Fourier transform in O(N²), returning each bin's magnitude divided by N.
        /// Example: [1,1,1,1] gives amp[0] = 4/4 = 1, and bin 1 sums cos to 1+0-1+0 = 0, so its
        /// magnitude is 0. An empty array returns an empty array.
        /// </summary>
        private double[] Dft(float[] data)
        {
            var  N = data.Length;
            var K = N;
            var ak = new double[N];
            var bk = new double[N];
            var amp = new double[K];
            var f = 2.0 * Math.PI / (N);
            for (int k = 0; k < K; k++)
            {
                var m = k * f;
                for (int n = 0; n < N; n++)
                {
                    ak[k] += data[n] * Math.Cos(m * n);
                    bk[k] += data[n] * Math.Sin(m * n);
                }
                amp[k] = Math.Sqrt(ak[k] * ak[k] + bk[k] * bk[k]) / N;
            }
            return amp;
        }

        /// <summary>
        /// async void, so callers do not wait; every exception ends in the empty catch and leaves
        /// the title unchanged. The same device is passed as both current and previous data,
        /// restricted to channels 0..5. When pdm is null, as from the pulse constructor, the first
        /// dereference throws inside the try.
        /// </summary>
        public async void DoFloating(TransferMatrix tm, IPdMatrix pdm)
        {
            try
            {
                var devs = new List<EnvelModelDevice>();
                devs.Add(new EnvelModelDevice() { AllowedChannels = new HashSet<int>() { 0, 1, 2, 3, 4, 5 },
                    CurrentData = pdm.Owner.Owner as IPdDevice<IComplexPulse>,
                    PreviousData = pdm.Owner.Owner as IPdDevice<IComplexPulse>, UniqueId = 1 });
                var deviceComparer = new EnvelModelSimilarPatternSorted(devs);

                // Process runs on the thread pool. The await resumes on the UI thread, which
                // allows Title to be set afterwards.
                var result = await Task.Run(() => deviceComparer.Process());

                this.Title = result.ToString();
            } catch { }
        }
        /// <summary>
        /// Takes the owning channel from the first pulse. An empty sequence leaves the envel
        /// control unwired, and _source stays null, so MakeEnvel takes its pulse branch.
        /// </summary>
        public NoiseTestWindow(IEnumerable<IComplexPulse> source)
        {
            InitializeComponent();
            var pd = source.FirstOrDefault()?.Owner;
            if (pd != null)
            {
                envel.IsUHf = !pd.IsHF;
                envel.Mode = PRPDMode.Regular;
                envel.Done += ElelP_Done;
                envel.ItemsSource = source;
                DoFloating(TransferMatrix.Convert(pd as PdChannel<IComplexPulse>, 256, 128, true), null);
            }

            _pulses = source.ToArray();
        }

        /// <summary>
        /// Passes _source, which is null for pulse-built windows.
        /// </summary>
        private async void ElelP_Done(object sender, EventArgs e)
        {
            await MakeEnvel(this._source);
        }
        

        /// <summary>
        /// Turns every similar-pattern pair from the comparisons into a tuple of pattern A, pattern
        /// B, phase group and combined ratio group. A missing ratio group is stored as -100. The
        /// tuples are then grouped by phase group, ascending, with one caption and grid per group.
        /// </summary>
        private void GetTable(EnvelModelResultReference result)
        {
            gridStack.Children.Clear();

            var list = new List<Tuple<EnvelPattern, EnvelPattern, int, int>>();
            //формируем строки

            foreach (var item in result.Result.Comparsion)
            {
                //все найденные группы из сравнения
                for (int i = 0; i < item.SimilarA.Count; i++)
                {
                    var gA = item.SimilarA[i];
                    var gB = item.SimilarB[i];
                    var r = EnvelPattern.CombinedRatioGroup(gA, gB);
                    list.Add(new Tuple<EnvelPattern, EnvelPattern, int, int>(gA, gB,
                        EnvelPattern.PhaseGroup(gA, gB), r.HasValue ? r.Value : -100));
                }
            }

            //выделяем группы фаз

            var ogroups = list.GroupBy(i => i.Item3).OrderBy(i => i.Key);
            foreach (var group in ogroups)
            {
                // Columns are the distinct channels appearing on either side of a group's pairs,
                // sorted. Creating one row per column channel makes each grid square with an empty
                // diagonal.
                var cols = group.Select(p => p.Item1.Parent.Channel).Concat(group.Select(p => p.Item2.Parent.Channel)).Distinct().OrderBy(c => c).ToArray();
                if (cols.Length == 0)
                    continue;

                List<ERow> rows = new List<ERow>();
                for (int i = 0; i < cols.Length; i++)
                {
                    // RatioGroup also receives the phase-group key; the indexer only compares
                    // PhaseGroup.
                    var er = new ERow(group.ToArray()) { Channel = cols[i], RatioGroup = group.Key, PhaseGroup = group.Key };
                    rows.Add(er);
                }

                if (rows.Count == 0)
                    continue;

                var g = GetGrid(rows, group.Key, cols, group.Key);

                if (g == null)
                    return;

                // Each group adds a caption, its grid and a bold line below.
                gridStack.Children.Add(new TextBlock() { Text = $"Phase: {group.Key}; ratio", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2.5) });
                gridStack.Children.Add(g);

                string pair = null;
                gridStack.Children.Add(new TextBlock() { Text = pair, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2.5) });
            }

        }
        /// <summary>
        /// Builds a read-only grid with a "Ch." column bound to Name, one template column per
        /// channel labelled 1-based, and a SUM column keyed by int.MaxValue.
        /// </summary>
        private DataGrid GetGrid(List<ERow> rows, int phaseGroup, int[] channels, int ratioGroup)
        {
            var dg = new DataGrid() { VerticalGridLinesBrush = Brushes.Gray, HorizontalGridLinesBrush = Brushes.Gray, AutoGenerateColumns = false, IsReadOnly = true };
            dg.Columns.Add(new DataGridTextColumn() { Header = "Ch.", Binding = new Binding("Name") });
            foreach (var ch in channels)
            {
                dg.Columns.Add(GetColumn(ch, (ch + 1).ToString()));
            }
            dg.Columns.Add(GetColumn(int.MaxValue, "SUM"));

            foreach (var item in rows)
            {
                // Reading channels 0..5 computes and caches those cells before the SUM cell is
                // read, so SUM includes them. Non-null cells are also written to the console.
                for (int i = 0; i < 6; i++)
                {
                    if (item[i] != null)
                        Console.WriteLine(item[i]);
                }
                if (item[int.MaxValue] != null)
                    Console.WriteLine(item[int.MaxValue]);
            }

            if (rows.Count > 0)
            {
                // Each row's SUM cell is tinted by scaling its Sum between the smallest and
                // largest Sum across rows onto the palette. The SUM cells read here are already
                // cached by the loop above.
                var min = rows.Select(r => r[int.MaxValue].Sum).Min();
                var max = rows.Select(r => r[int.MaxValue].Sum).Max();

                foreach (var item in rows.Select(r => r[int.MaxValue]))
                {
                    var c = Palette.Colors[(int)item.Sum.Scale(min, max, 0, Palette.Colors.Count - 1)];
                    item.Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, c.R, c.G, c.B));
                }
            }
            dg.ItemsSource = rows;
            return dg;
        }
        /// <summary>
        /// The cell template is a TextBlock inside a horizontal StackPanel. The indexer path
        /// "[channel]" makes WPF call ERow's indexer with this column's channel, so a null cell
        /// shows as empty.
        /// </summary>
        private DataGridTemplateColumn GetColumn(int channel, string name)
        {
            var col = new DataGridTemplateColumn();
            col.Header = name;

            var stackPanelTemplate = new DataTemplate();
            var stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            stackPanelFactory.Name = "myComboFactory";
            stackPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding($"[{channel}].Text"));
            text.SetValue(TextBlock.BackgroundProperty, new Binding($"[{channel}].Color"));
            stackPanelFactory.AppendChild(text);
            stackPanelTemplate.VisualTree = stackPanelFactory;
            col.CellTemplate = stackPanelTemplate;
            return col;
        }

        /// <summary>
        /// Assigned by MakeEnvel to the device's pulse collection.
        /// </summary>
        public PdChannelCollection<IComplexPulse> Pulses { get; set; }


        /// <summary>
        /// Chooses the pulse branch when source is null and the matrix branch otherwise. Heavy
        /// steps run through Task.Run, and UI assignments happen after each await. Any exception
        /// ends in the empty catch.
        /// </summary>
        async Task MakeEnvel(IPdMatrix source)
        {
            try
            {

                if (source == null)
                {
                    // The pulse branch builds envelopes from every enabled channel of the device
                    // that owns the first pulse's channel, ordered by Number.
                    var emodel = new EnvelModel();
                    var channel = _pulses?.FirstOrDefault()?.Owner;
                    var device = channel?.Owner;

                    var envels = await Task.Run(() => device
                    .Where(o => o.IsEnabled)
                    .OrderBy(o => o.Number)
                    .Select(e => EnvelTools.GetEnvel(e))
                    .ToArray());

                    var r = await Task.Run(() => emodel.ProcessEnvel(EnvelFormula.GetDefaultFormula(envels), envels, 9, true));

                    Pulses = device as PdChannelCollection<IComplexPulse>;

                    var provider = PdExpertResultProvider.Init();
                    var cableResult = await Task.Run(() =>
                    {
                        return EnvelModel.AnalizeCable(device, provider.GetSettings(0), device.Where(o => o.IsEnabled).Select(o => (uint)o.Number), out _, false);
                    });

                    var items = await Task.Run(() => cableResult.GetResultDescription(true));
                    pdrList.ItemsSource = null;
                    // Defects are listed by channel and then by severity as an int.
                    pdrList.ItemsSource = items.OrderBy(i => i.Channel).ThenBy(i => (int)i.Defect.Severity).ToArray();



                    // Prefers the model's processed envelope for this channel and falls back to
                    // the raw one.
                    var envel = r.All.FirstOrDefault(e => e.Channel == channel.Number);
                    if (envel == null)
                        envel = envels.FirstOrDefault(e => e.Channel == channel.Number);

                    ChangeMainPlot(envel, r, envel.Channel);

                }
                else
                {

                    Envel envelData = null;
                    EnvelModelResult result = null;
                    var emodel = new EnvelModel();
                    if (source.Owner != null)
                    {
                        // The matrix branch keeps only enabled matrices on the source's own
                        // channel and drops null envelopes.
                        var envels = await Task.Run(() => source.Owner
           .Where(o => o.IsEnabled && o.Channel == source.Channel)
           .OrderBy(o => o.Channel)
           .Select(e => EnvelTools.GetEnvel(e))
           .Where(i => i != null)
           .ToArray());
                        if (envels != null)
                        {
                            // The last envelope is marked as noise before processing; the length
                            // check avoids indexing an empty array.
                            if (envels.Length > 0)
                                envels[envels.Length - 1].Type = EnvelType.Noise;
                            result = await Task.Run(() => emodel.ProcessEnvel(EnvelFormula.GetDefaultFormula(envels), envels, 9, true));
                        }
                        Pulses = source.Owner.Owner as PdChannelCollection<IComplexPulse>;

                        var provider = PdExpertResultProvider.Init();
                        var cableResult = await Task.Run(() =>
                        {
                            return EnvelModel.AnalizeCable(Pulses, provider.GetSettings(0), source.Owner.Where(o => o.IsEnabled).Select(o => (uint)o.Channel), out _, false);
                        });

                        var items = await Task.Run(() => cableResult.GetResultDescription(true));
                        pdrList.ItemsSource = null;
                        pdrList.ItemsSource = items.OrderBy(i => i.Channel).ThenBy(i => (int)i.Defect.Severity).ToArray();

                        // This analysis result drives GetTable. The output of Convert below is
                        // discarded through out _.
                        var r = await Task.Run(() => EnvelModel.Analize(result, GeneralEquipmentType.PulseSource));
                        EnvelModel.Convert(result, GeneralEquipmentType.PulseSource, source.Owner.Owner as IPdDevice<IComplexPulse>, new PdExpertSettings(), out _);

                        this.GetTable(r);
                        var report = new StringBuilder();
                        report.AppendLine("*****************************************************************");
                        // The report lists each channel, 1-based, with its combs from strongest to
                        // weakest Power.
                        foreach (var item in result.All.OrderBy(a => a.Channel))
                        {
                            report.AppendLine($"Channel: {item.Channel + 1}");
                            foreach (var comb in item.Combs
                            .OrderByDescending(c => c.Power))
                            {
                                report.AppendLine($"\t\tPattern on: {Math.Round((double)comb.PhaseMin)}-{Math.Round((double)comb.PhaseMax)}");
                                report.AppendLine($"\tMax amp: {Math.Round(comb.Amp)}");
                                report.AppendLine($"\tWidth: {comb.WidthA:0.0}/{comb.WidthB:0.0}");
                                report.AppendLine($"\tA-B pow. ratio: {Math.Round(comb.Min2Max, 2)}");
                                report.AppendLine($"\tA>B: {comb.ABigger}");
                                report.AppendLine($"\tSlope: {comb.AngleSlopeA1:0.0}/{comb.AngleSlopeA2:0.0} | {comb.AngleSlopeB1:0.0}/{comb.AngleSlopeB2:0.0}");
                                report.AppendLine($"\tAmp: {comb.AmpA:0.0}/{comb.AmpB:0.0}");
                                report.AppendLine($"\tPeaks: {comb.MaxPeakCount} ({comb.PeakA}/{comb.PeakB})");
                                report.AppendLine("_________________________________________________________________________________");
                            }

                        }
                        resultOut.Text = report.ToString();
                        // Same preference as the pulse branch: the processed envelope first, then
                        // the raw one.
                        envelData = result.All.FirstOrDefault(e => e.Channel == source.Channel);
                        if (envelData == null)
                            envelData = envels.FirstOrDefault(e => e.Channel == source.Channel);
                        var sb = new StringBuilder();
                        // Comparisons with the most similar pairs are listed first.
                        foreach (var item in result.Comparsion.OrderByDescending(c => c.SimilarA.Count))
                        {
                            sb.AppendLine(item.ToString());
                        }

                        this.result.Text = sb.ToString();

                    }

                    ChangeMainPlot(envelData, result, envelData.Channel);
                }
            } catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Draws vertical lines at the A and B edges of up to four combs, one colour per comb, and
        /// tags noise-marked combs with "&lt;N&gt;". Positions are multiplied by 2.8125, the same
        /// factor used for the curve points, so lines and curves share the x axis. For example, A =
        /// 32 is drawn at X = 90.
        /// </summary>
        private void ChangeMainPlot(Envel data, EnvelModelResult r, int channel)
        {
            var colors = new[] { OxyColors.Blue, OxyColors.Black, OxyColors.Red, OxyColors.Green };
            var combs = data.ActualCombs.ToArray();
            var model = envel.plot.Model;
            for (int i = 0; i < Math.Min(combs.Length, colors.Length); i++)
            {
                var energy = Math.Round(combs[i].CalculateEnergy(), 3);
                var textA = $"W={Math.Round(combs[i].WidthA)}; A={Math.Round(combs[i].AmpA, 2)}; PC={combs[i].PeakA}; E={energy}";
                var textB = $"W={Math.Round(combs[i].WidthB)}; A={Math.Round(combs[i].AmpB, 2)}; PC={combs[i].PeakB}; E={energy}";
                if (combs[i].IsMarkedAsNoise)
                {
                    textA += " <N>";
                    textB += " <N>";
                }
                model.Annotations.Add(new OxyPlot.Annotations.LineAnnotation() { Text = textA, TextRotation = 90,
                    Type = OxyPlot.Annotations.LineAnnotationType.Vertical, Color = colors[i], StrokeThickness = 3, X = combs[i].A * 2.8125 });
                model.Annotations.Add(new OxyPlot.Annotations.LineAnnotation()
                {
                    Text = textB, Type = OxyPlot.Annotations.LineAnnotationType.Vertical, Color = colors[i],
                    StrokeThickness= 3, X = combs[i].B * 2.8125,
                });
            }
            model.DefaultXAxis.MinorStep = 30;
            model.DefaultXAxis.MajorStep = 30;
            // Each envelope of the channel gets its own left axis, keyed e0, e1 and so on, so
            // curves of different magnitude scale independently. Each envelope is drawn in
            // colours[i].
            if (r != null)
            {
                var allEnvels = r.All.SelectMany(e => e.ForAnalyze()).Where(e => e.Channel == channel).ToArray();
                for (int i = 0; i < allEnvels.Length; i++)
                {
                    var key = $"e{i}";
                    var ar = new LineSeries { YAxisKey = key, Color = colors[i] };
                    var values = allEnvels[i].Data.ToArray();
                    for (int j = 0; j < values.Length; j++)
                    {
                        ar.Points.Add(new DataPoint((j) * 2.8125, values[j]));
                    }


                    model.Series.Add(ar);

                    model.Axes.Add(new LinearAxis() { Position = AxisPosition.Left, Key = key });
                }
            }
            // Passing true makes OxyPlot re-read the series data after the added annotations,
            // series and axes.
            model.InvalidatePlot(true);

        }
    }
}
