using System.Collections.Generic;
using JalvaRel.Data;
using JalvaRel.Data.DiLin;
using OxyPlot;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// One saved waveform of a DiLin channel: its type, parameters, samples and reflection zones; IsChecked shows it.
    /// </summary>
    public class DLinWaveform : BaseViewModel
    {
        private bool _isChecked;

        public DLinWaveformType Type { get; set; }

        public TReflectParam_Ice Source { get; set; }

        public float[] Points { get; set; }

        public List<DLinReflect> Reflect { get; } = new List<DLinReflect>();

        /// <summary>
        /// The current waveform red, the base one blue, the dynamic one green.
        /// </summary>
        public OxyColor Color => Type == DLinWaveformType.Current ? OxyColors.Red : Type == DLinWaveformType.Base ? OxyColors.DodgerBlue : OxyColors.Green;

        public string Title => Type.ToString();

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
