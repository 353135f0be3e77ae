using JalvaRel.Devices.BdmMain.Models;

namespace JalvaRel.Devices.BdmMain.Views
{
    /// <summary>
    /// Page of the BDMMain setup window; the window sets its DataContext to the current setup.
    /// </summary>
    public partial class SlaveDeviceControl : ISetupPartControl
    {
        public SlaveDeviceControl()
        {
            InitializeComponent();
        }

        public string Text => Properties.Resources.SlaveDevices;

        public BdmMainSetup Setup => DataContext as BdmMainSetup;
    }
}
