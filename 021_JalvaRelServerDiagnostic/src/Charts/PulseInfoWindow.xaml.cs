/*
 * Lists a pulse as caption/value rows in a window. GetRows is internal and static, so the same
 * rows can be built without opening the window.
 */
using System.Collections.Generic;
using System.Windows;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// The values of one pulse: its channel, phase, amplitude and
    /// time of arrival.
    /// </summary>
    public partial class PulseInfoWindow : Window
    {
        public PulseInfoWindow(IComplexPulse pulse)
        {
            InitializeComponent();
            Title = Tools.Properties.Resources.PulseViews;
            list.ItemsSource = GetRows(pulse);
        }

        internal static List<KeyValuePair<string, string>> GetRows(IComplexPulse pulse)
        {
            var rows = new List<KeyValuePair<string, string>>();
            // The channel row is added only when the pulse has an owner, and is one-based, so
            // Number 2 shows as 3.
            if (pulse.Owner != null)
                rows.Add(new KeyValuePair<string, string>(Tools.Properties.Resources.Channel, (pulse.Owner.Number + 1).ToString()));
            // The formats use the current culture: phase to at most two decimals (123.456 shows as
            // 123.46), amplitude to five significant digits and arrival time to eight.
            rows.Add(new KeyValuePair<string, string>(Tools.Properties.Resources.Phase, pulse.Phase.ToString("0.##")));
            rows.Add(new KeyValuePair<string, string>(Tools.Properties.Resources.Amplitude, pulse.ActualAmplitude.ToString("G5")));
            rows.Add(new KeyValuePair<string, string>(Tools.Properties.Resources.TOA, pulse.ActualTimeOfArrival.ToString("G8")));
            return rows;
        }
    }
}
