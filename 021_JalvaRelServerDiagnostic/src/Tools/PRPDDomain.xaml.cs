/*
 * Draws a PDDomain on the prpd chart with the phase areas of a selected PdDefect, and lists how
 * that defect's rules evaluate against the domain's first diagnostic result. A change to
 * BaseRules, Filter, Defect or Domain runs Redraw. Redraw does nothing until all four are set; it
 * then fills the areas, picks the chart mode and source, toggles the i_ok/i_none indicators and
 * rebuilds the _rules collection bound to ruleList. prpd_Done adds point markers to the chart's
 * plot model for the power centers of each parameter item whose main filter entry is checked. Both
 * passes swallow any exception and leave the view as far as it got.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Charts;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public partial class PRPDDomain
    {
        /// <summary>
        /// The single collection bound to ruleList in the constructor; Redraw clears and refills it
        /// in place, so the binding never has to be reset.
        /// </summary>
        private readonly ObservableCollection<ResultRule> _rules = new ObservableCollection<ResultRule>();

        /// <summary>
        /// Text defaults to "~" and, unlike the four properties below, has no change callback, so
        /// setting it never triggers a redraw.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PRPDDomain), new FrameworkPropertyMetadata("~"));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// BaseRules, Filter, Defect and Domain all share Callback, so a change to any of them
        /// triggers a full Redraw. Redraw returns early while any of the four is still null.
        /// </summary>
        public static readonly DependencyProperty BaseRulesProperty =
            DependencyProperty.Register("BaseRules", typeof(List<PdDefect>), typeof(PRPDDomain), new PropertyMetadata(null, Callback));

        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register("Filter", typeof(IEnumerable<FilterItem>), typeof(PRPDDomain), new UIPropertyMetadata(null, Callback));

        public static readonly DependencyProperty DefectProperty =
            DependencyProperty.Register("Defect", typeof(PdDefect), typeof(PRPDDomain), new UIPropertyMetadata(null, Callback));

        public static readonly DependencyProperty DomainProperty =
            DependencyProperty.Register("Domain", typeof(PDDomain), typeof(PRPDDomain), new UIPropertyMetadata(null, Callback));

        public IEnumerable<FilterItem> Filter
        {
            get => (IEnumerable<FilterItem>)GetValue(FilterProperty);
            set => SetValue(FilterProperty, value);
        }

        public List<PdDefect> BaseRules
        {
            get => (List<PdDefect>)GetValue(BaseRulesProperty);
            set => SetValue(BaseRulesProperty, value);
        }

        public PdDefect Defect
        {
            get => (PdDefect)GetValue(DefectProperty);
            set => SetValue(DefectProperty, value);
        }

        public PDDomain Domain
        {
            get => (PDDomain)GetValue(DomainProperty);
            set => SetValue(DomainProperty, value);
        }

        private static void Callback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PRPDDomain dm)
            {
                dm.Redraw();
            }
        }

        public PRPDDomain()
        {
            InitializeComponent();
            ruleList.ItemsSource = _rules;
        }

        /// <summary>
        /// Get areas of defect.
        /// </summary>
        public List<PDArea> GetAreas(PdDefect source)
        {
            // An inherited rule takes its zones from the base defect found in BaseRules, but the
            // phase shift always comes from source itself, so the parent's zones are drawn at the
            // child's shift.
            PdDefect current;
            if (source.IsInheritedRule)
            {
                current = source.GetBaseDefect(BaseRules);
            }
            else
            {
                current = source;
            }

            List<PDArea> result = new List<PDArea>();
            // Zones with Id 1 and 3 become transparent areas and are added before the filled ones;
            // zones with any Id other than 0 to 3 are left out.
            foreach (PdDefectZone z in current.Zones.Where(z => z.Id == 1 || z.Id == 3))
            {
                result.Add(new PDArea()
                {
                    Color = OxyColors.Transparent,
                    From = ComplexPulseTools.ShiftPhase(z.PhaseRange.From, source.PhaseShift),
                    To = ComplexPulseTools.ShiftPhase(z.PhaseRange.To, source.PhaseShift)
                });
            }
            // Zones with Id 0 and 2 follow, tinted red and blue at alpha 50 out of 255, each
            // endpoint shifted by the same PhaseShift.
            foreach (PdDefectZone z in current.Zones.Where(z => z.Id == 0 || z.Id == 2))
            {
                result.Add(new PDArea()
                {
                    Color = z.Id == 0 ? OxyColor.FromArgb(50, 255, 0, 0) : OxyColor.FromArgb(50, 0, 0, 255),
                    From = ComplexPulseTools.ShiftPhase(z.PhaseRange.From, source.PhaseShift),
                    To = ComplexPulseTools.ShiftPhase(z.PhaseRange.To, source.PhaseShift)
                });
            }
            return result;
        }

        /// <summary>
        /// Builds a tab-indented text report for one rule result: totals first, then one block per
        /// zone for parameter items 0 to 3 with power, amplitude, pulse count, P15 and five power
        /// centers. Returns an empty string when there are no parameters or the defect Id is
        /// int.MaxValue, the same Id Redraw leaves out of the defect indicator. The body indexes
        /// Items[0..3] and PowerCenters[0..3] directly, so it needs at least four of each.
        /// </summary>
        private string GetInfo(PdExpert.DefectDiagnosticResult.RuleDefectResult d, PDDomain group)
        {
            if (d.Parameters == null || d.Defect.Id == int.MaxValue)
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder();
            result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.PDS_ReliabilityCalc}: {d.DefectReliability.SmartRound()}%");
            result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.PDS_PowerCalc}: {d.Parameters.Items[0].TotalPower.SmartRound()} ({d.DefectPower.SmartRound()}%)");
            result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.PulseCount}: {d.Parameters.Items[0].TotalCount}");
            // The total amplitude is shown as GetQ02 and, in parentheses, the same value converted
            // from decibels when the matrix scale is Decibel; on other scales both numbers are
            // equal.
            double amplitude = group.GetQ02();
            double value = amplitude;
            if (group.Matrix.ScaleType == PDMatrixScaleType.Decibel)
            {
                value = amplitude.FromDbmsVolts();
            }
            result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.Amplitude}: {amplitude.SmartRound()} ({value.SmartRound()})");
            result.AppendLine(string.Empty);

            foreach (int i in new[] { 0, 1, 2, 3 })
            {
                // Caption defaults to Z1 for i = 0; the switch replaces it for the other three
                // zones.
                string caption = PdExpert.Properties.Resources.Z1;
                switch (i)
                {
                    case 1:
                        caption = PdExpert.Properties.Resources.Z11;
                        break;

                    case 2:
                        caption = PdExpert.Properties.Resources.Z2;
                        break;

                    case 3:
                        caption = PdExpert.Properties.Resources.Z21;
                        break;
                }

                result.AppendLine($"\t{caption}");
                var p = d.Parameters.Items[i];
                result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.PDS_PowerCalc}: {p.Power.SmartRound()}");

                // Per zone, on a decibel scale the amplitude stays raw and only the bracketed
                // value is converted, while on other scales both are divided by Matrix.Sens, so a
                // Sens of 0 puts infinity or NaN into the text.
                value = p.Q02;
                amplitude = p.Q02;
                if (group.Matrix.ScaleType == PDMatrixScaleType.Decibel)
                {
                    value = p.Q02.FromDbmsVolts();
                }
                else
                {
                    amplitude /= group.Matrix.Sens;
                    value /= group.Matrix.Sens;
                }

                result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.Amplitude}: {amplitude.SmartRound()} ({value.SmartRound()})");
                result.AppendLine($"\t{Server.Diagnostic.Tools.Properties.Resources.PulseCount}: {p.Count}");
                result.AppendLine($"\tP15: {p.PowerCenter.PowerInRange.SmartRound()}");
                result.AppendLine($"\t\t{PdExpert.Properties.Resources.PowerCenterSrt}:\t{p.PowerCenter.ToShortString()}");
                result.AppendLine(string.Empty);

                foreach (int j in new[] { 0, 1, 2, 3 })
                {
                    result.AppendLine($"\t\t{PdExpert.Properties.Resources.PowerCenterSrt}{j + 1}:\t{p.PowerCenters[j]}");
                }
            }

            return result.ToString();
        }

        private void Redraw()
        {
            try
            {
                // BaseRules is required because both GetAreas and the rule list resolve the base
                // defect through it.
                if (Domain == null || Defect == null || Filter == null || BaseRules == null)
                {
                    return;
                }

                // Areas are cleared first so a redraw replaces the previous defect's zones instead
                // of adding to them.
                prpd.Areas.Clear();
                prpd.Areas.AddRange(GetAreas(Defect));
                prpd.ItemsSource = null;
                // Normal conversion plots the Domain itself in Regular mode; any other conversion
                // type plots Domain.Matrix.Source in Matrix mode.
                if (Domain.Matrix.ConversionType == MatricConversionType.Normal)
                {
                    prpd.Mode = PRPDMode.Regular;
                    prpd.ItemsSource = Domain;
                }
                else
                {
                    prpd.Mode = PRPDMode.Matrix;
                    prpd.ItemsSource = Domain.Matrix.Source;
                }

                // i_ok shows when any result item in any description, ignoring defect Id
                // int.MaxValue, has IsDefect set; otherwise i_none shows. This runs before the
                // checks on z, so the indicators update even when the rule list is not rebuilt.
                if (Domain.DefectDescription.SelectMany(i => i.Items).Where(i => i.Defect.Id != int.MaxValue).Any(i => i.IsDefect))
                {
                    i_ok.Visibility = Visibility.Visible;
                    i_none.Visibility = Visibility.Collapsed;
                }
                else
                {
                    i_ok.Visibility = Visibility.Collapsed;
                    i_none.Visibility = Visibility.Visible;
                }

                // Only the first result item across all descriptions drives the rule list and
                // percentages. If that item has no parameters or any null parameter entry, Redraw
                // stops here and _rules and percentBox keep their previous content, because
                // Rule.GetValue reads from those items.
                var z = Domain.DefectDescription.SelectMany(d => d.Items).FirstOrDefault();
                if (z == null || z.Parameters == null || z.Parameters.Items == null || z.Parameters.Items.Any(i => i == null))
                {
                    return;
                }

                _rules.Clear();
                // Rules always come from the base defect, even when Defect is not inherited,
                // whereas GetAreas checks IsInheritedRule first.
                foreach (Rule r in Defect.GetBaseDefect(BaseRules).RuleGroups.SelectMany(g => g.Rules))
                {
                    // Each row reads as V0, first relation, V1 and, when SecondRelation is not
                    // None, a second relation and V2, with numbers rounded by SmartRoundRules; for
                    // example, a V0 of 123.456 shows as 123.5.
                    double v0 = Rule.GetValue(z.Parameters.Items, r.V0).SmartRoundRules();
                    double v1 = Rule.GetValue(z.Parameters.Items, r.V1).SmartRoundRules();
                    string r0 = Rule.GetRelationName(r.FirstRelation);
                    string val = $"{v0} {r0} {v1}";

                    if (r.SecondRelation != Rule.VariableRelation.None)
                    {
                        double v2 = Rule.GetValue(z.Parameters.Items, r.V2).SmartRoundRules();
                        string r1 = Rule.GetRelationName(r.SecondRelation);
                        val += $" {r1} {v2}";
                    }

                    // Passed is true when the result's PassedRules contains this rule, and it
                    // picks the row colour through ResultRule.Color.
                    _rules.Add(new ResultRule()
                    {
                        Name = r.ToString(),
                        Passed = z.PassedRules.Contains(r),
                        Value = val
                    });
                }

                percentBox.Text = $"{Server.Diagnostic.Tools.Properties.Resources.PDS_PowerCalc}: {z.DefectPower.SmartRoundRules()}%, {Server.Diagnostic.Tools.Properties.Resources.PDS_ReliabilityCalc}: {z.DefectReliability.SmartRoundRules()}%";
            }
            catch
            {
            }
        }

        private void prpd_Done(object sender, EventArgs e)
        {
            try
            {
                // BaseRules is not needed here because only the parameter items are read, but the
                // plot model must exist before annotations can be added.
                if (Domain == null || Defect == null || Filter == null)
                {
                    return;
                }
                if (prpd.plot.Model == null)
                {
                    return;
                }

                // Uses the same first result item and the same null checks as Redraw.
                var z = Domain.DefectDescription.SelectMany(d => d.Items).FirstOrDefault();
                if (z == null || z.Parameters == null || z.Parameters.Items == null || z.Parameters.Items.Any(i => i == null))
                {
                    return;
                }

                // Parameter item i is matched to the main filter entry with Id i; unchecked
                // entries get no markers, and the markers take that entry's colour as fill.
                for (int i = 0; i < z.Parameters.Items.Length; i++)
                {
                    var f = Filter.FirstOrDefault(x => x.IsMain && x.Id == i);
                    if (!f.IsChecked)
                    {
                        continue;
                    }

                    var c = f.OxyColor;
                    // The main power center is a size 5 circle labelled i + 1, for example "2" for
                    // the second item.
                    if (CanAcceptAmp(z.Parameters.Items[i].PowerCenter.ActualAmpValue))
                    {
                        var pt = new PointAnnotation() { Text = (i + 1).ToString(), Stroke = OxyColors.White, StrokeThickness = 1, Fill = c, Shape = MarkerType.Circle, Size = 5, X = z.Parameters.Items[i].PowerCenter.Phase, Y = z.Parameters.Items[i].PowerCenter.ActualAmpValue };
                        prpd.plot.Model.Annotations.Add(pt);
                    }

                    // Each item's four sub-centers are drawn smaller at size 3 with blue text and
                    // are labelled "item, center", for example "2, 3".
                    for (int j = 0; j < 4; j++)
                    {
                        if (CanAcceptAmp(z.Parameters.Items[i].PowerCenters[j].ActualAmpValue))
                        {
                            var pt = new PointAnnotation() { Text = $"{i + 1}, {j + 1}", Stroke = OxyColors.White, StrokeThickness = 1, Fill = c, Shape = MarkerType.Circle, Size = 3, X = z.Parameters.Items[i].PowerCenters[j].Phase, Y = z.Parameters.Items[i].PowerCenters[j].ActualAmpValue, TextColor = OxyColors.Blue };
                            prpd.plot.Model.Annotations.Add(pt);
                        }
                    }
                }

                // Makes the plot redraw with the annotations just added.
                prpd.plot.InvalidatePlot();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rejects NaN and positive or negative infinity, so no marker gets a non-finite Y
        /// coordinate; every finite value, including zero and negatives, is accepted.
        /// </summary>
        private static bool CanAcceptAmp(double amp)
        {
            if (double.IsNaN(amp) || double.IsInfinity(amp))
            {
                return false;
            }

            return true;
        }
    }
}
