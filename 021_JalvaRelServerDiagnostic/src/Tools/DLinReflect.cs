using JalvaRel.Data;
using JalvaRel.Data.DiLin;
using OxyPlot;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// A reflection zone of a DiLin waveform (or, on a channel, the toggle of all zones with the same Id); IsChecked
    /// shows it.
    /// </summary>
    public class DLinReflect : BaseViewModel
    {
        private bool _isChecked;

        public TImageParam_Ice Source { get; set; }

        public int Id { get; set; }

        /// <summary>
        /// Zones of the same Id share a colour.
        /// </summary>
        public OxyColor Color => OxyPalettes.Hue(8).Colors[Id % 8];

        public string Title => $"{Properties.Resources.Zones} {Id + 1}";

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged();
            }
        }
    }
}
