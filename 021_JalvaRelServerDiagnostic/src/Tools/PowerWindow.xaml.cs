using System.Linq;
using System.Windows;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Edits the zone weights of a defect figure (its strength or its reliability); OK writes
    /// them back and closes with true.
    /// </summary>
    public partial class PowerWindow : Window
    {
        private readonly DefectFormula _formula;
        private readonly ZoneFactor[] _factors;

        public PowerWindow(DefectFormula formula)
        {
            InitializeComponent();
            _formula = formula;
            _factors = RuleVariable.ZoneNames.Select((n, i) => new ZoneFactor { Name = n, Factor = i < formula.Factors.Length ? formula.Factors[i] : 0 }).ToArray();
            factorList.ItemsSource = _factors;
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            _formula.Factors = _factors.Select(f => f.Factor).ToArray();
            DialogResult = true;
        }

        private class ZoneFactor
        {
            public string Name { get; set; }
            public double Factor { get; set; }
        }
    }
}
