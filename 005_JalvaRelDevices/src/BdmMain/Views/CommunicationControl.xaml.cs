/*
 * Communication setup part. Its list caption comes from the Common resource, and its Setup is
 * whatever BdmMainSetup the window assigns as its DataContext.
 */
using JalvaRel.Devices.BdmMain.Models;

namespace JalvaRel.Devices.BdmMain.Views
{
    public partial class CommunicationControl : ISetupPartControl
    {
        public CommunicationControl()
        {
            InitializeComponent();
        }

        public string Text => Properties.Resources.Common;

        public BdmMainSetup Setup => DataContext as BdmMainSetup;
    }
}
