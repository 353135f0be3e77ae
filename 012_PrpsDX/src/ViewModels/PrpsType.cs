using OxyPlot;
using OxyPlot.Wpf;

namespace PrpsDX.ViewModels
{
    /// <summary>
    /// Selects the unipolar or bipolar type; the values are fixed at 0 and 1.
    /// </summary>
    public enum PrpsType
    {
        /// <summary>
        /// Униполярный
        /// </summary>
        Unipolar = 0,
        /// <summary>
        /// Биполярный
        /// </summary>
        Bipolar = 1
    }
}
