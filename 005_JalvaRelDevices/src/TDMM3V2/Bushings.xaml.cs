namespace JalvaRel.Devices.TDMM3V2
{
    /// <summary>
    /// Page of the TDMM3BMV2 setup window; it binds to the window's stSetup (its DataContext).
    /// </summary>
    public partial class Bushings : System.Windows.Controls.UserControl
    {
        public Bushings()
        {
            InitializeComponent();
        }
    }
}
