/*
 * Wraps a whole ComplexHeader and derives read-only values from it. Result falls back to a default
 * stResultParameters when no header is set. Tg adds the TrSide and RegParameters values element by
 * element, giving zeros when there is no header.
 */
using JalvaRel.Data.VMD10;
using System.ComponentModel;
using System.Windows.Controls;

using lng=JalvaRel.Plugins.Vmd.Properties.Resources;

namespace JalvaRel.Plugins.Vmd
{
    public partial class DielMeasResult_Rel_UC : UserControl, INotifyPropertyChanged
    {
        ComplexHeader _result;

        /// <summary>
        /// A null header is accepted here, because nothing is dereferenced until Result or Tg is
        /// read.
        /// </summary>
        public DielMeasResult_Rel_UC(ComplexHeader result)
        {
            TextHelper.Init();
            _result = result;
            InitializeComponent();
        }

        /// <summary>
        /// Replacing Header raises no PropertyChanged event.
        /// </summary>
        public ComplexHeader Header { get { return _result; } set { _result = value; } }

        public stResultParameters Result
        {
            get
            {
                if (Header != null)
                    return Header.Results;
                return new stResultParameters();
            }
        }

        public float[] Tg
        {
            get
            {
                if (Header == null)
                    return new float[] { 0, 0, 0 };
                // Each read builds a new array, and both source arrays need at least three
                // elements. For example, TrSide.Tg[0] = 0.5 and RegParameters.Tg[0] = 0.2 give
                // 0.7.
                return new float[]
                {
                    Result.TrSide.Tg[0] + Header.Header.Meas.RegParameters.Tg[0],
                    Result.TrSide.Tg[1] + Header.Header.Meas.RegParameters.Tg[1],
                    Result.TrSide.Tg[2] + Header.Header.Meas.RegParameters.Tg[2]
                };
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
