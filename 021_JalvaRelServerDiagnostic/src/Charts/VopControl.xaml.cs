using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Editor of the cable factor (ShortFactor of the DataContext it inherits: the cable view or
    /// the online TDR view model), shown as a raw factor in Russian and as a VOP percentage
    /// otherwise (VOPConverter).
    /// </summary>
    public partial class VopControl : UserControl
    {
        public VopControl()
        {
            InitializeComponent();
        }
    }
}
