using System;
using System.Windows.Controls;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Editor of one zone of a PD-Expert defect (its DataContext): the phase range in degrees and
    /// the pulse polarity it takes.
    /// </summary>
    public partial class ZoneControl : UserControl
    {
        public ZoneControl()
        {
            InitializeComponent();
            polarityBox.ItemsSource = Enum.GetValues(typeof(Polarity));
        }
    }
}
