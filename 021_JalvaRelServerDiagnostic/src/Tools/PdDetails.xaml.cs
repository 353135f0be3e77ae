/*
 * Shows a window that lists, for one channel of a PdExpertResult, each analysed domain's defect
 * findings as coloured paragraphs in a RichTextBox. On load channel 0 is rendered, and each combo
 * selection change re-renders the box. Add clears the box, puts defect domains first, gives each
 * domain a colour and passes it to AddDefectDescription, which writes its text through AppendText.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using JalvaRel.PdExpert;

    /// <summary>
    /// Логика взаимодействия для PdDetails.xaml
    /// </summary>
    public partial class PdDetails : Window
    {
        /// <summary>
        /// Set once in the constructor and read on every redraw; its Groups map is looked up by
        /// channel number.
        /// </summary>
        private readonly PdExpertResult _result;

        public PdDetails(PdExpertResult result)
        {
            _result = result;
            InitializeComponent();
        }
        /// <summary>
        /// Handed out in order to a channel's domains; once all six are used, the remaining domains
        /// are drawn in pink.
        /// </summary>
        readonly System.Drawing.Color[] _colors = { System.Drawing.Color.Red, System.Drawing.Color.Blue, System.Drawing.Color.Green, System.Drawing.Color.Black, System.Drawing.Color.Gray, System.Drawing.Color.Orange };

        /// <summary>
        /// Each call adds a separate Paragraph, so every line keeps its own brush and font size.
        /// </summary>
        void AppendText(string text, System.Windows.Media.Color c, RichTextBox textbox, int fontZize)
        {
            Paragraph par = new Paragraph { Foreground = new SolidColorBrush(c) };
            par.Inlines.Add(new Run(text));
            par.FontSize = fontZize;
            textbox.Document.Blocks.Add(par);
        }


        /// <summary>
        /// Writes the domain's rule results sorted so those with the fewest missed rules come
        /// first; nothing is written when DefectDescription is null.
        /// </summary>
        public void AddDefectDescription(PDDomain group, System.Windows.Media.Color color, RichTextBox textbox, bool showAdditionalInfo)
        {
            if (group.DefectDescription != null)
                foreach (DefectDiagnosticResult.RuleDefectResult rdefect in group.DefectDescription.SelectMany(i => i.Items).OrderBy(i => i.MissedRules.Count))
                {
                    if (rdefect.IsDefect)
                    {
                        // A detected defect shows its name, its power rounded to a whole percent
                        // and its reliability to two decimals, all in the domain colour.
                        AppendText($"Обнаружен дефект '{rdefect.Defect.Name}'",  color, textbox, 12);
                        AppendText($"Мошность: {Math.Round(rdefect.DefectPower, 0)}%",  color, textbox, 11);
                        AppendText($"Достоверность: {rdefect.DefectReliability:0.00}%", color, textbox, 11);
                    }
                    else
                    {
                        if (showAdditionalInfo)
                        {
                            // Undetected defects appear only in detailed mode, in gray, followed
                            // by one line per missed rule.
                            AppendText($"Дефект '{rdefect.Defect.Name}', не пройденные правила", System.Windows.Media.Colors.Gray,  textbox, 10);
                            foreach (var ignored in rdefect.MissedRules) { AppendText(ignored.ToString(), System.Windows.Media.Colors.Gray, textbox, 9); }
                        }
                    }
                    if (showAdditionalInfo)
                    {
                        AppendText("Параметры",  color, textbox, 11);
                        // The parameter block is skipped when there are no parameters or when the
                        // defect id is int.MaxValue.
                        if (rdefect.Parameters != null && rdefect.Defect.Id != int.MaxValue)
                        {
                            StringBuilder str = new StringBuilder();
                            str.AppendLine($"\tОбщая мощность: {Math.Round(rdefect.Parameters.Items[0].TotalPower, 6)}");
                            str.AppendLine($"\tКол-во: {rdefect.Parameters.Items[0].TotalCount}");
                            var Q02 = group.GetQ02();
                            str.AppendLine($"\tQ02: {Q02:0.000} ({Q02.FromDbmsVolts():0.00000})");
                            str.AppendLine($"\tСредняя частота импульса: {group.FreqAvg:0.00} МГц");
                            str.AppendLine(string.Empty);
                            // Reads Items[0] to Items[3], so Parameters.Items must hold at least
                            // four entries. Each index gets its label by comparison with
                            // ConnectionType values, and an index that matches none keeps the
                            // first label.
                            for (var i = 0; i < 4; i++)
                            {
                                String str_ = "ЗД1";
                                switch (i)
                                {
                                    case (int)ConnectionType.OutOfPhase:
                                        str_ = "ЗВД1"; break;
                                    case (int)ConnectionType.SideOutOfPhase:
                                        str_ = "ЗД2"; break;
                                    case (int)ConnectionType.OutOfPhaseSingle:
                                        str_ = "ЗВД2"; break;
                                }
                                str.AppendLine($"\t{str_}");
                                var prm = rdefect.Parameters.Items[i];
                                str.AppendLine($"\tМощность: {Math.Round(prm.Power, 6)}");                                
                                str.AppendLine($"\tQ02: {prm.Q02:0.000} ({prm.Q02.FromDbmsVolts():0.00000})");
                                str.AppendLine($"\tКол-во: {prm.Count:0.000}");                                
                                str.AppendLine($"\tP15: {prm.PowerCenter.PowerInRange:0.000}");
                                str.AppendLine($"\t\tЦМ:\t{prm.PowerCenter.ToShortString()}");
                                str.AppendLine(string.Empty);
                                // PowerCenters must also hold at least four entries; they are
                                // numbered from 1 in the text.
                                for (var j = 0; j < 4; j++)
                                    str.AppendLine($"\t\tЦМ{j + 1}:\t{prm.PowerCenters[j]}");
                            }
                            AppendText(str.ToString(),  color, textbox, 11);
                        }
                    }
                }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Add(0);
        }

        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected index is passed straight through as the channel key; an index of -1
            // finds no group and leaves the box empty.
            this.Add(this.combo.SelectedIndex);

        }
        private void Add(int channel)
        {
            try
            {
                // Drawing is skipped while the box field is still null, as it is before
                // InitializeComponent has created it.
                if (this.box != null)
                {
                    this.box.Document.Blocks.Clear();
                    List<PDDomain> gr;
                    if (_result.Groups.TryGetValue(channel, out gr))
                    {
                        // OrderBy is stable, so domains with a defect come first and each part
                        // keeps its original order.
                        gr = gr.OrderBy(g => g.GotDefect ? 0 : 1).ToList();

                        List<System.Drawing.Color> clrs = _colors.ToList();

                        for (var i = 0; i < gr.Count; i++)
                        {
                            var group = gr[i];
                            // Example: with eight domains, the first six take the palette colours
                            // and the seventh and eighth fall back to pink.
                            System.Drawing.Color c = System.Drawing.Color.Pink;
                            if (clrs.Count > 0)
                            {
                                c = clrs[0];
                                clrs.RemoveAt(0);
                            }
                            // The System.Drawing colour is rebuilt as a WPF colour from its ARGB
                            // parts, and detailed info is always requested.
                            this.AddDefectDescription(group, System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B), box, true);
                        }

                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure while rendering is shown in a message box titled with the window
                // title; text already written stays in the box.
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
