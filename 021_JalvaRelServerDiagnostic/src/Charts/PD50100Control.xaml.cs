/*
 * Renders a PDProcessor50100.Result as two text lines, but only when ItemsSource is assigned.
 * Changes inside an already assigned result are not picked up, so an updated result has to be set
 * again.
 */
using System;
using System.Windows.Controls;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Shows the 50 Hz and 100 Hz shares of a PRPD phase distribution (PDProcessor50100.Result,
    /// shares as fractions of the mean), the larger one emphasised.
    /// </summary>
    public partial class PD50100Control : UserControl
    {
        private PDProcessor50100.Result _itemsSource;

        public PD50100Control()
        {
            InitializeComponent();
        }

        public PDProcessor50100.Result ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                Display();
            }
        }

        private void Display()
        {
            // A null result blanks both lines instead of leaving the previous values.
            if (_itemsSource == null)
            {
                p50Text.Text = p100Text.Text = null;
                return;
            }
            // The second line is labelled twice the rounded frequency. For example, Freq 49.97
            // gives the labels 50 and 100, and Percent50 0.623 shows as 62 %.
            var freq = Math.Round(_itemsSource.Freq);
            p50Text.Text = $"{freq} {Tools.Properties.Resources.Hz}: {Math.Round(_itemsSource.Percent50 * 100)} %";
            p100Text.Text = $"{freq * 2} {Tools.Properties.Resources.Hz}: {Math.Round(_itemsSource.Percent100 * 100)} %";
            // Equal shares dim the first line, so a tie emphasises the double-frequency line.
            p50Text.Opacity = _itemsSource.Percent50 > _itemsSource.Percent100 ? 1 : 0.4;
            p100Text.Opacity = _itemsSource.Percent50 > _itemsSource.Percent100 ? 0.4 : 1;
        }
    }
}
