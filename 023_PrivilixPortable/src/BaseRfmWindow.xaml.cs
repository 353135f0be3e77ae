/*
 * Hosts a cable control that shows the given pulse data with a line length and short factor, and
 * sizes the window to 85% of the primary screen. Closing the window disposes that control. BaseRfm
 * packages the control's current length, factor and averaged pulse signal as BaseRfmData. Escape
 * closes the window.
 */
using JalvaRel.Data;
using JalvaRel.Data.RFM;
using JalvaRel.Server.Diagnostic.Charts;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Privilix.Portable
{
    public partial class BaseRfmWindow : Window
    {
        public BaseRfmWindow(IPdDevice<IComplexPulse> pulses, double lenght, double factor)
        {
            InitializeComponent();
            cableControl.LineLenght = lenght;
            cableControl.ShortFactor = factor;
            cableControl.AllData = pulses;

            Height = SystemParameters.PrimaryScreenHeight * 0.85;
            Width = SystemParameters.PrimaryScreenWidth * 0.85;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            cableControl.Dispose();
        }

        /// <summary>
        /// Built fresh on each read, so it reflects whatever the control holds at that moment; it
        /// is null only if the control field is unset.
        /// </summary>
        public BaseRfmData BaseRfm
        {
            get 
            {
                if (cableControl == null)
                    return null;
                return new BaseRfmData {Length = cableControl.LineLenght, VOP = cableControl.ShortFactor, Signal = cableControl.AveragePulseData };
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
